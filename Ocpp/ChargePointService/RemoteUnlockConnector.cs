/*
 * Request and response shapes for unlocking a connector: the request names a connector by number,
 * and the response reports a status.
 */
using System.ServiceModel;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    /// <remarks/>
    public class UnlockConnectorRequest
    {
        #region Properties 
        /// <remarks/>
        [System.Xml.Serialization.XmlElement("connectorId")]
        public int connectorId
        {
            // Non-nullable, so a request without a connectorId element reads as 0.
            get;
            set;
        }
        #endregion

    }

    /// <remarks/>
    public class UnlockConnectorResponse
    {
        #region Properties
        /// <remarks/>
        [System.Xml.Serialization.XmlElement("status")]
        public UnlockStatus status
        {
            get;
            set;
        }
        #endregion
    }

}
