namespace Zenvibex.ObraNia.ChargingStation.Common
{
    /// <summary>
    /// The station's constants.
    /// </summary>
    public static class Const
    {
        /// <summary>Timeout (ms) for a lock held by state checks and timers.</summary>
        public const int DefaultLockingWait = 5000;
        /// <summary>Timeout (ms) for a lock held by initialization, registration and statistics.</summary>
        public const int LongLockingWait = 20000;
    }
}
