// Stand-in: an electric vehicle's ISO 15118-2 communication controller (the car a charging station
// talks to over TCP). Mode "ev [PORT]" (default 15118): connects to 127.0.0.1:PORT and runs one
// charging session, SupportedAppProtocol through SessionStop, each request as plain XML (the station's
// NullExiHelper passes XML through) in a V2GTP frame. Each request takes its values (session id,
// payment option, service, energy transfer type, schedule) from the responses before it; each
// response is printed. It stops at the first response that is not OK; exit code 0 when all were OK.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Devices
{
    public static class ElectricVehicle
    {
        private static readonly XNamespace AppProtocol = "urn:iso:15118:2:2010:AppProtocol";
        private static readonly XNamespace MsgDef = "urn:iso:15118:2:2010:MsgDef";
        private static readonly XNamespace MsgHeader = "urn:iso:15118:2:2010:MsgHeader";
        private static readonly XNamespace MsgBody = "urn:iso:15118:2:2010:MsgBody";
        private static readonly XNamespace DataTypes = "urn:iso:15118:2:2010:MsgDataTypes";

        private static readonly string[] Sequence = { "SessionSetup", "ServiceDiscovery", "ServicePaymentSelection",
            "ContractAuthentication", "ChargeParameterDiscovery", "PowerDelivery", "ChargingStatus", "PowerDelivery", "SessionStop" };

        public static int Run(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 15118;
            using (var client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                XElement res = Exchange(stream, new XElement(AppProtocol + "supportedAppProtocolReq",
                    new XElement("AppProtocol",
                        new XElement("ProtocolNamespace", MsgDef.NamespaceName),
                        new XElement("VersionNumberMajor", 1),
                        new XElement("VersionNumberMinor", 0),
                        new XElement("SchemaID", 1),
                        new XElement("Priority", 1))));
                if (!IsOk(res)) return 1;

                string sessionId = "00", payment = null, serviceId = null, energy = null, tupleId = null;
                bool readyToCharge = false;
                // ChargingStatus is sent once, whereas a real car repeats ChargingStatusReq in a
                // loop for as long as it charges, before the second PowerDelivery ends charging.
                foreach (string name in Sequence)
                {
                    object content = null;
                    switch (name)
                    {
                        case "SessionSetup":
                            content = new XElement(MsgBody + "EVCCID", "0A1B2C3D4E5F");
                            break;
                        case "ServicePaymentSelection":
                            content = new[] { new XElement(MsgBody + "SelectedPaymentOption", payment),
                                new XElement(MsgBody + "SelectedServiceList", new XElement(DataTypes + "SelectedService", new XElement(DataTypes + "ServiceID", serviceId))) };
                            break;
                        case "ChargeParameterDiscovery":
                            content = new XElement(MsgBody + "EVRequestedEnergyTransferType", energy);
                            break;
                        case "PowerDelivery":
                            readyToCharge = !readyToCharge;
                            content = new[] { new XElement(MsgBody + "ReadyToChargeState", readyToCharge),
                                readyToCharge && tupleId != null ? new XElement(MsgBody + "ChargingProfile", new XElement(DataTypes + "SAScheduleTupleID", tupleId)) : null };
                            break;
                    }
                    res = Exchange(stream, new XElement(MsgDef + "V2G_Message",
                        new XElement(MsgDef + "Header", new XElement(MsgHeader + "SessionID", sessionId)),
                        new XElement(MsgDef + "Body", new XElement(MsgBody + name + "Req", content))));
                    if (!IsOk(res)) return 1;
                    sessionId = Find(res, MsgHeader + "SessionID", sessionId);
                    payment = Find(res, DataTypes + "PaymentOption", payment);
                    serviceId = Find(res, DataTypes + "ServiceID", serviceId);
                    energy = Find(res, DataTypes + "EnergyTransferType", energy);
                    tupleId = Find(res, DataTypes + "SAScheduleTupleID", tupleId);
                }
            }
            return 0;
        }

        private static string Find(XElement res, XName name, string old)
        {
            XElement e = res.Descendants(name).FirstOrDefault();
            return e == null ? old : e.Value;
        }

        private static bool IsOk(XElement res)
        {
            XElement code = res.Descendants().FirstOrDefault(e => e.Name.LocalName == "ResponseCode");
            return code != null && code.Value.StartsWith("OK");
        }

        /// <summary>
        /// Sends the request in a V2GTP frame (version 1, payload type 0x8001) and returns the response.
        /// </summary>
        private static XElement Exchange(NetworkStream stream, XElement request)
        {
            Console.WriteLine("EV -> " + request.Name.LocalName + (request.Name.Namespace == MsgDef ? " " + request.Element(MsgDef + "Body").Elements().First().Name.LocalName : ""));
            byte[] payload = Encoding.UTF8.GetBytes(request.ToString());
            byte[] header = { 0x01, 0xFE, 0x80, 0x01, (byte)(payload.Length >> 24), (byte)(payload.Length >> 16), (byte)(payload.Length >> 8), (byte)payload.Length };
            stream.Write(header, 0, header.Length);
            stream.Write(payload, 0, payload.Length);

            // Only the length is taken from the station's header; its version, inverse version and
            // payload type are not checked, while an ISO 15118 V2GTP entity checks the version and
            // its inverse before reading the payload.
            header = ReadExact(stream, 8);
            byte[] body = ReadExact(stream, (header[4] << 24) | (header[5] << 16) | (header[6] << 8) | header[7]);
            XElement res = XDocument.Load(new MemoryStream(body)).Root;
            Console.WriteLine("EV <- " + res);
            return res;
        }

        private static byte[] ReadExact(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException("The station closed the connection.");
            return buffer;
        }
    }
}
