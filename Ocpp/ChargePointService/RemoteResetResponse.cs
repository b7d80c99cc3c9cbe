namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    /// <summary>
    /// Structure of remote response for reset from central system
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "resetResponse", Namespace = "urn://Ocpp/Cp/2015/10/")]
    public class RemoteResetResponse
    {
        /// <summary>
        /// Response status
        /// </summary>
        [System.Xml.Serialization.XmlElement("status")]
        public ResetStatusEnum Status
        {
            // The status is always written; left unset, it is the enum's first member.
            get;
            set;
        }


    }
}
