namespace Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "setChargingProfileResponse", Namespace = "urn://Ocpp/Cp/2015/10/")]
    public class SetChargingProfileResponse
    {
        public ChargingProfileStatus status;

        public SetChargingProfileResponse()
        {
        }

        public SetChargingProfileResponse(ChargingProfileStatus status)
        {
            this.status = status;
        }
    }
}
