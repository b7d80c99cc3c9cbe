/*
 * Shapes the getConfigurationResponse root element, which lists known configuration entries and
 * one unknown key.
 */
namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "getConfigurationResponse", Namespace = "urn://Ocpp/Cp/2015/10/")]
    public class RemoteGetConfigurationResponse
    {
        #region Properties
        /// <remarks/>
        [System.Xml.Serialization.XmlElement("configurationKey")]
        public List<KeyValue> ConfigurationKeys
        {
            // XmlElement on a list writes each entry as its own configurationKey element, with no
            // wrapping element.
            get;
            set;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElement("unknownKey")]
        public string UnknownKey
        {
            // A single string, so at most one unknownKey element is written; a null value leaves
            // it out.
            get;
            set;
        }
        #endregion
        #region Constructors
        public RemoteGetConfigurationResponse()
        {
            // The list starts empty, so callers can add entries without a null check.
            this.ConfigurationKeys = new List<KeyValue>();
        }
        #endregion
    }
}
