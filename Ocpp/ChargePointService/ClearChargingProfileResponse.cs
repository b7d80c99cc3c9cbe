namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    /// <summary>
    /// Structure of remote response for clearing charging profile from central system
    /// </summary>
    public class ClearChargingProfileResponse
    {
        /// <summary>
        /// Response status
        /// </summary>
        [System.Xml.Serialization.XmlElement("status")]
        public ClearChargingProfileStatus status
        {
            // With no XmlRoot, the root element name defaults to the class name. The enum value is
            // always written.
            get;
            set;
        }


    }
}
