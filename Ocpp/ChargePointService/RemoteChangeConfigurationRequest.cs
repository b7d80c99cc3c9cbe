/*
 * Carries a configuration change as a key/value pair of strings, bound to the key and value
 * elements.
 */
using System.ServiceModel;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    /// <remarks/>
    public class RemoteChangeConfigurationRequest
    {
        #region Properties
        /// <remarks/>
        [System.Xml.Serialization.XmlElement("key")]
        public string Key
        {
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElement("value")]
        public string Value
        {
            // Kept as a plain string with no parsing; a missing value element leaves it null.
            get;
            set;
        }
        #endregion
    }

}
