/*
 * Defines plain data types that XmlSerializer maps to and from XML. Each property reads and writes
 * one private field, and its XmlElement attribute sets the element name. Two response types fix
 * their root element and namespace with XmlRoot; the others use the serializer's defaults.
 */
namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService {
    /// <summary>
    /// Changing this name or namespace changes the root element the serializer writes and expects
    /// to read.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="changeConfigurationResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class RemoteChangeConfigurationResponse {
        
        private ConfigurationStatusEnum _status;
  
        /// <summary>
        /// The enum is written as its member name inside the status element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("status")]
        public ConfigurationStatusEnum Status {
            get {
                return _status;
            }
            set {
                _status = value;
            }
        }
    }
}

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService {
    /// <summary>
    /// With no XmlRoot, this type serialized on its own gets a root element named after the class,
    /// with no namespace.
    /// </summary>
    public class KeyValue {
        
        private string _key;
        private bool _readOnly;
        private string _value;
        
        [System.Xml.Serialization.XmlElementAttribute("key")]
        public string Key {
            get {
                return _key;
            }
            set {
                _key = value;
            }
        }
        
        /// <summary>
        /// XmlSerializer writes this bool as "true" or "false".
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("readonly")]
        public bool ReadOnly {
            get {
                return _readOnly;
            }
            set {
                _readOnly = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("value")]
        public string Value {
            get {
                return _value;
            }
            set {
                _value = value;
            }
        }
    }
}

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService {
    /// <summary>
    /// With no XmlRoot, a standalone root element here is named RemoteResetRequest, with no
    /// namespace.
    /// </summary>
    public class RemoteResetRequest {
        
        private ResetTypeEnum _type;

        [System.Xml.Serialization.XmlElementAttribute("type")]
        public ResetTypeEnum Type {
            get {
                return _type;
            }
            set {
                _type = value;
            }
        }
    }
}

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService {
    [System.Xml.Serialization.XmlRootAttribute(ElementName="remoteStartTransactionResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class RemoteStartTransactionResponse {
        
        private RemoteStartStopStatusEnum _status;
        
        [System.Xml.Serialization.XmlElementAttribute("status")]
        public RemoteStartStopStatusEnum Status {
            get {
                return _status;
            }
            set {
                _status = value;
            }
        }
    }
}
