/*
 * Checks DbUtil's static performance counters against one query and a nested transaction, and
 * checks SlotData's search by provider and by slot. It also checks what the workflow host reads
 * from the activities and from Settings. The counters are shared statics, so each assertion
 * compares against values read at the start of the test.
 */
using System;
using EAppointments.BMS.ServiceProxies;
using EAppointments.BMS.Workflow.Activities;
using Example;
using Galsavel.Data;
using Xunit;

namespace Tests
{
	public class BackEndTests
	{
		[Fact]
		public void CountersFollowCallsConnectionsAndTransactions()
		{
			TestDb db = new TestDb(TestDb.ConnectionString);
			Assert.NotNull(DbUtil.RateCountQueryCalls);
			long calls = DbUtil.RateCountQueryCalls.RawValue, connections = DbUtil.TotalOpenCons.RawValue, transactions = DbUtil.TotalOpenTrans.RawValue;

			db.Query("usp_SlotFind", Guid.NewGuid(), null);
			Assert.Equal(calls + 1, DbUtil.RateCountQueryCalls.RawValue);
			// A query made outside any transaction leaves the open-connection count where it was.
			Assert.Equal(connections, DbUtil.TotalOpenCons.RawValue);

			string outer = db.BeginTransaction();
			db.Rollback(db.BeginTransaction());
			// The inner begin and rollback leave only the outer transaction open, one above the
			// starting count.
			Assert.Equal(transactions + 1, DbUtil.TotalOpenTrans.RawValue);
			db.Commit(outer);
			Assert.Equal(transactions, DbUtil.TotalOpenTrans.RawValue);
			Assert.Equal(connections, DbUtil.TotalOpenCons.RawValue);
		}

		[Fact]
		public void SlotSearchByProviderOrBySlot()
		{
			SlotData slots = new SlotData(TestDb.ConnectionString);
			Guid providerId = Guid.NewGuid();
			Guid first = slots.Add(providerId, DateTime.Today);
			slots.Add(providerId, DateTime.Today.AddHours(1));

			Assert.Equal(2, slots.Find(new SlotSearchCriteria(providerId, Guid.Empty)).Rows.Count);
			DataRow found = Assert.Single(slots.Find(new SlotSearchCriteria(Guid.Empty, first)).Rows.RowList);
			Assert.Equal(providerId, found["ProviderId"]);
		}

		[Fact]
		public void HostReadsActivityNamesAndOneSharedSettings()
		{
			Assert.Equal("GenerateReminderActivity", new GenerateReminderActivity().Name);
			Assert.Equal("SendEmailActivity", new SendEmailActivity().Name);
			Assert.Same(Settings.DefaultInstance, Settings.DefaultInstance);
		}
	}
}
