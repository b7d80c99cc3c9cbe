namespace Zenvibex.ObraNia.ChargingStation.IEC15118 {
    using System.Xml.Serialization;
    /// <summary>
    /// ResponseCode of the V2G message bodies. It sits here, not in Messages, because XmlMessages
    /// imports both Messages and AppProtocol, and AppProtocol has a responseCodeType of its own.
    /// </summary>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public enum responseCodeType {
        
        /// <remarks/>
        OK,
        
        /// <remarks/>
        OK_NewSessionEstablished,
        
        /// <remarks/>
        FAILED_SequenceError,
    }
}
