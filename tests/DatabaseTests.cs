using System;
using System.Threading;
using Galsavel.Data;
using Xunit;

// The counters and the transaction slot are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>Against the SQL Server stand-in (stubs/start-sqlserver) and example/schema.sql.</summary>
	public class DatabaseTests
	{
		readonly TestDb _db = new TestDb(TestDb.ConnectionString);

		Guid _Add(Guid providerId, DateTime startTime)
		{
			// The trailing null is passed for the output parameter that comes back in OutParam as
			// @SlotId.
			return (Guid) _db.Change("usp_SlotAdd", providerId, startTime, null).OutParam["@SlotId"];
		}

		[Fact]
		public void QueryGivesRowsByNameInAnyCaseAndByOrdinal()
		{
			Guid providerId = Guid.NewGuid();
			DateTime early = new DateTime(2026, 5, 4, 9, 30, 0);
			// The later slot is added first, so the order checked below follows StartTime, not the
			// order of insertion.
			Guid late = _Add(providerId, early.AddHours(2));
			Guid first = _Add(providerId, early);

			DbResults results = _db.Query("usp_SlotFind", providerId, null);
			Assert.Equal(2, results.Table.Rows.Count);
			// The lower-case column name still finds SlotId.
			Assert.Equal(first, results.Table.Rows[0]["slotid"]);
			Assert.Equal(early, results.Table.Rows[0]["StartTime"]);
			Assert.Equal(late, results.Table.Rows[1][0]);
			Assert.Equal(providerId, results.Table.Rows[1][1]);
			Assert.Equal(0, results.ReturnValue);

			// With no matching row, Table is null rather than an empty table.
			Assert.Null(_db.Query("usp_SlotFind", Guid.NewGuid(), null).Table);
		}

		[Fact]
		public void ChangeGivesOutputParametersAndReturnValue()
		{
			DbResults results = _db.Change("usp_SlotAdd", Guid.NewGuid(), DateTime.Now, null);
			Assert.IsType<Guid>(results.OutParam["@SlotId"]);
			Assert.Equal(1, results.ReturnValue);
		}

		[Fact]
		public void NestedRollbackUndoesOnlyTheWorkAfterItsSavepoint()
		{
			Guid providerId = Guid.NewGuid();
			string outer = _db.BeginTransaction();
			// Another database name's case gives another cache entry: the parameters are discovered inside the transaction.
			Assert.Null(_db.QueryIn("Appointments", "usp_SlotFind", providerId, null).Table);
			Guid kept = _Add(providerId, DateTime.Today);
			string inner = _db.BeginTransaction();
			Assert.Equal(2, _db.CurrentTransactionLevel);
			_Add(providerId, DateTime.Today.AddHours(1));
			// Rolling back by the inner name undoes only the second slot, so kept survives the
			// outer commit.
			_db.Rollback(inner);
			Assert.Equal(1, _db.CurrentTransactionLevel);
			_db.Commit(outer);
			Assert.Equal(0, _db.CurrentTransactionLevel);

			DbResults results = _db.Query("usp_SlotFind", providerId, null);
			Assert.Equal(kept, Assert.Single(results.Table.Rows.RowList)["SlotId"]);

			outer = _db.BeginTransaction();
			_Add(providerId, DateTime.Today.AddHours(2));
			// Rolling back by the outermost name undoes the whole transaction, so only the one
			// committed slot remains.
			_db.Rollback(outer);
			Assert.Equal(0, _db.CurrentTransactionLevel);
			Assert.Single(_db.Query("usp_SlotFind", providerId, null).Table.Rows.RowList);
		}

		[Fact]
		public void ServerErrorsAndWrongInputCountsAreDbExceptions()
		{
			Assert.Equal(ExceptionClass.InvalidArgs, Assert.Throws<DBException>(() => _db.Change("usp_SlotAdd", Guid.NewGuid())).Class);

			// A null start time fails on the server; Source then holds the server, the procedure
			// and the line, joined by dots.
			DBException error = Assert.Throws<DBException>(() => _db.Change("usp_SlotAdd", Guid.NewGuid(), null, null));
			Assert.Equal(ExceptionClass.Internal, error.Class);
			Assert.Equal("localhost.usp_SlotAdd.1", error.Source);
		}

		[Fact]
		public void ARowLoadErrorReachesTheCallerAndFreesTheConnection()
		{
			Assert.Throws<DBException>(() => _db.Query("usp_SlotIdTwice"));
			string outer = _db.BeginTransaction();
			Assert.Throws<DBException>(() => _db.Query("usp_SlotIdTwice"));
			_Add(Guid.NewGuid(), DateTime.Today);
			_db.Commit(outer);
		}

		[Fact]
		public void FailedTransactionsLeaveNoContextBehind()
		{
			long connections = DbUtil.TotalOpenCons.RawValue;
			TestDb wrongPassword = new TestDb(TestDb.ConnectionString.Replace("Appointments-1", "wrong"));
			// A failed login must not leave the open-connection counter raised.
			Assert.Throws<DBException>(() => wrongPassword.BeginTransaction());
			Assert.Equal(connections, DbUtil.TotalOpenCons.RawValue);

			foreach (Action<string> end in new Action<string>[] { _db.Commit, _db.Rollback })
			{
				string outer = _db.BeginTransaction();
				// The connection is lost.
				((TransContext) Thread.GetData(Thread.GetNamedDataSlot(typeof(TransContext).ToString()))).SqlConnection.Close();
				Assert.Throws<DBException>(() => end(outer));
				// Even when Commit or Rollback fails, the transaction level is back to 0.
				Assert.Equal(0, _db.CurrentTransactionLevel);
			}
			// A full begin and rollback afterwards shows that the thread's transaction slot was
			// cleared.
			_db.Rollback(_db.BeginTransaction());
			Assert.Equal(connections, DbUtil.TotalOpenCons.RawValue);
		}
	}
}
