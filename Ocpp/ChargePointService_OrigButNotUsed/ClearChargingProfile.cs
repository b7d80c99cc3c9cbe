namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService_OrigButNotUsed {
    class ClearChargingProfile {
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "clearChargingProfileRequest", Namespace = "urn://Ocpp/Cp/2015/10/")]
    public class ClearChargingProfileRequest {

        public string chargeBoxIdentity;

        public System.Nullable<int> id;

        public System.Nullable<int> connectorId;

        public System.Nullable<ChargingProfilePurposeType> chargingProfilePurpose;

        public System.Nullable<int> stackLevel;

        public ClearChargingProfileRequest() {
        }

        public ClearChargingProfileRequest(string chargeBoxIdentity, System.Nullable<int> id, System.Nullable<int> connectorId, System.Nullable<ChargingProfilePurposeType> chargingProfilePurpose, System.Nullable<int> stackLevel) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.id = id;
            this.connectorId = connectorId;
            this.chargingProfilePurpose = chargingProfilePurpose;
            this.stackLevel = stackLevel;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "clearChargingProfileResponse", Namespace = "urn://Ocpp/Cp/2015/10/")]
    public class ClearChargingProfileResponse {

        public ClearChargingProfileStatus status;

        public ClearChargingProfileResponse() {
        }

        public ClearChargingProfileResponse(ClearChargingProfileStatus status) {
            this.status = status;
        }
    }
}
