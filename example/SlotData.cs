using System;
using EAppointments.BMS.ServiceProxies;
using Galsavel.Data;

namespace Example
{
	/// <summary>
	/// The slots of the appointments database: a data class on the caller's side of Galsavel.Data,
	/// one method per procedure of example/schema.sql.
	/// </summary>
	public class SlotData : DbUtil
	{
		public SlotData(string connectionString) : base(connectionString) {}

		/// --------------------------------------------------------------------------------
		/// <summary>Add - Adds a slot for a provider and start time (usp_SlotAdd).</summary>
		/// <returns>The new SlotId.</returns>
		/// --------------------------------------------------------------------------------
		public Guid Add(Guid providerId, DateTime startTime)
		{
			return (Guid) ExecuteNonQuery("usp_SlotAdd", _null(providerId), _null(startTime), null).OutParam["@SlotId"];
		}

		/// --------------------------------------------------------------------------------
		/// <summary>Find - Finds the slots that match the criteria (usp_SlotFind); a Guid.Empty
		/// matches any.</summary>
		/// <returns>The rows in StartTime order, or null if none matches.</returns>
		/// --------------------------------------------------------------------------------
		public DataTable Find(SlotSearchCriteria criteria)
		{
			return ExecuteQuery("usp_SlotFind", _null(criteria.ProviderId), _null(criteria.SlotId)).Table;
		}
	}
}
