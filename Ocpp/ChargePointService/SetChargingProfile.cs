#pragma warning disable 1591

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    using System;
    using System.Xml.Serialization;
    
    /// <remarks/>
    public class SetChargingProfileRequest
    {
        
        /// <summary>
        /// Reference type, so a missing chargeBoxIdentity element leaves it null, and a null value
        /// is left out when the request is serialized.
        /// </summary>
        private string chargeBoxIdentityField;
        
        /// <summary>
        /// Non-nullable: a request without a connectorId element reads as 0, the same as an
        /// explicit 0, and the element is always written on output.
        /// </summary>
        private int connectorIdField;
        
        /// <summary>
        /// Root of the nested profile tree; it is null when the csChargingProfiles element is
        /// absent, so code walking down to the schedule has to check it first.
        /// </summary>
        private ChargingProfile csChargingProfilesField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("chargeBoxIdentity")]
        public string chargeBoxIdentity
        {
            get
            {
                return this.chargeBoxIdentityField;
            }
            set
            {
                this.chargeBoxIdentityField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("connectorId")]
        public int connectorId
        {
            get
            {
                return this.connectorIdField;
            }
            set
            {
                this.connectorIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("csChargingProfiles")]
        public ChargingProfile csChargingProfiles
        {
            get
            {
                return this.csChargingProfilesField;
            }
            // Keeps the given object by reference, so later changes to that ChargingProfile show
            // through this request.
            set
            {
                this.csChargingProfilesField = value;
            }
        }
    }

    /// <remarks/>
    public class ChargingProfile
    {
        
        /// <summary>
        /// Non-nullable, so a profile without a chargingProfileId element reads as 0.
        /// </summary>
        private int chargingProfileIdField;
        
        /// <summary>
        /// Nullable, so that a profile with no transactionId element keeps null instead of becoming
        /// 0.
        /// </summary>
        private int? transactionIdField;
        
        /// <summary>
        /// A missing stackLevel element reads as 0.
        /// </summary>
        private int stackLevelField;
        
        /// <summary>
        /// Enum field: a missing chargingProfilePurpose element leaves the enum's default value
        /// rather than marking the value as absent.
        /// </summary>
        private ChargingProfilePurposeType chargingProfilePurposeField;
        
        private ChargingProfileKindType chargingProfileKindField;
        
        /// <summary>
        /// Nullable enum, unlike the purpose and kind fields, so an absent recurrencyKind stays
        /// null.
        /// </summary>
        private RecurrencyKindType? recurrencyKindField;

        /// <summary>
        /// Nullable, so that an absent validFrom stays null rather than becoming DateTime.MinValue.
        /// </summary>
        private DateTime? validFromField;

        private DateTime? validToField;

        /// <summary>
        /// Null when the chargingSchedule element is absent.
        /// </summary>
        private ChargingSchedule chargingScheduleField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("chargingProfileId")]
        public int chargingProfileId
        {
            get
            {
                return this.chargingProfileIdField;
            }
            set
            {
                this.chargingProfileIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("transactionId")]
        public int? transactionId
        {
            get
            {
                return this.transactionIdField;
            }
            set
            {
                this.transactionIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("stackLevel")]
        public int stackLevel
        {
            get
            {
                return this.stackLevelField;
            }
            set
            {
                this.stackLevelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("chargingProfilePurpose")]
        public ChargingProfilePurposeType chargingProfilePurpose
        {
            get
            {
                return this.chargingProfilePurposeField;
            }
            set
            {
                this.chargingProfilePurposeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("chargingProfileKind")]
        public ChargingProfileKindType chargingProfileKind
        {
            get
            {
                return this.chargingProfileKindField;
            }
            set
            {
                this.chargingProfileKindField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("recurrencyKind")]
        public RecurrencyKindType? recurrencyKind
        {
            get
            {
                return this.recurrencyKindField;
            }
            set
            {
                this.recurrencyKindField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("validFrom")]
        public DateTime? validFrom
        {
            get
            {
                return this.validFromField;
            }
            set
            {
                this.validFromField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("validTo")]
        public DateTime? validTo
        {
            get
            {
                return this.validToField;
            }
            set
            {
                this.validToField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("chargingSchedule")]
        public ChargingSchedule chargingSchedule
        {
            get
            {
                return this.chargingScheduleField;
            }
            set
            {
                this.chargingScheduleField = value;
            }
        }
    }

    /// <remarks/>
    public class ChargingSchedulePeriod
    {
        
        /// <summary>
        /// Non-nullable; a period without startPeriod reads as 0.
        /// </summary>
        private int startPeriodField;
        
        /// <summary>
        /// Decimal keeps the parsed text exactly, so a value such as 6.1 is not rounded the way a
        /// double would be.
        /// </summary>
        private decimal limitField;
        
        /// <summary>
        /// Non-nullable, so a missing numberPhases reads as 0, and the element is always written,
        /// even when it is 0.
        /// </summary>
        private int numberPhasesField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("startPeriod")]
        public int startPeriod
        {
            get
            {
                return this.startPeriodField;
            }
            set
            {
                this.startPeriodField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("limit")]
        public decimal limit
        {
            get
            {
                return this.limitField;
            }
            set
            {
                this.limitField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("numberPhases")]
        public int numberPhases
        {
            get
            {
                return this.numberPhasesField;
            }
            set
            {
                this.numberPhasesField = value;
            }
        }
    }

    /// <remarks/>
    public class ChargingSchedule
    {
        
        /// <summary>
        /// Nullable, so an absent duration stays null and is kept apart from an explicit 0.
        /// </summary>
        private int? durationField;
        
        /// <summary>
        /// Null when startSchedule is absent.
        /// </summary>
        private DateTime? startScheduleField;
        
        /// <summary>
        /// Enum with no nullable form: a missing chargingRateUnit leaves the enum's default value.
        /// </summary>
        private ChargingRateUnitType chargingRateUnitField;
        
        /// <summary>
        /// Array bound with XmlElementAttribute, so each period is its own chargingSchedulePeriod
        /// element with no wrapping element; three periods give three sibling elements directly
        /// under chargingSchedule.
        /// </summary>
        private ChargingSchedulePeriod[] chargingSchedulePeriodField;
        
        /// <summary>
        /// Nullable decimal: null when minChargingRate is absent, otherwise the exact decimal
        /// value.
        /// </summary>
        private decimal? minChargingRateField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("duration")]
        public int? duration
        {
            get
            {
                return this.durationField;
            }
            set
            {
                this.durationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("startSchedule")]
        public DateTime? startSchedule
        {
            get
            {
                return this.startScheduleField;
            }
            set
            {
                this.startScheduleField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("chargingRateUnit")]
        public ChargingRateUnitType chargingRateUnit
        {
            get
            {
                return this.chargingRateUnitField;
            }
            set
            {
                this.chargingRateUnitField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("chargingSchedulePeriod")]
        public ChargingSchedulePeriod[] chargingSchedulePeriod
        {
            get
            {
                return this.chargingSchedulePeriodField;
            }
            set
            {
                // Keeps the array reference as given, so changes to the caller's array elements
                // show through here.
                this.chargingSchedulePeriodField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("minChargingRate")]
        public decimal? minChargingRate
        {
            get
            {
                return this.minChargingRateField;
            }
            set
            {
                // Stores null or any decimal, negatives included, without checks.
                this.minChargingRateField = value;
            }
        }
    }

}
#pragma warning restore 1591
