/*
 * Tests DbUtil through TestDb, a subclass whose public methods forward to its inherited query,
 * change and null-marker helpers. One test expects bad calls to throw DBException with a specific
 * class. The other checks that marker values become null and that DBNull reads as a fallback.
 */
using System;
using Galsavel.Data;
using Xunit;

namespace Tests
{
	/// <summary>A data class as a caller of Galsavel.Data writes one.</summary>
	public class TestDb : DbUtil
	{
		public const string ConnectionString = "Server=localhost; Initial Catalog=Appointments; uid=appointments; pwd=Appointments-1";

		public TestDb(string connectionString) : base(connectionString) {}

		public DbResults Query(string spName, params object[] values) { return ExecuteQuery(spName, values); }
		/// <summary>
		/// Uses the ExecuteQuery overload that takes a database name before the procedure name.
		/// </summary>
		public DbResults QueryIn(string dbName, string spName, params object[] values) { return ExecuteQuery(dbName, spName, values); }
		public DbResults Change(string spName, params object[] values) { return ExecuteNonQuery(spName, values); }
		public object Null(int value) { return _null(value); }
		public object Null(decimal value) { return _null(value); }
		public object Null(Guid value) { return _null(value); }
		public object Null(DateTime value) { return _null(value); }
	}

	public class DbUtilTests
	{
		[Fact]
		public void CallerMistakesAreRefusedBeforeConnecting()
		{
			TestDb db = new TestDb(TestDb.ConnectionString);
			Assert.Equal(ExceptionClass.InvalidArgs, Assert.Throws<DBException>(() => db.Query("")).Class);
			Assert.Equal(ExceptionClass.InvalidArgs, Assert.Throws<DBException>(() => db.Change(null)).Class);
			TestDb noCatalog = new TestDb("Server=localhost; uid=appointments");
			// With no Initial Catalog in the connection string, this query is expected to fail as
			// InvalidArgs.
			Assert.Equal(ExceptionClass.InvalidArgs, Assert.Throws<DBException>(() => noCatalog.Query("usp_SlotFind", null, null)).Class);
			// Commit and Rollback are inherited members; with "[none]" both are expected to fail
			// as Internal, not InvalidArgs.
			Assert.Equal(ExceptionClass.Internal, Assert.Throws<DBException>(() => db.Commit("[none]")).Class);
			Assert.Equal(ExceptionClass.Internal, Assert.Throws<DBException>(() => db.Rollback("[none]")).Class);
		}

		[Fact]
		public void MarkersTravelAsNullAndDbNullReadsAsDefault()
		{
			TestDb db = new TestDb(TestDb.ConnectionString);
			// Each type's marker value, MinValue or Guid.Empty, is expected to become null, while
			// an ordinary value such as 7 comes back unchanged.
			Assert.Null(db.Null(int.MinValue));
			Assert.Null(db.Null(decimal.MinValue));
			Assert.Null(db.Null(Guid.Empty));
			Assert.Null(db.Null(DateTime.MinValue));
			Assert.Equal(7, db.Null(7));
			// IsNull returns the fallback only for DBNull, so -1 comes back here, while "x" wins
			// over "y".
			Assert.Equal(-1, DbUtil.IsNull(DBNull.Value, -1));
			Assert.Equal("x", DbUtil.IsNull("x", "y"));
		}
	}
}
