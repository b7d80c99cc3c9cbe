#pragma warning disable 1591 // Missing XML comment for publicly visible type or member

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService_OrigButNotUsed
{
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChargingProfile
    {
        
        private int chargingProfileIdField;
        
        private int transactionIdField;
        
        private bool transactionIdFieldSpecified;
        
        private int stackLevelField;
        
        private ChargingProfilePurposeType chargingProfilePurposeField;
        
        private ChargingProfileKindType chargingProfileKindField;
        
        private RecurrencyKindType recurrencyKindField;
        
        private bool recurrencyKindFieldSpecified;
        
        private System.DateTime validFromField;
        
        private bool validFromFieldSpecified;
        
        private System.DateTime validToField;
        
        private bool validToFieldSpecified;
        
        private ChargingSchedule chargingScheduleField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int chargingProfileId {
            get {
                return this.chargingProfileIdField;
            }
            set {
                this.chargingProfileIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public int transactionId {
            get {
                return this.transactionIdField;
            }
            set {
                this.transactionIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool transactionIdSpecified {
            get {
                return this.transactionIdFieldSpecified;
            }
            set {
                this.transactionIdFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public int stackLevel {
            get {
                return this.stackLevelField;
            }
            set {
                this.stackLevelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public ChargingProfilePurposeType chargingProfilePurpose {
            get {
                return this.chargingProfilePurposeField;
            }
            set {
                this.chargingProfilePurposeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public ChargingProfileKindType chargingProfileKind {
            get {
                return this.chargingProfileKindField;
            }
            set {
                this.chargingProfileKindField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public RecurrencyKindType recurrencyKind {
            get {
                return this.recurrencyKindField;
            }
            set {
                this.recurrencyKindField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool recurrencyKindSpecified {
            get {
                return this.recurrencyKindFieldSpecified;
            }
            set {
                this.recurrencyKindFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public System.DateTime validFrom {
            get {
                return this.validFromField;
            }
            set {
                this.validFromField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool validFromSpecified {
            get {
                return this.validFromFieldSpecified;
            }
            set {
                this.validFromFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public System.DateTime validTo {
            get {
                return this.validToField;
            }
            set {
                this.validToField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool validToSpecified {
            get {
                return this.validToFieldSpecified;
            }
            set {
                this.validToFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public ChargingSchedule chargingSchedule {
            get {
                return this.chargingScheduleField;
            }
            set {
                this.chargingScheduleField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChargingSchedulePeriod
    {
        
        private int startPeriodField;
        
        private decimal limitField;
        
        private int numberPhasesField;
        
        private bool numberPhasesFieldSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int startPeriod {
            get {
                return this.startPeriodField;
            }
            set {
                this.startPeriodField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public decimal limit {
            get {
                return this.limitField;
            }
            set {
                this.limitField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public int numberPhases {
            get {
                return this.numberPhasesField;
            }
            set {
                this.numberPhasesField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool numberPhasesSpecified {
            get {
                return this.numberPhasesFieldSpecified;
            }
            set {
                this.numberPhasesFieldSpecified = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cp/2015/10/")]
    public class ChargingSchedule
    {
        
        private int durationField;
        
        private bool durationFieldSpecified;
        
        private System.DateTime startScheduleField;
        
        private bool startScheduleFieldSpecified;
        
        private ChargingRateUnitType chargingRateUnitField;
        
        private ChargingSchedulePeriod[] chargingSchedulePeriodField;
        
        private decimal minChargingRateField;
        
        private bool minChargingRateFieldSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int duration {
            get {
                return this.durationField;
            }
            set {
                this.durationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool durationSpecified {
            get {
                return this.durationFieldSpecified;
            }
            set {
                this.durationFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public System.DateTime startSchedule {
            get {
                return this.startScheduleField;
            }
            set {
                this.startScheduleField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool startScheduleSpecified {
            get {
                return this.startScheduleFieldSpecified;
            }
            set {
                this.startScheduleFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public ChargingRateUnitType chargingRateUnit {
            get {
                return this.chargingRateUnitField;
            }
            set {
                this.chargingRateUnitField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("chargingSchedulePeriod", Order=3)]
        public ChargingSchedulePeriod[] chargingSchedulePeriod {
            get {
                return this.chargingSchedulePeriodField;
            }
            set {
                this.chargingSchedulePeriodField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public decimal minChargingRate {
            get {
                return this.minChargingRateField;
            }
            set {
                this.minChargingRateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool minChargingRateSpecified {
            get {
                return this.minChargingRateFieldSpecified;
            }
            set {
                this.minChargingRateFieldSpecified = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="setChargingProfileRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    public class SetChargingProfileRequest
    {
        
        public string chargeBoxIdentity;
        
        public int connectorId;
        
        public ChargingProfile csChargingProfiles;
        
        public SetChargingProfileRequest()
        {
        }
        
        public SetChargingProfileRequest(string chargeBoxIdentity, int connectorId, ChargingProfile csChargingProfiles)
        {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.csChargingProfiles = csChargingProfiles;
        }
    }
}

#pragma warning restore 1591 // Missing XML comment for publicly visible type or member
