using System.ServiceModel;
using System.Xml.Serialization;
using System;

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    /// <summary>
    /// Structure of remote request for firmware update from central system
    /// </summary>
    public class RemoteUpdateFirmwareRequest
    {
        /// <summary>
        /// URL for download firmware source file
        /// </summary>
        [System.Xml.Serialization.XmlElement("location")]
        public string Location
        {
            // Kept as the raw string from the request; it is not parsed or checked here.
            get;
            set;
        }

        /// <summary>
        /// Number retries
        /// </summary>
        [System.Xml.Serialization.XmlElement("retries")]
        public int Retries
        {
            // This is a non-nullable int, so an absent element deserializes to 0.
            get;
            set;
        }

        /// <summary>
        /// Time, when charging station should retrieve firmware file
        /// </summary>
        [System.Xml.Serialization.XmlElement("retrieveDate")]
        public DateTime RetreiveDate
        {
            // Bound to the OCPP element "retrieveDate". If absent, it is DateTime.MinValue.
            get;
            set;
        }

        /// <summary>
        /// Interval between retries
        /// </summary>
        [System.Xml.Serialization.XmlElement("retryInterval")]
        public int RetryInterval
        {
            // If the element is absent, this is 0.
            get;
            set;
        }


    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "updateFirmwareResponse", Namespace = "urn://Ocpp/Cp/2015/10/")]
    public class RemoteUpdateFirmwareResponse
    {
    }
}
