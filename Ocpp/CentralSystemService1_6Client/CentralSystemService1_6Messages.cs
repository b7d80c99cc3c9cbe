namespace Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NetCFSvcUtil", "3.5.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class IdTagInfo {
        private AuthorizationStatus statusField;
        
        private System.DateTime expiryDateField;
        
        private bool expiryDateFieldSpecified;
        
        private string parentIdTagField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public AuthorizationStatus status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public System.DateTime expiryDate {
            get {
                return this.expiryDateField;
            }
            set {
                this.expiryDateField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool expiryDateSpecified {
            get {
                return this.expiryDateFieldSpecified;
            }
            set {
                this.expiryDateFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string parentIdTag {
            get {
                return this.parentIdTagField;
            }
            set {
                this.parentIdTagField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="authorizeRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class AuthorizeRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public string idTag;
        
        public AuthorizeRequest() {
        }
        
        public AuthorizeRequest(string chargeBoxIdentity, string idTag) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.idTag = idTag;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class SampledValue {
        private string valueField;
        
        private ReadingContext contextField;
        
        private bool contextFieldSpecified;
        
        private ValueFormat formatField;
        
        private bool formatFieldSpecified;
        
        private Measurand measurandField;
        
        private bool measurandFieldSpecified;
        
        private Phase phaseField;
        
        private bool phaseFieldSpecified;
        
        private Location locationField;
        
        private bool locationFieldSpecified;
        
        private UnitOfMeasure unitField;
        
        private bool unitFieldSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public ReadingContext context {
            get {
                return this.contextField;
            }
            set {
                this.contextField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool contextSpecified {
            get {
                return this.contextFieldSpecified;
            }
            set {
                this.contextFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public ValueFormat format {
            get {
                return this.formatField;
            }
            set {
                this.formatField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool formatSpecified {
            get {
                return this.formatFieldSpecified;
            }
            set {
                this.formatFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public Measurand measurand {
            get {
                return this.measurandField;
            }
            set {
                this.measurandField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool measurandSpecified {
            get {
                return this.measurandFieldSpecified;
            }
            set {
                this.measurandFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public Phase phase {
            get {
                return this.phaseField;
            }
            set {
                this.phaseField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool phaseSpecified {
            get {
                return this.phaseFieldSpecified;
            }
            set {
                this.phaseFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public Location location {
            get {
                return this.locationField;
            }
            set {
                this.locationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool locationSpecified {
            get {
                return this.locationFieldSpecified;
            }
            set {
                this.locationFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public UnitOfMeasure unit {
            get {
                return this.unitField;
            }
            set {
                this.unitField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool unitSpecified {
            get {
                return this.unitFieldSpecified;
            }
            set {
                this.unitFieldSpecified = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="startTransactionRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class StartTransactionRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public int connectorId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public string idTag;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=2)]
        public System.DateTime timestamp;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=3)]
        public int meterStart;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=4)]
        public int reservationId;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool reservationIdSpecified;
        
        public StartTransactionRequest() {
        }
        
        public StartTransactionRequest(string chargeBoxIdentity, int connectorId, string idTag, System.DateTime timestamp, int meterStart, System.Nullable<int> reservationId) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.idTag = idTag;
            this.timestamp = timestamp;
            this.meterStart = meterStart;
            this.reservationIdSpecified = reservationId.HasValue;
            this.reservationId = reservationId.GetValueOrDefault();
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="startTransactionResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class StartTransactionResponse {
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public int transactionId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public IdTagInfo idTagInfo;
        
        public StartTransactionResponse() {
        }
        
        public StartTransactionResponse(int transactionId, IdTagInfo idTagInfo) {
            this.transactionId = transactionId;
            this.idTagInfo = idTagInfo;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="stopTransactionRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class StopTransactionRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public int transactionId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public string idTag;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=2)]
        public System.DateTime timestamp;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=3)]
        public int meterStop;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=4)]
        public Reason reason;
        
        [System.Xml.Serialization.XmlElementAttribute("transactionData", Namespace="urn://Ocpp/Cs/2015/10/", Order=5)]
        public MeterValue[] transactionData;
        
        public StopTransactionRequest() {
        }
        
        public StopTransactionRequest(string chargeBoxIdentity, int transactionId, string idTag, System.DateTime timestamp, int meterStop, Reason reason, MeterValue[] transactionData) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.transactionId = transactionId;
            this.idTag = idTag;
            this.timestamp = timestamp;
            this.meterStop = meterStop;
            this.reason = reason;
            this.transactionData = transactionData;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="heartbeatRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class HeartbeatRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        public HeartbeatRequest() {
        }
        
        public HeartbeatRequest(string chargeBoxIdentity) {
            this.chargeBoxIdentity = chargeBoxIdentity;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class MeterValue {
        private System.DateTime timestampField;
        
        private SampledValue[] sampledValueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public System.DateTime timestamp {
            get {
                return this.timestampField;
            }
            set {
                this.timestampField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("sampledValue", Order=1)]
        public SampledValue[] sampledValue {
            get {
                return this.sampledValueField;
            }
            set {
                this.sampledValueField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="meterValuesRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class MeterValuesRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public int connectorId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public int transactionId;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool transactionIdSpecified;
        
        [System.Xml.Serialization.XmlElementAttribute("meterValue", Namespace="urn://Ocpp/Cs/2015/10/", Order=2)]
        public MeterValue[] meterValue;
        
        public MeterValuesRequest() {
        }
        
        public MeterValuesRequest(string chargeBoxIdentity, int connectorId, System.Nullable<int> transactionId, MeterValue[] meterValue) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.transactionIdSpecified = transactionId.HasValue;
            if ((transactionId.HasValue == true)) {
                this.transactionId = transactionId.Value;
            }
            this.meterValue = meterValue;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="bootNotificationRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class BootNotificationRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public string chargePointVendor;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public string chargePointModel;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=2)]
        public string chargePointSerialNumber;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=3)]
        public string chargeBoxSerialNumber;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=4)]
        public string firmwareVersion;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=5)]
        public string iccid;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=6)]
        public string imsi;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=7)]
        public string meterType;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=8)]
        public string meterSerialNumber;
        
        public BootNotificationRequest() {
        }
        
        public BootNotificationRequest(string chargeBoxIdentity, string chargePointVendor, string chargePointModel, string chargePointSerialNumber, string chargeBoxSerialNumber, string firmwareVersion, string iccid, string imsi, string meterType, string meterSerialNumber) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.chargePointVendor = chargePointVendor;
            this.chargePointModel = (chargePointModel == null) ? "" : chargePointModel;
            this.chargePointSerialNumber = chargePointSerialNumber;
            this.chargeBoxSerialNumber = chargeBoxSerialNumber;
            this.firmwareVersion = firmwareVersion;
            this.iccid = iccid;
            this.imsi = imsi;
            this.meterType = meterType;
            this.meterSerialNumber = meterSerialNumber;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="bootNotificationResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class BootNotificationResponse {
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public RegistrationStatus status;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public System.DateTime currentTime;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=2)]
        public int interval;
        
        public BootNotificationResponse() {
        }
        
        public BootNotificationResponse(RegistrationStatus status, System.DateTime currentTime, int interval) {
            this.status = status;
            this.currentTime = currentTime;
            this.interval = interval;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="clearChargingProfileRequest", Namespace="urn://Ocpp/Cp/2015/10/")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    public partial class ClearChargingProfileRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cp/2015/10/", Order=0)]
        public int id;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cp/2015/10/", Order=1)]
        public int connectorId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cp/2015/10/", Order=2)]
        public ChargingProfilePurposeType chargingProfilePurpose;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool chargingProfilePurposeSpecified;

        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cp/2015/10/", Order=3)]
        public int stackLevel;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool stackLevelSpecified;
        
        public ClearChargingProfileRequest() {
        }
        
        public ClearChargingProfileRequest(string chargeBoxIdentity, int id, int connectorId, System.Nullable<ChargingProfilePurposeType> chargingProfilePurpose, System.Nullable<int> stackLevel) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.id = id;
            this.connectorId = connectorId;
            this.chargingProfilePurposeSpecified = chargingProfilePurpose.HasValue;
            this.chargingProfilePurpose = chargingProfilePurpose.GetValueOrDefault();
            this.stackLevelSpecified = stackLevel.HasValue;
            this.stackLevel = stackLevel.GetValueOrDefault();
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="clearChargingProfileResponse", Namespace="urn://Ocpp/Cp/2015/10/")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    public partial class ClearChargingProfileResponse {
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cp/2015/10/", Order=0)]
        public ClearChargingProfileStatus status;
        
        public ClearChargingProfileResponse() {
        }
        
        public ClearChargingProfileResponse(ClearChargingProfileStatus status) {
            this.status = status;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="statusNotificationRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class StatusNotificationRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public int connectorId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public ChargePointStatus status;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=2)]
        public ChargePointErrorCode errorCode;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=3)]
        public string info;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=4)]
        public System.DateTime timestamp;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=5)]
        public string vendorId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=6)]
        public string vendorErrorCode;
        
        public StatusNotificationRequest() {
        }
        
        public StatusNotificationRequest(string chargeBoxIdentity, int connectorId, ChargePointStatus status, ChargePointErrorCode errorCode, string info, System.DateTime timestamp, string vendorId, string vendorErrorCode) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.connectorId = connectorId;
            this.status = status;
            this.errorCode = errorCode;
            this.info = info;
            this.timestamp = timestamp;
            this.vendorId = vendorId;
            this.vendorErrorCode = vendorErrorCode;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="firmwareStatusNotificationRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class FirmwareStatusNotificationRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public FirmwareStatus status;
        
        public FirmwareStatusNotificationRequest() {
        }
        
        public FirmwareStatusNotificationRequest(string chargeBoxIdentity, FirmwareStatus status) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.status = status;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="diagnosticsStatusNotificationRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class DiagnosticsStatusNotificationRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public DiagnosticsStatus status;
        
        public DiagnosticsStatusNotificationRequest() {
        }
        
        public DiagnosticsStatusNotificationRequest(string chargeBoxIdentity, DiagnosticsStatus status) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.status = status;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="diagnosticsStatusNotificationResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class DiagnosticsStatusNotificationResponse {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="dataTransferRequest", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class DataTransferRequest {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string chargeBoxIdentity;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public string vendorId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public string messageId;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=2)]
        public string data;
        
        public DataTransferRequest() {
        }
        
        public DataTransferRequest(string chargeBoxIdentity, string vendorId, string messageId, string data) {
            this.chargeBoxIdentity = chargeBoxIdentity;
            this.vendorId = vendorId;
            this.messageId = messageId;
            this.data = data;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName="dataTransferResponse", Namespace="urn://Ocpp/Cs/2015/10/")]
    public partial class DataTransferResponse {
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=0)]
        public DataTransferStatus status;
        
        [System.Xml.Serialization.XmlElementAttribute(Namespace="urn://Ocpp/Cs/2015/10/", Order=1)]
        public string data;
        
        public DataTransferResponse() {
        }
        
        public DataTransferResponse(DataTransferStatus status, string data) {
            this.status = status;
            this.data = data;
        }
    }
}
