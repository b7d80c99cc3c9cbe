/*
 * Shapes the remoteStopTransactionResponse root element in the given namespace, carrying only a
 * status.
 */
namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "remoteStopTransactionResponse", Namespace = "urn://Ocpp/Cp/2015/10/")]
    public class RemoteStopTransactionResponse
    {
        /// <remarks/>
        [System.Xml.Serialization.XmlElement("status")]
        public RemoteStartStopStatusEnum Status
        {
            // Non-nullable enum, so the status element is always written.
            get;
            set;
        }


    }
}
