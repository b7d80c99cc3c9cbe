namespace Zenvibex.ObraNia.ChargingStation.IEC15118.Messages {
    using System.Xml.Serialization;
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum unitSymbolType {
        
        /// <remarks/>
        h,
        
        /// <remarks/>
        m,
        
        /// <remarks/>
        s,
        
        /// <remarks/>
        A,
        
        /// <remarks/>
        Ah,
        
        /// <remarks/>
        V,
        
        /// <remarks/>
        VA,
        
        /// <remarks/>
        W,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("W/s")]
        Ws,
        
        /// <remarks/>
        Wh,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum valueType {
        
        /// <remarks/>
        @bool,
        
        /// <remarks/>
        @byte,
        
        /// <remarks/>
        @short,
        
        /// <remarks/>
        @int,
        
        /// <remarks/>
        physicalValue,
        
        /// <remarks/>
        @string,
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false)]
    public enum ItemChoiceType {
        
        /// <remarks/>
        DSAKeyValue,
        
        /// <remarks/>
        RSAKeyValue,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum paymentOptionType {
        
        /// <remarks/>
        Contract,
        
        /// <remarks/>
        ExternalPayment,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum serviceCategoryType {
        
        /// <remarks/>
        EVCharging,
        
        /// <remarks/>
        Internet,
        
        /// <remarks/>
        ContractCertificate,
        
        /// <remarks/>
        OtherCustom,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum EVRequestedEnergyTransferType {
        
        /// <remarks/>
        AC_single_phase_core,
        
        /// <remarks/>
        AC_three_phase_core,
        
        /// <remarks/>
        DC_core,
        
        /// <remarks/>
        DC_extended,
        
        /// <remarks/>
        DC_combo_core,
        
        /// <remarks/>
        DC_unique,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum EVSEProcessingType {
        
        /// <remarks/>
        Finished,
        
        /// <remarks/>
        Ongoing,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum EVSENotificationType {
        
        /// <remarks/>
        None,
        
        /// <remarks/>
        StopCharging,
        
        /// <remarks/>
        ReNegotiation,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum isolationLevelType {
        
        /// <remarks/>
        Invalid,
        
        /// <remarks/>
        Safe,
        
        /// <remarks/>
        Warning,
        
        /// <remarks/>
        Fault,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum faultCodeType {
        
        /// <remarks/>
        ParsingError,
        
        /// <remarks/>
        NoTLSRootCertificatAvailable,
        
        /// <remarks/>
        UnknownError,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum DC_EVErrorCodeType {
        
        /// <remarks/>
        NO_ERROR,
        
        /// <remarks/>
        FAILED_RESSTemperatureInhibit,
        
        /// <remarks/>
        FAILED_EVShiftPosition,
        
        /// <remarks/>
        FAILED_ChargerConnectorLockFault,
        
        /// <remarks/>
        FAILED_EVRESSMalfunction,
        
        /// <remarks/>
        FAILED_ChargingCurrentdifferential,
        
        /// <remarks/>
        FAILED_ChargingVoltageOutOfRange,
        
        /// <remarks/>
        Reserved_A,
        
        /// <remarks/>
        Reserved_B,
        
        /// <remarks/>
        Reserved_C,
        
        /// <remarks/>
        FAILED_ChargingSystemIncompatibility,
        
        /// <remarks/>
        NoData,
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    public enum costKindType {
        
        /// <remarks/>
        relativePricePercentage,
        
        /// <remarks/>
        RenewableGenerationPercentage,
        
        /// <remarks/>
        CarbonDioxideEmission,
    }
}
