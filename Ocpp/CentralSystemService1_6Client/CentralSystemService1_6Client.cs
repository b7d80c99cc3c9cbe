namespace Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client {
    using System;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class CentralSystemService1_6Client : Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>, ICentralSystemService1_6 {
        public static System.ServiceModel.EndpointAddress EndpointAddress = new System.ServiceModel.EndpointAddress("http://localhost/Zenvibex.ObraNia.CSO.CS.OCPP.V1_5.WS/CentralSystemService1_5.svc");

        private const string WsAddressingNs = "http://www.w3.org/2005/08/addressing";

        private string _publicChargerAddress;


        public CentralSystemService1_6Client(string publicIP, int publicPort) : this(CreateDefaultBinding(), EndpointAddress, publicIP, publicPort) {
        }

        public CentralSystemService1_6Client(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress, string publicChargerIP, int publicChargerPort) :
                base(binding, remoteAddress) {
            _publicChargerAddress = "http://" + publicChargerIP + ":" + publicChargerPort + "/ChargeBox/Ocpp";
            this.addProtectionRequirements(binding);
        }

        private AuthorizeResponse Authorize(AuthorizeRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/Authorize";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/AuthorizeResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            AuthorizeResponse result = this.Invoke<AuthorizeRequest, AuthorizeResponse>(invokeInfo, request);
            return result;
        }

        public IdTagInfo Authorize(string chargeBoxIdentity, string idTag) {
            AuthorizeRequest req = new AuthorizeRequest(chargeBoxIdentity, idTag);
            AuthorizeResponse resp = Authorize(req);
            return resp.idTagInfo;
        }
      
        private StartTransactionResponse StartTransaction(StartTransactionRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/StartTransaction";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/StartTransactionResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            StartTransactionResponse result = this.Invoke<StartTransactionRequest, StartTransactionResponse>(invokeInfo, request);
            return result;
        }
        
        public int StartTransaction(string chargeBoxIdentity, int connectorId, string idTag, System.DateTime timestamp, int meterStart, System.Nullable<int> reservationId, out IdTagInfo idTagInfo) {
            StartTransactionRequest req = new StartTransactionRequest(chargeBoxIdentity, connectorId, idTag, timestamp, meterStart, reservationId);
            StartTransactionResponse resp = StartTransaction(req);
            idTagInfo = resp.idTagInfo;
            return resp.transactionId;
        }
      
        private StopTransactionResponse StopTransaction(StopTransactionRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/StopTransaction";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/StopTransactionResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            StopTransactionResponse result = this.Invoke<StopTransactionRequest, StopTransactionResponse>(invokeInfo, request);
            return result;
        }
      
        public IdTagInfo StopTransaction(string chargeBoxIdentity, int transactionId, string idTag, System.DateTime timestamp, int meterStop, Reason reason, MeterValue[] transactionData) {
            StopTransactionRequest req = new StopTransactionRequest(chargeBoxIdentity, transactionId, idTag, timestamp, meterStop, reason, transactionData);
            StopTransactionResponse resp = StopTransaction(req);
            return resp.idTagInfo;
        }
        
        private HeartbeatResponse Heartbeat(HeartbeatRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/Heartbeat";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/HeartbeatResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            HeartbeatResponse result = this.Invoke<HeartbeatRequest, HeartbeatResponse>(invokeInfo, request);
            return result;
        }

        private System.Collections.Generic.List<System.ServiceModel.Channels.MessageHeader> CreateCommonHeaders(string chargeBoxIdentity) {
            System.Collections.Generic.List<System.ServiceModel.Channels.MessageHeader> headers = new System.Collections.Generic.List<System.ServiceModel.Channels.MessageHeader>();
            headers.Add(System.ServiceModel.Channels.MessageHeader.CreateHeader("chargeBoxIdentity", "urn://Ocpp/Cs/2015/10/", chargeBoxIdentity, new MessageHeaderSerializer()));
            
            headers.Add(new Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemServiceClient.AddressMessageHeader("From", WsAddressingNs, _publicChargerAddress, new MessageHeaderSerializer()));

            headers.Add(System.ServiceModel.Channels.MessageHeader.CreateHeader("MessageID", WsAddressingNs, GenerateMessageID(), new MessageHeaderSerializer()));
            headers.Add(new Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemServiceClient.AddressMessageHeader("ReplyTo", WsAddressingNs, "http://www.w3.org/2005/08/addressing/anonymous", new MessageHeaderSerializer()));
            headers.Add(System.ServiceModel.Channels.MessageHeader.CreateHeader("To", WsAddressingNs, RemoteAddress.ToString(), new MessageHeaderSerializer()));
            return headers;
        }

        private static readonly System.Random random = new System.Random();

        private String GenerateMessageID() {
            const string chars = "0123456789abcdef";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            sb.Append ("urn:uuid:");
            lock (random)
            {
                for (int i = 0; i < 32; i++)
                {
                    sb.Append(chars[random.Next(chars.Length)]);
                    if (i == 7 || i == 11 || i == 15 || i == 19) {
                        sb.Append ("-");
                    }
                }
            }
            return sb.ToString();
        }

        public System.DateTime Heartbeat(string chargeBoxIdentity) {
            HeartbeatRequest req = new HeartbeatRequest(chargeBoxIdentity);
            HeartbeatResponse resp = Heartbeat(req);
            return resp.currentTime;
        }
      
        private MeterValuesResponse MeterValues(MeterValuesRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/MeterValues";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/MeterValuesResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            MeterValuesResponse result = this.Invoke<MeterValuesRequest, MeterValuesResponse>(invokeInfo, request);
            return result;
        }
      
        public void MeterValues(string chargeBoxIdentity, int connectorId, System.Nullable<int> transactionId, MeterValue[] meterValue) {
            MeterValuesRequest req = new MeterValuesRequest(chargeBoxIdentity, connectorId, transactionId, meterValue);
            MeterValues(req);
        }
        
        private BootNotificationResponse BootNotification(BootNotificationRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/BootNotification";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/BootNotificationResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            BootNotificationResponse result = this.Invoke<BootNotificationRequest, BootNotificationResponse>(invokeInfo, request);
            return result;
        }
        
        public RegistrationStatus BootNotification(string chargeBoxIdentity, string chargePointVendor, string chargePointModel, string chargePointSerialNumber, string chargeBoxSerialNumber, string firmwareVersion, string iccid, string imsi, string meterType, string meterSerialNumber, out System.DateTime currentTime, out int heartbeatInterval) {
            BootNotificationRequest req = new BootNotificationRequest(chargeBoxIdentity, chargePointVendor, chargePointModel, chargePointSerialNumber, chargeBoxSerialNumber, firmwareVersion, iccid, imsi, meterType, meterSerialNumber);
            BootNotificationResponse resp = BootNotification(req);
            currentTime = resp.currentTime;
            heartbeatInterval = resp.interval;
            return resp.status;
        }
        
        private StatusNotificationResponse StatusNotification(StatusNotificationRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/StatusNotification";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/StatusNotificationResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            StatusNotificationResponse result = this.Invoke<StatusNotificationRequest, StatusNotificationResponse>(invokeInfo, request);
            return result;
        }
        
        public void StatusNotification(string chargeBoxIdentity, int connectorId, ChargePointStatus status, ChargePointErrorCode errorCode, string info, System.DateTime timestamp, string vendorId, string vendorErrorCode) {
            StatusNotificationRequest req = new StatusNotificationRequest(chargeBoxIdentity, connectorId, status, errorCode, info, timestamp, vendorId, vendorErrorCode);
            StatusNotification(req);
        }
        
        private ClearChargingProfileResponse ClearChargingProfile(ClearChargingProfileRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/ClearChargingProfile";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/ClearChargingProfileResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            ClearChargingProfileResponse result = this.Invoke<ClearChargingProfileRequest, ClearChargingProfileResponse>(invokeInfo, request);
            return result;
        }
        
        public ClearChargingProfileResponse ClearChargingProfile(string chargeBoxIdentity, int id, int connectorId, System.Nullable<ChargingProfilePurposeType> chargingProfilePurpose, System.Nullable<int> stackLevel) {
            ClearChargingProfileRequest req = new ClearChargingProfileRequest(chargeBoxIdentity, id, connectorId, chargingProfilePurpose, stackLevel);
            return ClearChargingProfile(req);
        }
        

        private FirmwareStatusNotificationResponse FirmwareStatusNotification(FirmwareStatusNotificationRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/FirmwareStatusNotification";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/FirmwareStatusNotificationResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            FirmwareStatusNotificationResponse result = this.Invoke<FirmwareStatusNotificationRequest, FirmwareStatusNotificationResponse>(invokeInfo, request);
            return result;
        }
        
        public void FirmwareStatusNotification(string chargeBoxIdentity, FirmwareStatus status) {
            FirmwareStatusNotificationRequest req = new FirmwareStatusNotificationRequest(chargeBoxIdentity, status);
            FirmwareStatusNotification(req);
        }
        
        private DiagnosticsStatusNotificationResponse DiagnosticsStatusNotification(DiagnosticsStatusNotificationRequest request) {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/DiagnosticsStatusNotification";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/DiagnosticsStatusNotificationResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            DiagnosticsStatusNotificationResponse result = this.Invoke<DiagnosticsStatusNotificationRequest, DiagnosticsStatusNotificationResponse>(invokeInfo, request);
            return result;
        }
        
        public void DiagnosticsStatusNotification(string chargeBoxIdentity, DiagnosticsStatus status) {
            DiagnosticsStatusNotificationRequest req = new DiagnosticsStatusNotificationRequest(chargeBoxIdentity, status);
            DiagnosticsStatusNotification(req);
        }
        
        private DataTransferResponse DataTransfer(DataTransferRequest request)         {
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo invokeInfo = new Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.CFInvokeInfo();
            invokeInfo.Action = "/DataTransfer";
            invokeInfo.RequestIsWrapped = true;
            invokeInfo.ReplyAction = "/DataTransferResponse";
            invokeInfo.ResponseIsWrapped = true;
            invokeInfo.Headers = this.CreateCommonHeaders(request.chargeBoxIdentity);
            DataTransferResponse result = this.Invoke<DataTransferRequest, DataTransferResponse>(invokeInfo, request);
            return result;
        }
        
        public DataTransferStatus DataTransfer(string chargeBoxIdentity, string vendorId, string messageId, ref string data) {
            DataTransferRequest req = new DataTransferRequest(chargeBoxIdentity, vendorId, messageId, data);
            DataTransferResponse resp = DataTransfer(req);
            data = resp.data;
            return resp.status;
        }
        
        public static System.ServiceModel.Channels.Binding CreateDefaultBinding() {
            System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
            result.Elements.Add(new System.ServiceModel.Channels.TextMessageEncodingBindingElement(System.ServiceModel.Channels.MessageVersion.Soap11, System.Text.Encoding.UTF8));

            result.Elements.Add(new System.ServiceModel.Channels.HttpTransportBindingElement());
            return result;
        }
        
        private void addProtectionRequirements(System.ServiceModel.Channels.Binding binding) {
          if (Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.IsSecureMessageBinding(binding)) {
            System.ServiceModel.Security.ChannelProtectionRequirements requirements = new System.ServiceModel.Security.ChannelProtectionRequirements();
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/Authorize", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/Authorize", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StartTransaction", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StartTransaction", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StopTransaction", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StopTransaction", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/Heartbeat", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/Heartbeat", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/MeterValues", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/MeterValues", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/BootNotification", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/BootNotification", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StatusNotification", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StatusNotification", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/FirmwareStatusNotification", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/FirmwareStatusNotification", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/DiagnosticsStatusNotification", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/DiagnosticsStatusNotification", requirements.IncomingEncryptionParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/DataTransfer", requirements.IncomingSignatureParts, true);
            Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/DataTransfer", requirements.IncomingEncryptionParts, true);
            if ((binding.MessageVersion.Addressing == System.ServiceModel.Channels.AddressingVersion.None)) {
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("*", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("*", requirements.OutgoingEncryptionParts, true);
            }
            else {
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/AuthorizeResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/AuthorizeResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StartTransactionResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StartTransactionResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StopTransactionResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StopTransactionResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/HeartbeatResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/HeartbeatResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/MeterValuesResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/MeterValuesResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/BootNotificationResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/BootNotificationResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StatusNotificationResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/StatusNotificationResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/FirmwareStatusNotificationResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/FirmwareStatusNotificationResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/DiagnosticsStatusNotificationResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/DiagnosticsStatusNotificationResponse", requirements.OutgoingEncryptionParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/DataTransferResponse", requirements.OutgoingSignatureParts, true);
              Microsoft.Tools.ServiceModel.CFClientBase<ICentralSystemService1_6>.ApplyProtection("/DataTransferResponse", requirements.OutgoingEncryptionParts, true);
            }
            this.Parameters.Add(requirements);
          }
        }

	}
}
