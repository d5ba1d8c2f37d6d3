/*
 * Declares an empty slot type that has no fields, members or behaviour.
 */
namespace EAppointments.BMS.ServiceProxies
{
 public class Slot
 {
 }
}
