namespace Zenvibex.ObraNia.ChargingStation.IEC15118.AppProtocol {
    using System.Xml.Serialization;
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:AppProtocol")]
    public enum responseCodeType {
        
        /// <remarks/>
        OK_SuccessfulNegotiation,
        
        /// <remarks/>
        OK_SuccessfulNegotiationWithMinorDeviation,
        
        /// <remarks/>
        Failed_NoNegotiation,
    }
}
