namespace Zenvibex.ObraNia.ChargingStation.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using Devices;
    using Xunit;
    using Zenvibex.ObraNia.ChargingStation.IEC15118;
    using Zenvibex.ObraNia.ChargingStation.IEC15118.BE;
    using Zenvibex.ObraNia.ChargingStation.IEC15118.Messages;

    /// <summary>The ISO 15118 session with the car over TCP, served by CommunicationSession.Receive.</summary>
    public class Iec15118SessionTests : IDisposable
    {
        private const string Hello = "<a:supportedAppProtocolReq xmlns:a='urn:iso:15118:2:2010:AppProtocol'><AppProtocol><ProtocolNamespace>{0}</ProtocolNamespace>"
            + "<VersionNumberMajor>1</VersionNumberMajor><VersionNumberMinor>0</VersionNumberMinor><SchemaID>3</SchemaID><Priority>1</Priority></AppProtocol></a:supportedAppProtocolReq>";
        private const string MsgDef = "urn:iso:15118:2:2010:MsgDef";
        private readonly HighLevelCommSessionManager _manager = new HighLevelCommSessionManager(
            new[] { new SocketInfo { SocketCode = "1" }, new SocketInfo { SocketCode = "2", IsThreePhase = true } }, false);
        private readonly ServerState _state = new ServerState();
        private Thread _station;

        public void Dispose()
        {
            if (_station != null) Assert.True(_station.Join(5000));
            foreach (string dir in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory, "V2G*")) Directory.Delete(dir, true);
        }

        /// <summary>Serves the first connection to a free 127.0.0.1 port as a listener of the station would.</summary>
        private int StartStation()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _station = new Thread(() =>
            {
                Socket socket;
                try { socket = listener.AcceptSocket(); } finally { listener.Stop(); }
                CommunicationSession.Receive(new TcpIpReceiverConfig { NetSocket = socket, ExiHelper = new NullExiHelper(), ServerState = _state, SessionManager = _manager });
            }) { IsBackground = true };
            _station.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static XElement Exchange(NetworkStream stream, int payloadType, string xml)
        {
            byte[] payload = Encoding.UTF8.GetBytes(xml);
            byte[] frame = new byte[8 + payload.Length];
            frame[0] = 1; frame[1] = 0xFE; frame[2] = (byte)(payloadType >> 8); frame[3] = (byte)payloadType;
            frame[6] = (byte)(payload.Length >> 8); frame[7] = (byte)payload.Length;
            payload.CopyTo(frame, 8);
            stream.Write(frame, 0, frame.Length);
            byte[] header = new byte[8];
            stream.ReadExactBytes(header);
            Assert.Equal(new byte[] { 1, 0xFE, 0x80, 0x01 }, header.Take(4).ToArray());
            byte[] body = new byte[(header[6] << 8) | header[7]];
            stream.ReadExactBytes(body);
            return XDocument.Load(new MemoryStream(body)).Root;
        }

        private static string Code(XElement response)
        {
            return response.Descendants().First(e => e.Name.LocalName == "ResponseCode").Value;
        }

        [Fact]
        public void CarSequence_IsAnsweredInOrderWithSessionLimitsScheduleAndMeter()
        {
            var interval = new RelativeTimeIntervalType { start = 0, duration = 900, durationSpecified = true };
            _state.SAScheduleList = new SAScheduleListType { SAScheduleTuple = new[] { new SAScheduleTupleType {
                SAScheduleTupleID = 7,
                PMaxSchedule = new PMaxScheduleType { PMaxScheduleID = 1, PMaxScheduleEntry = new[] { new PMaxScheduleEntryType { Item = interval, PMax = 7400 } } },
                SalesTariff = new SalesTariffType { SalesTariffID = 2, SalesTariffEntry = new[] { new SalesTariffEntryType { Item = interval, EPriceLevel = 1 } } } },
                new SAScheduleTupleType { SAScheduleTupleID = 8, PMaxSchedule = new PMaxScheduleType { PMaxScheduleID = 2, PMaxScheduleEntry = new[] { new PMaxScheduleEntryType { Item = interval, PMax = 3700 } } } } } };
            _state.MeterInfo = new MeterInfoType { MeterID = "MTR-77", MeterReading = new PhysicalValueType { Value = 4321, Unit = unitSymbolType.Wh, UnitSpecified = true } };
            CommunicationSession started = null;
            _manager.NewSession += (s, e) => started = e.Session;
            _manager.SetLastUsedSocket("2");
            int port = StartStation();

            TextWriter console = Console.Out;
            var output = new StringWriter();
            int rc;
            Console.SetOut(TextWriter.Synchronized(output));
            try { rc = ElectricVehicle.Run(new[] { port.ToString() }); }
            finally { Console.SetOut(console); }
            string text = output.ToString();

            Assert.Equal(0, rc);
            Assert.Same(_manager.MagicallyGetSession(), started);
            Assert.Equal("2", started.SocketCode);
            string[] ids = Regex.Matches(text, "<v2gci_h:SessionID>(.*)</v2gci_h:SessionID>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(9, ids.Length);
            Assert.Single(ids.Distinct());
            Assert.Matches("^[0-9A-F]{16}$", ids[0]);
            Assert.Contains("<v2gci_t:EnergyTransferType>AC_three_phase_core<", text);
            Assert.Matches(@"EVSEMaxVoltage>\s*<v2gci_t:Multiplier>0</v2gci_t:Multiplier>\s*<v2gci_t:Value>240<", text);
            Assert.Contains("<v2gci_t:PMax>7400<", text);
            Assert.Contains("<v2gci_t:PMax>3700<", text);
            // Every AC status, in each reply that carries one, lists its children in the schema's order.
            Assert.Equal(Regex.Matches(text, "<v2gci_[bt]:AC_EVSEStatus>").Count,
                Regex.Matches(text, @"<v2gci_[bt]:AC_EVSEStatus>\s*<v2gci_t:PowerSwitchClosed>\w+</v2gci_t:PowerSwitchClosed>\s*<v2gci_t:RCD>").Count);
            Assert.Contains("<v2gci_b:SAScheduleTupleID>7<", text);
            Assert.Contains("<v2gci_b:MeterID>MTR-77<", text);
            Assert.Contains("<v2gci_t:Value>4321<", text);
            Assert.Contains("<v2gci_t:PowerSwitchClosed>true<", text);
        }

        [Fact]
        public void MessageOutOfOrder_IsRefusedAndEndsTheSession()
        {
            // A car sets up a session and leaves; the next connection is a new car, without its session id.
            using (var client = new TcpClient("127.0.0.1", StartStation()) { ReceiveTimeout = 5000 })
            {
                NetworkStream stream = client.GetStream();
                Exchange(stream, 0x8001, string.Format(Hello, MsgDef));
                Assert.Equal("OK_NewSessionEstablished", Code(Exchange(stream, 0x8001, "<V2G_Message xmlns='" + MsgDef + "'><Header/><Body><SessionSetupReq xmlns='urn:iso:15118:2:2010:MsgBody'/></Body></V2G_Message>")));
            }
            Assert.True(_station.Join(5000));
            using (var client = new TcpClient("127.0.0.1", StartStation()) { ReceiveTimeout = 5000 })
            {
                NetworkStream stream = client.GetStream();
                Assert.Equal("OK_SuccessfulNegotiation", Code(Exchange(stream, 0x8001, string.Format(Hello, MsgDef))));
                XElement res = Exchange(stream, 0x8001, "<V2G_Message xmlns='" + MsgDef + "'><Header/><Body><ChargingStatusReq xmlns='urn:iso:15118:2:2010:MsgBody'/></Body></V2G_Message>");
                Assert.Equal("ChargingStatusRes", res.Descendants().First(e => e.Name.LocalName.EndsWith("Res")).Name.LocalName);
                Assert.Equal("FAILED_SequenceError", Code(res));
                Assert.Equal("", res.Descendants().First(e => e.Name.LocalName == "SessionID").Value);
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
        }

        /// <summary>A handshake without this station's protocol is answered as failed, a frame that is not a V2G message not at all; both end the connection.</summary>
        [Theory]
        [InlineData(0x8001, "urn:din:70121:2012:MsgDef", "Failed_NoNegotiation")]
        [InlineData(0x9000, MsgDef, null)]
        public void FailedStart_EndsTheConnection(int payloadType, string protocol, string code)
        {
            using (var client = new TcpClient("127.0.0.1", StartStation()) { ReceiveTimeout = 5000 })
            {
                NetworkStream stream = client.GetStream();
                if (code == null)
                    Assert.Throws<EndOfStreamException>(() => Exchange(stream, payloadType, string.Format(Hello, protocol)));
                else
                    Assert.Equal(code, Code(Exchange(stream, payloadType, string.Format(Hello, protocol))));
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
        }

        [Fact]
        public void MagicallyGetSession_PicksTheSessionOfTheLastUsedSocket()
        {
            _manager.SetLastUsedSocket("2");
            Assert.Equal("2", _manager.MagicallyGetSession().SocketCode);
            _manager.SetLastUsedSocket("9");
            Assert.Equal("1", _manager.MagicallyGetSession().SocketCode);
        }
    }
}
