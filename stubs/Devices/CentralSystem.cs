// Stand-in: the OCPP 1.6 central system, the server the station reports to and asks about id tags
// (part 002's CentralSystemService1_6Client talks to it). SOAP 1.2 with WS-Addressing (or SOAP 1.1)
// over HTTP on 127.0.0.1:PORT. Usage: Devices.exe centralsystem PORT [IDTAG...]
// It answers from what it receives: boot notifications accepted with its time and heartbeat interval,
// the id tags it was started with accepted (others invalid), a new id per started transaction, data
// transfers accepted for the vendors that booted, clearing profiles accepted for connectors it has
// heard of, its time to heartbeats, empty replies to the notifications, and a SOAP fault to a request
// without a chargeBoxIdentity or with an action it does not know.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace Devices
{
    public class CentralSystem
    {
        private const string Cs = "urn://Ocpp/Cs/2015/10/", Cp = "urn://Ocpp/Cp/2015/10/";
        private const string Wsa = "http://www.w3.org/2005/08/addressing", Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>Heartbeat interval (s) given to charge points that boot.</summary>
        public const int HeartbeatInterval = 300;

        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _idTags;
        private readonly HashSet<string> _vendors = new HashSet<string>();
        private readonly HashSet<string> _connectors = new HashSet<string>();
        private int _lastTransactionId;
        private volatile XmlDocument _lastRequest;

        public CentralSystem(int port, IEnumerable<string> idTags)
        {
            _idTags = new HashSet<string>(idTags);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>The last SOAP envelope received.</summary>
        public XmlDocument LastRequest { get { return _lastRequest; } }

        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Devices.exe centralsystem PORT [IDTAG...]");
                return 2;
            }
            string[] tags = new string[args.Length - 1];
            Array.Copy(args, 1, tags, 0, tags.Length);
            new CentralSystem(int.Parse(args[0]), tags).Start();
            Console.WriteLine("central system on http://127.0.0.1:{0}/, id tags: {1}", args[0], string.Join(" ", tags));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex); ctx.Response.Abort(); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(ctx.Request.InputStream);
            _lastRequest = doc;
            string soap = doc.DocumentElement.NamespaceURI;
            XmlElement body = (XmlElement)doc.DocumentElement["Body", soap].SelectSingleNode("*");
            XmlElement header = doc.DocumentElement["Header", soap];
            bool wsa = header != null && header["Action", Wsa] != null;
            string action = wsa ? header["Action", Wsa].InnerText : (ctx.Request.Headers["SOAPAction"] ?? "").Trim('"');
            string box = header != null && header["chargeBoxIdentity", Cs] != null ? header["chargeBoxIdentity", Cs].InnerText : "";

            string reply = box == "" ? null : Answer(action, box, body);
            string error = box == "" ? "No chargeBoxIdentity" : "Unknown action " + action;
            Console.WriteLine("{0:HH:mm:ss} {1} {2}: {3}", DateTime.Now, box, action, reply ?? error);
            string replyAction = action + "Response";
            if (reply == null)
            {
                ctx.Response.StatusCode = 500;
                replyAction = Wsa + "/soap/fault";
                reply = soap == Soap12
                    ? "<s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code><s:Reason><s:Text xml:lang=\"en\">" + SecurityElement.Escape(error) + "</s:Text></s:Reason></s:Fault>"
                    : "<s:Fault><faultcode>s:Client</faultcode><faultstring>" + SecurityElement.Escape(error) + "</faultstring></s:Fault>";
            }
            string headers = "";
            if (wsa)
            {
                headers = "<s:Header><a:Action s:mustUnderstand=\"1\">" + replyAction + "</a:Action>" +
                    (header["MessageID", Wsa] != null ? "<a:RelatesTo>" + SecurityElement.Escape(header["MessageID", Wsa].InnerText) + "</a:RelatesTo>" : "") + "</s:Header>";
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"" + soap + "\" xmlns:a=\"" + Wsa + "\">" + headers + "<s:Body>" + reply + "</s:Body></s:Envelope>");
            ctx.Response.ContentType = (soap == Soap12 ? "application/soap+xml" : "text/xml") + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>The reply body for one request, or null for an action it does not know.</summary>
        private string Answer(string action, string box, XmlElement body)
        {
            string connector = box + "/" + Text(body, "connectorId");
            switch (action)
            {
                case "/BootNotification":
                    _vendors.Add(Text(body, "chargePointVendor"));
                    // Every boot notification is accepted here. A central system following OCPP
                    // 1.6 may also answer Pending or Rejected.
                    return Response("bootNotificationResponse", Cs, E("status", "Accepted") + E("currentTime", Now()) + E("interval", HeartbeatInterval.ToString()));
                case "/Heartbeat":
                    return Response("heartbeatResponse", Cs, E("currentTime", Now()));
                case "/Authorize":
                    return Response("authorizeResponse", Cs, IdTagInfo(Text(body, "idTag")));
                case "/StartTransaction":
                    _connectors.Add(connector);
                    return Response("startTransactionResponse", Cs, E("transactionId", (++_lastTransactionId).ToString()) + IdTagInfo(Text(body, "idTag")));
                case "/StopTransaction":
                    Console.WriteLine("transaction {0} stopped at {1} Wh, {2} meter values", Text(body, "transactionId"), Text(body, "meterStop"), body.GetElementsByTagName("transactionData", Cs).Count);
                    return Response("stopTransactionResponse", Cs, Text(body, "idTag") != null ? IdTagInfo(Text(body, "idTag")) : "");
                case "/MeterValues":
                case "/StatusNotification":
                    _connectors.Add(connector);
                    return Response(action.Substring(1, 1).ToLower() + action.Substring(2) + "Response", Cs, "");
                case "/FirmwareStatusNotification":
                case "/DiagnosticsStatusNotification":
                    return Response(action.Substring(1, 1).ToLower() + action.Substring(2) + "Response", Cs, "");
                case "/DataTransfer":
                    return _vendors.Contains(Text(body, "vendorId"))
                        ? Response("dataTransferResponse", Cs, E("status", "Accepted") + E("data", Text(body, "data")))
                        : Response("dataTransferResponse", Cs, E("status", "UnknownVendorId"));
                case "/ClearChargingProfile":
                    bool known = Text(body, "connectorId") == "0" || _connectors.Contains(connector);
                    return Response("clearChargingProfileResponse", Cp, E("status", known ? "Accepted" : "Unknown"));
                default:
                    return null;
            }
        }

        private string IdTagInfo(string idTag)
        {
            // Only the id tags given at start are Accepted and every other tag is Invalid.
            // Blocked, Expired and ConcurrentTx, which OCPP 1.6 defines, are never returned, and
            // no expiry date or parent tag is included.
            return "<idTagInfo>" + E("status", _idTags.Contains(idTag ?? "") ? "Accepted" : "Invalid") + "</idTagInfo>";
        }

        private static string Text(XmlElement body, string name)
        {
            XmlElement e = body[name, body.NamespaceURI];
            return e == null ? null : e.InnerText;
        }

        private static string Now()
        {
            return XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);
        }

        private static string E(string name, string value)
        {
            return value == null ? "" : "<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">";
        }

        private static string Response(string name, string ns, string content)
        {
            return "<" + name + " xmlns=\"" + ns + "\">" + content + "</" + name + ">";
        }
    }
}
