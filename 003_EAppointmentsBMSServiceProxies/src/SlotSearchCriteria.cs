/*
 * Pairs provider and slot Guids in public, writable fields that the constructor fills.
 */
using System;

namespace EAppointments.BMS.ServiceProxies
{
 public class SlotSearchCriteria
 {
 public Guid ProviderId, SlotId;
 public SlotSearchCriteria(Guid providerId, Guid slotId)
 {
 ProviderId = providerId;
 SlotId = slotId;
 }
 }
}
