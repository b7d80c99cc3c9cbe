namespace Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client {

    /// <summary>
    /// Contract of the OCPP 1.6 central system service; the client's public operations serve it.
    /// </summary>
    public interface ICentralSystemService1_6 {
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="authorizeResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class AuthorizeResponse {

        /// <summary>
        /// A reply without an idTagInfo element leaves this field null, so callers have to check it
        /// before reading its status. Order is given because XmlSerializer requires it on every
        /// member once any member has it.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public IdTagInfo idTagInfo;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="stopTransactionResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class StopTransactionResponse {

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public IdTagInfo idTagInfo;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="heartbeatResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class HeartbeatResponse {

        /// <summary>
        /// This is a value type with no Specified companion, so a missing currentTime reads as
        /// DateTime.MinValue instead of failing.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public System.DateTime currentTime;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="meterValuesResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class MeterValuesResponse {
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="statusNotificationResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class StatusNotificationResponse {
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute(ElementName="firmwareStatusNotificationResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class FirmwareStatusNotificationResponse {
    }
}
