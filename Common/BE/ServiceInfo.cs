namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// One of the station's services, which ServiceStarter starts in the order of the settings.
    /// </summary>
    public class ServiceInfo
    {
        public string ServiceName { get; set; }
        /// <summary>Path of the service's executable, relative to the working folder.</summary>
        public string Executable { get; set; }
    }
}
