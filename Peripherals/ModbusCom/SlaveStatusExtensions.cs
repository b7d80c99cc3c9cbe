/*
 * Tests whether every bit in flags is also set in a SlaveStatus value.
 */
namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    public static class SlaveStatusExtensions
    {
        public static bool IsSet(this SlaveStatus original, SlaveStatus flags)
        {
            return ((original & flags) == flags);
        }
    }
}
