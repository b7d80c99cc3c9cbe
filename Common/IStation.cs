namespace Zenvibex.ObraNia.ChargingStation.Common
{
    /// <summary>
    /// The charging station, as the peripherals see it.
    /// </summary>
    public interface IStation
    {
        /// <summary>
        /// Puts the whole station out of order.
        /// </summary>
        void TakeOutOfOrder(string reason);
    }
}
