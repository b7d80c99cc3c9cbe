namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    /// <summary>
    /// Structure of remote request for clearing charging profile from central system
    /// </summary>
    public class ClearChargingProfileRequest
    {
        /// <summary>
        /// Identifies which charing station should be contacted
        /// </summary>
        [System.Xml.Serialization.XmlElement("chargeBoxIdentity")]
        public string chargeBoxIdentity
        {
            // This is not checked against this station's identity here.
            get;
            set;
        }

        /// <summary>
        /// The identifier of the chargingProfile to clear.
        /// </summary>
        [System.Xml.Serialization.XmlElement("id")]
        public int? id
        {
            // For id, connectorId, chargingProfilePurpose and stackLevel, null means that
            // criterion was not given. Each one that is set narrows which profiles are cleared.
            get;
            set;
        }

        /// <summary>
        /// Specifies the connectorId of the ChargePoint to clear the charging profile for. 
        /// If 0, the Charging Profile(s) will be cleared for all connectors on the Charging Station.
        /// If specified a valid positive integer, the value MUST be equal to, or larger than 0.
        /// If absent, either no connectorId or any chosen.
        /// </summary>
        [System.Xml.Serialization.XmlElement("connectorId")]
        public int? connectorId
        {
            // The value 0 is valid and means all connectors, so it must not be treated the same as
            // null.
            get;
            set;
        }

        /// <summary>
        /// Specifies to purpose of the charging profiles that will be cleared, if they meet the other criteria in the request.
        /// If absent, no purpose is specified.
        /// </summary>
        [System.Xml.Serialization.XmlElement("chargingProfilePurpose")]
        public ChargingProfilePurposeType? chargingProfilePurpose
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies the stackLevel for which charging profiles will be cleared, if they meet the other criteria in the request.
        /// If absent, no stackLevel is specified.
        /// 
        /// "The charging profile with the highest stackLevel is evaluated first. When a charging profile does not match the real 
        /// time situation, profiles with the next highest stackLevel are evaluated.", [OCPP 1.5, pg 22]
        /// </summary>
        [System.Xml.Serialization.XmlElement("stackLevel")]
        public int? stackLevel
        {
            // This is only a filter and sets no priority; the stack-level ordering rule quoted
            // above applies when profiles are evaluated, not here.
            get;
            set;
        }


    }
}
