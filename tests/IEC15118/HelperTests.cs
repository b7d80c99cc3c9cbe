namespace Zenvibex.ObraNia.ChargingStation.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;
    using Zenvibex.ObraNia.ChargingStation.IEC15118;
    using Zenvibex.ObraNia.ChargingStation.IEC15118.AppProtocol;

    /// <summary>The ISO 15118 part's order rules, EXI helpers, serialization, XML getters and file helpers.</summary>
    public class Iec15118HelperTests : IDisposable
    {
        /// <summary>
        /// Each xUnit test gets its own instance, so each test gets its own empty folder; Dispose
        /// removes it with everything written in it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "iec15118-" + Guid.NewGuid().ToString("N"));

        public Iec15118HelperTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>Each message in turn, and whether CommState accepts it; a refused one leaves the state as it was.</summary>
        [Theory]
        [InlineData("SessionSetup", "0")]
        [InlineData("SupportedAppProtocol SessionSetup ServiceDiscovery ServiceDetailDescription ServiceAndPaymentSelection ChargeParameterDiscovery PaymentDetails ContractAuthentication ContractAuthentication ChargeParameterDiscovery", "1111101111")]
        [InlineData("SupportedAppProtocol SessionSetup ServiceDiscovery ServiceAndPaymentSelection CertificateUpdate ContractAuthentication PaymentDetails ContractAuthentication ChargeParameterDiscovery SessionStop PowerDelivery ChargingStatus MeteringReceipt ChargingStatus SessionStop ChargingStatus SupportedAppProtocol", "11111011101111100")]
        public void CommState_AcceptsOnlyTheAllowedOrder(string messages, string accepted)
        {
            var state = new CommState();
            // One character per message, in order: "1" when CommState accepts it, "0" when it
            // refuses. The first case shows that SessionSetup is refused when SupportedAppProtocol
            // has not come first.
            string got = string.Concat(messages.Split(' ').Select(m => state.SetNewMessageReceived((MessageType)Enum.Parse(typeof(MessageType), m)) ? "1" : "0"));
            Assert.Equal(accepted, got);
            // The third case ends with SupportedAppProtocol refused, so an accept here shows that
            // Reset restores the starting state.
            state.Reset();
            Assert.True(state.SetNewMessageReceived(MessageType.SupportedAppProtocol));
        }

        [Fact]
        public void ExiHelpers_EncodeAndDecodeFilesAsDocumented()
        {
            Assert.Equal(Path.GetDirectoryName(typeof(Utils).Assembly.Location), Utils.GetBaseDirectory());
            File.WriteAllText(Path.Combine(_dir, "in.exi"), "<a/>");
            // The stale content shows that Decode replaces the output file rather than keeping it.
            File.WriteAllText(Path.Combine(_dir, "in.xml"), "leftover");
            IExiHelper exi = new NullExiHelper();
            // NullExiHelper returns an empty string but copies the input file to the output file.
            Assert.Equal("", exi.Decode(_dir, "in.exi", "in.xml", "s"));
            Assert.Equal("<a/>", File.ReadAllText(Path.Combine(_dir, "in.xml")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "in.xml")), exi.Encode(_dir, "in.xml", "none.exi", "s"));
            // A missing input file gives null, not an exception.
            Assert.Null(exi.Encode(_dir, "missing.xml", "in.exi", "s"));

            exi = new OpenEXI();
            // OpenEXI returns the bytes of the file named as output, even though the input is
            // missing.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "in.exi")), exi.Encode(_dir, "missing.xml", "in.exi", "s"));
            Assert.Equal("", exi.Decode(_dir, "in.exi", "out.xml", "s"));
            // OpenEXI's Decode writes no output file.
            Assert.False(File.Exists(Path.Combine(_dir, "out.xml")));
        }

        [Fact]
        public void SerializationHelper_WritesAndReadsAMessageFile()
        {
            var req = new supportedAppProtocolReq { AppProtocol = new[] { new AppProtocolType { ProtocolNamespace = "urn:iso:15118:2:2010:MsgDef", VersionNumberMajor = 1, SchemaID = 4, Priority = 1 } } };
            // The name given is returned and used as the file name, with ".xml" added. Without a
            // name, the type name is used.
            Assert.Equal("hello", SerializationHelper.SerializeToFile(_dir, req, "hello"));
            Assert.Equal("supportedAppProtocolReq", SerializationHelper.SerializeToFile(_dir, req));
            var read = (supportedAppProtocolReq)SerializationHelper.DeserializeFromFile(Path.Combine(_dir, "hello.xml"), typeof(supportedAppProtocolReq));
            Assert.Equal("urn:iso:15118:2:2010:MsgDef", read.AppProtocol.Single().ProtocolNamespace);
            Assert.Equal(4, read.AppProtocol[0].SchemaID);
            Assert.True(File.Exists(Path.Combine(_dir, "supportedAppProtocolReq.xml")));
        }

        [Fact]
        public void XmlGetters_ReadQualifiedAndUnqualifiedChildrenOrTheDefault()
        {
            XNamespace ns = "urn:t";
            var e = XElement.Parse("<p xmlns:t='urn:t'><t:b>true</t:b><t:s>-5</t:s><u>4000000000</u><h>-300</h><t:h>7</t:h><t:e></t:e><n>x</n></p>");
            Assert.True(e.GetBoolChild(ns, "b", false));
            Assert.Equal(-5, e.GetSbyteChild(ns, "s", 0));
            // 4000000000 is above int.MaxValue, so this needs the full uint range.
            Assert.Equal(4000000000u, e.GetUintChild(null, "u", 0));
            Assert.Equal(-300, e.GetShortChild(null, "h", 0));
            Assert.Equal(7, e.GetShortChild(ns, "h", 0));
            // An empty element gives "", not the default.
            Assert.Equal("", e.GetStringChild(ns, "e", "d"));
            Assert.Equal("x", e.GetStringChild(null, "n", "d"));
            // "u" exists only without a namespace, so the qualified lookup falls back to the
            // default.
            Assert.Equal(9u, e.GetUintChild(ns, "u", 9));
            Assert.Equal("d", e.GetStringChild(ns, "n", "d"));
            // A value that does not fit throws instead of giving the default.
            Assert.Throws<OverflowException>(() => e.GetShortChild(null, "u", 0));
        }

        [Fact]
        public void Utils_HexAndFileHelpers()
        {
            // Uppercase, two digits per byte; lowercase input is accepted back.
            Assert.Equal("0AFF00", Utils.ToHexString(new byte[] { 0x0A, 0xFF, 0 }));
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0 }, Utils.ToByteArray("0aFF00"));
            Assert.Equal("", Utils.ToHexString(null));
            string file = Path.Combine(_dir, "f.bin");
            Assert.True(Utils.WriteFile(file, new byte[] { 1, 2, 3 }));
            // A second write appends to the file, so the read gives 1,2,3,4,5.
            Assert.True(Utils.WriteFile(file, new byte[] { 4, 5 }));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, Utils.ReadFile(file));
            Assert.Null(Utils.ReadFile(Path.Combine(_dir, "none")));
            // A missing folder gives false, but ReadTextFile below throws for a missing file where
            // ReadFile gives null.
            Assert.False(Utils.WriteFile(Path.Combine(_dir, "no", "dir"), new byte[1]));
            Assert.Throws<FileNotFoundException>(() => Utils.ReadTextFile(Path.Combine(_dir, "none")));
        }
    }
}
