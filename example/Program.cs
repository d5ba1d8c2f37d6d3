/*
 * Gets the name of each of the two workflow activities and the type of the shared Settings. Then,
 * through SlotData, it adds three slots for a random provider tomorrow at 9, 10 and 11 in one
 * transaction, the third inside a nested transaction that is rolled back before the outer commit.
 * Last, it lists the provider's slots and finds one of them again by its SlotId. It returns 0, or
 * 1 on a DBException.
 */
using System;
using System.Configuration;
using EAppointments.BMS.ServiceProxies;
using EAppointments.BMS.Workflow.Activities;
using Galsavel.Data;

namespace Example
{
	/// <summary>Joins the three parts as the back end does, printing each step.</summary>
	class Program
	{
		static int Main()
		{
			// The workflow host's part: it creates the activities and takes the shared settings.
			Console.WriteLine("Activity: " + new GenerateReminderActivity().Name);
			Console.WriteLine("Activity: " + new SendEmailActivity().Name);
			Console.WriteLine("Settings: " + Settings.DefaultInstance.GetType().FullName);

			SlotData slots = new SlotData(ConfigurationManager.AppSettings["Appointments.ConnectionString"]);
			Guid providerId = Guid.NewGuid();
			DateTime start = DateTime.Today.AddDays(1).AddHours(9);
			try
			{
				string transaction = slots.BeginTransaction();
				Console.WriteLine("Added slot " + slots.Add(providerId, start) + " for provider " + providerId);
				Console.WriteLine("Added slot " + slots.Add(providerId, start.AddHours(1)));
				string nested = slots.BeginTransaction();
				Console.WriteLine("Added slot " + slots.Add(providerId, start.AddHours(2)) + " in a nested transaction (level " + slots.CurrentTransactionLevel + ")");
				// Only the 11 o'clock slot is undone; the two slots added before the nested
				// BeginTransaction stay and are committed with the outer transaction.
				slots.Rollback(nested);
				Console.WriteLine("Rolled the nested transaction back");
				slots.Commit(transaction);
				Console.WriteLine("Committed");

				DataTable found = slots.Find(new SlotSearchCriteria(providerId, Guid.Empty));
				Console.WriteLine("Slots of provider " + providerId + ": " + found.Rows.Count);
				foreach (DataRow row in found.Rows)
					Console.WriteLine("  " + row["SlotId"] + " at " + row["StartTime"]);
				Guid slotId = (Guid) found.Rows[0]["SlotId"];
				Console.WriteLine("Slot " + slotId + " found by its SlotId: " + slots.Find(new SlotSearchCriteria(Guid.Empty, slotId)).Rows.Count + " row");
				return 0;
			}
			catch (DBException e)
			{
				Console.WriteLine("DBException (" + e.Class + ", " + e.Source + "): " + e.Message);
				return 1;
			}
		}
	}
}
