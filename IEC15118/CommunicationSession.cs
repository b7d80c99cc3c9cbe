using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.IEC15118.AppProtocol;
using Zenvibex.ObraNia.ChargingStation.IEC15118.BE;
using Zenvibex.ObraNia.ChargingStation.IEC15118.Messages;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    /// <summary>
    /// The ISO 15118-2 session with the car at one charging socket. Receive serves one TCP connection:
    /// each V2GTP frame is decoded to XML by the IExiHelper, its message order is checked with
    /// CommState, and the response is written by XmlMessages from the ServerState and the session,
    /// encoded and sent back. A message out of order gets its response with FAILED_SequenceError and
    /// ends the connection. SessionSetup starts a new session with a new id and raises NewSession.
    /// </summary>
    public class CommunicationSession
    {
        #region Private fields

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static Random _random = new Random();

        /// <summary>
        /// The protocol version this station speaks in the supportedAppProtocol handshake.
        /// </summary>
        private const uint VersionNumberMajor = 1;
        private const uint VersionNumberMinor = 0;
        private const int V2GTPHeaderLength = 8;

        private SocketInfo _socketInfo;
        private bool _inTestMode;
        private CommState _commState = new CommState();
        private byte[] _sessionId;
        private bool _powerSwitchClosed;
        private short _saScheduleTupleId;

        #endregion

        #region Ctor
        public CommunicationSession(SocketInfo socketInfo)
        {
            _socketInfo = socketInfo;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Raised with this session as sender when the car starts a new session (SessionSetup).
        /// </summary>
        public event EventHandler NewSession;

        /// <summary>
        /// The code of the charging socket this session belongs to.
        /// </summary>
        public string SocketCode
        {
            get { return _socketInfo.SocketCode; }
        }

        /// <summary>
        /// Set by HighLevelCommSessionManager from its useTestMode; the session only keeps it.
        /// </summary>
        public bool InTestMode
        {
            get { return _inTestMode; }
            set { _inTestMode = value; }
        }

        /// <summary>
        /// The EVSEID sent to the car: the socket code's characters.
        /// </summary>
        private byte[] EvseId
        {
            get { return Encoding.ASCII.GetBytes(SocketCode); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Serves one connection with the car. state is the connection's TcpIpReceiverConfig (the
        /// WaitCallback shape, so a listener can hand each accepted socket to the thread pool); the
        /// session is the one of the socket last used (SessionManager.MagicallyGetSession). Returns,
        /// with the socket closed, when the car closes the connection or the session ends.
        /// </summary>
        public static void Receive(object state)
        {
            var cfg = (TcpIpReceiverConfig)state;
            cfg.SessionManager.MagicallyGetSession().Serve(cfg);
        }

        #endregion

        #region Private methods

        private void Serve(TcpIpReceiverConfig cfg)
        {
            _commState.Reset();
            _powerSwitchClosed = false;
            _sessionId = null;
            _saScheduleTupleId = 0;
            string schema = XmlMessages.MsgDef.NamespaceName;
            // The message files of this socket's session.
            string dir = Path.Combine(Utils.GetBaseDirectory(), "V2G" + SocketCode);
            Directory.CreateDirectory(dir);
            try
            {
                using (var stream = new NetworkStream(cfg.NetSocket, true))
                {
                    bool goOn = true;
                    while (goOn)
                    {
                        byte[] payload = ReadMessage(stream);
                        if (payload == null) break;

                        // WriteFile appends, so the previous request is deleted first.
                        string requestFile = Path.Combine(dir, "Request.exi");
                        if (File.Exists(requestFile)) File.Delete(requestFile);
                        if (!Utils.WriteFile(requestFile, payload)) break;
                        cfg.ExiHelper.Decode(dir, "Request.exi", "Request.xml", schema);
                        XElement request = XDocument.Parse(Utils.ReadTextFile(Path.Combine(dir, "Request.xml"))).Root;

                        string responseName = Answer(request, cfg.ServerState, dir, out goOn);
                        if (responseName == null) break;
                        byte[] exi = cfg.ExiHelper.Encode(dir, responseName + ".xml", responseName + ".exi", schema);
                        if (exi == null)
                        {
                            _log.Info("Socket " + SocketCode + ": no encoded " + responseName + " to send");
                            break;
                        }
                        WriteMessage(stream, exi);
                    }
                }
                _log.Info("Socket " + SocketCode + ": connection with the car ended");
            }
            catch (EndOfStreamException)
            {
                _log.Info("Socket " + SocketCode + ": the car closed the connection");
            }
            catch (Exception ex)
            {
                _log.ErrorException("Socket " + SocketCode + ": connection with the car failed", ex);
            }
        }

        /// <summary>
        /// Reads one V2GTP frame (version, inverse version, payload type and length, big-endian) and
        /// returns its payload, or null for a payload type other than an EXI encoded V2G message.
        /// </summary>
        private static byte[] ReadMessage(NetworkStream stream)
        {
            byte[] header = new byte[V2GTPHeaderLength];
            stream.ReadExactBytes(header);
            int code = (header[2] << 8) | header[3];
            V2GPayloadType payloadType = Enum.IsDefined(typeof(V2GPayloadType), code) ? (V2GPayloadType)code : V2GPayloadType.Undefined;
            if (payloadType != V2GPayloadType.EXIEncodedV2GMessage)
            {
                _log.Info("V2GTP payload type " + payloadType + " is not served");
                return null;
            }
            byte[] payload = new byte[(header[4] << 24) | (header[5] << 16) | (header[6] << 8) | header[7]];
            stream.ReadExactBytes(payload);
            return payload;
        }

        private static void WriteMessage(NetworkStream stream, byte[] payload)
        {
            int type = (int)V2GPayloadType.EXIEncodedV2GMessage;
            byte[] frame = new byte[V2GTPHeaderLength + payload.Length];
            frame[0] = 0x01;
            frame[1] = 0xFE;
            frame[2] = (byte)(type >> 8);
            frame[3] = (byte)type;
            for (int i = 0; i < 4; i++)
                frame[4 + i] = (byte)(payload.Length >> (24 - 8 * i));
            Buffer.BlockCopy(payload, 0, frame, V2GTPHeaderLength, payload.Length);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Writes the response to the request as dir/&lt;name&gt;.xml and returns its name, or null when
        /// there is nothing to answer. goOn is false when the connection ends after this response.
        /// </summary>
        private string Answer(XElement request, ServerState server, string dir, out bool goOn)
        {
            goOn = false;
            if (request.Name == XmlMessages.AppProtocol + "supportedAppProtocolReq")
            {
                supportedAppProtocolRes res = Negotiate(request, _commState.SetNewMessageReceived(MessageType.SupportedAppProtocol));
                using (Stream file = File.Create(Path.Combine(dir, "supportedAppProtocolRes.xml")))
                    XmlMessages.WriteSupportedAppProtocolRes(file, res);
                goOn = res.ResponseCode != AppProtocol.responseCodeType.Failed_NoNegotiation;
                return "supportedAppProtocolRes";
            }

            XElement body = request.Element(XmlMessages.MsgDef + "Body");
            XElement bodyElement = body == null ? null : body.Elements().FirstOrDefault();
            MessageType type = bodyElement == null ? MessageType.None : GetMessageType(bodyElement.Name);
            if (type == MessageType.None)
            {
                _log.Info("Socket " + SocketCode + ": unknown message " + (bodyElement ?? request).Name);
                return null;
            }
            bool inOrder = _commState.SetNewMessageReceived(type);
            _log.Debug("Socket {0}: {1}, in order: {2}", SocketCode, type, inOrder);
            BodyBaseType response = CreateResponse(type, bodyElement, server, inOrder);
            if (response == null)
            {
                _log.Info("Socket " + SocketCode + ": no response is written for " + type);
                return null;
            }
            string name = bodyElement.Name.LocalName.Substring(0, bodyElement.Name.LocalName.Length - 3) + "Res";
            using (Stream file = File.Create(Path.Combine(dir, name + ".xml")))
                XmlMessages.WriteResponse(file, _sessionId, response, name);
            goOn = inOrder;
            return name;
        }

        /// <summary>
        /// Picks, in the car's order of priority (1 first), the first protocol in this station's
        /// namespace and major version; a minor version other than this station's is a minor deviation.
        /// </summary>
        private static supportedAppProtocolRes Negotiate(XElement request, bool inOrder)
        {
            var res = new supportedAppProtocolRes { ResponseCode = AppProtocol.responseCodeType.Failed_NoNegotiation };
            if (!inOrder) return res;
            foreach (XElement protocol in request.Elements("AppProtocol").OrderBy(p => p.GetShortChild(null, "Priority", 0)))
            {
                if (protocol.GetStringChild(null, "ProtocolNamespace", "") != XmlMessages.MsgDef.NamespaceName ||
                    protocol.GetUintChild(null, "VersionNumberMajor", 0) != VersionNumberMajor)
                    continue;
                res.ResponseCode = protocol.GetUintChild(null, "VersionNumberMinor", 0) == VersionNumberMinor
                    ? AppProtocol.responseCodeType.OK_SuccessfulNegotiation
                    : AppProtocol.responseCodeType.OK_SuccessfulNegotiationWithMinorDeviation;
                res.SchemaID = (byte)protocol.GetShortChild(null, "SchemaID", 0);
                res.SchemaIDSpecified = true;
                break;
            }
            return res;
        }

        private static MessageType GetMessageType(XName requestName)
        {
            if (requestName.Namespace != XmlMessages.MsgBody) return MessageType.None;
            switch (requestName.LocalName)
            {
                case "SessionSetupReq": return MessageType.SessionSetup;
                case "ServiceDiscoveryReq": return MessageType.ServiceDiscovery;
                case "ServiceDetailReq": return MessageType.ServiceDetailDescription;
                case "ServicePaymentSelectionReq": return MessageType.ServiceAndPaymentSelection;
                case "PaymentDetailsReq": return MessageType.PaymentDetails;
                case "ContractAuthenticationReq": return MessageType.ContractAuthentication;
                case "CertificateInstallationReq": return MessageType.CertificateInstallation;
                case "CertificateUpdateReq": return MessageType.CertificateUpdate;
                case "ChargeParameterDiscoveryReq": return MessageType.ChargeParameterDiscovery;
                case "PowerDeliveryReq": return MessageType.PowerDelivery;
                case "ChargingStatusReq": return MessageType.ChargingStatus;
                case "MeteringReceiptReq": return MessageType.MeteringReceipt;
                case "SessionStopReq": return MessageType.SessionStop;
                default: return MessageType.None;
            }
        }

        /// <summary>
        /// The response body to a request; null for the messages XmlMessages writes no response for.
        /// Out of order, the response carries FAILED_SequenceError and the request changes nothing.
        /// </summary>
        private BodyBaseType CreateResponse(MessageType type, XElement request, ServerState server, bool inOrder)
        {
            responseCodeType code = inOrder ? responseCodeType.OK : responseCodeType.FAILED_SequenceError;
            switch (type)
            {
                case MessageType.SessionSetup:
                    if (inOrder)
                    {
                        _sessionId = new byte[8];
                        lock (_random) _random.NextBytes(_sessionId);
                        code = responseCodeType.OK_NewSessionEstablished;
                        _log.Info("Socket " + SocketCode + ": new session " + Utils.ToHexString(_sessionId));
                        if (NewSession != null)
                            NewSession(this, EventArgs.Empty);
                    }
                    return new SessionSetupResType { ResponseCode = code, EVSEID = EvseId };
                case MessageType.ServiceDiscovery:
                    return new ServiceDiscoveryResType
                    {
                        ResponseCode = code,
                        PaymentOptions = new[] { paymentOptionType.ExternalPayment },
                        ChargeService = new ServiceChargeType
                        {
                            ServiceTag = new ServiceTagType { ServiceID = 1, ServiceName = "AC_Charging", ServiceCategory = serviceCategoryType.EVCharging },
                            FreeService = false,
                            EnergyTransferType = _socketInfo.IsThreePhase ? EVRequestedEnergyTransferType.AC_three_phase_core : EVRequestedEnergyTransferType.AC_single_phase_core
                        }
                    };
                case MessageType.ServiceAndPaymentSelection:
                    return new ServicePaymentSelectionResType { ResponseCode = code };
                case MessageType.ContractAuthentication:
                    return new ContractAuthenticationResType { ResponseCode = code, EVSEProcessing = EVSEProcessingType.Finished };
                case MessageType.ChargeParameterDiscovery:
                    return new ChargeParameterDiscoveryResType
                    {
                        ResponseCode = code,
                        EVSEProcessing = EVSEProcessingType.Finished,
                        Item = server.SAScheduleList,
                        Item1 = new AC_EVSEChargeParameterType
                        {
                            AC_EVSEStatus = GetEvseStatus(server),
                            EVSEMaxVoltage = server.EvseMaxVoltage,
                            EVSEMaxCurrent = server.EvseMaxCurrent,
                            EVSEMinCurrent = server.EvseMinCurrent
                        }
                    };
                case MessageType.PowerDelivery:
                    if (inOrder)
                    {
                        // The car closes the power switch with ReadyToChargeState and names the
                        // schedule it follows in its ChargingProfile.
                        _powerSwitchClosed = request.GetBoolChild(XmlMessages.MsgBody, "ReadyToChargeState", false);
                        XElement profile = request.Element(XmlMessages.MsgBody + "ChargingProfile");
                        if (profile != null)
                            _saScheduleTupleId = profile.GetShortChild(XmlMessages.DataTypes, "SAScheduleTupleID", _saScheduleTupleId);
                    }
                    return new PowerDeliveryResType { ResponseCode = code, Item = GetEvseStatus(server) };
                case MessageType.ChargingStatus:
                    return new ChargingStatusResType
                    {
                        ResponseCode = code,
                        EVSEID = EvseId,
                        SAScheduleTupleID = _saScheduleTupleId,
                        EVSEMaxCurrent = server.EvseMaxCurrent,
                        MeterInfo = server.MeterInfo,
                        ReceiptRequired = false,
                        AC_EVSEStatus = GetEvseStatus(server)
                    };
                case MessageType.SessionStop:
                    return new SessionStopResType { ResponseCode = code };
                default:
                    return null;
            }
        }

        private AC_EVSEStatusType GetEvseStatus(ServerState server)
        {
            return new AC_EVSEStatusType
            {
                PowerSwitchClosed = _powerSwitchClosed,
                RCD = false,
                NotificationMaxDelay = 0,
                EVSENotification = server.SignalStopCharging ? EVSENotificationType.StopCharging : EVSENotificationType.None
            };
        }

        #endregion
    }
}
