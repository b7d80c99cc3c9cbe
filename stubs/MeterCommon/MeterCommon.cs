// Stand-in for the outside DLMS meter library MeterCommon (obfuscated; not to be had here).
// Only the members DlmsMeterReader calls, under the names it calls them (hidden names are kept,
// not decoded). A Meter reads its values over TCP from the DLMS meter stand-in (stubs/Devices,
// mode dlms) with a plain line protocol of this stand-in's own:
//   request  "class,obis,attribute;class,obis,attribute...\n"
//   reply    "value;value...\n"   (one integer per item, in order; empty = no value)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MeterCommon.Connection;
using MeterCommon.Dlms.States.Requests.Attributes;
using MeterCommon.Settings;

namespace MeterCommon.Connection
{
    /// <summary>A link to one meter: sends one request line, returns the reply line.</summary>
    public interface IConnection
    {
        string Exchange(string request);
    }
}

namespace MeterCommon.Tcp
{
    /// <summary>
    /// TCP link to a meter. The constructor connects, so an absent meter throws here. The three
    /// last arguments are kept as given; they are not used by this stand-in.
    /// </summary>
    public class TcpConnection : IConnection
    {
        private const int TimeoutMs = 5000;
        private readonly int _port;
        private readonly string _ip;
        private readonly int[] _options;
        private TcpClient _client;
        private StreamReader _reader;

        public TcpConnection(int port, string ip, int option1, int option2, int option3)
        {
            _port = port;
            _ip = ip;
            _options = new[] { option1, option2, option3 };
            Connect();
        }

        private void Connect()
        {
            _client = new TcpClient();
            _client.ReceiveTimeout = TimeoutMs;
            _client.SendTimeout = TimeoutMs;
            _client.Connect(_ip, _port);
            _reader = new StreamReader(_client.GetStream(), Encoding.ASCII);
        }

        /// <summary>
        /// One exchange; a broken link is connected again once. Throws when the meter does not
        /// answer.
        /// </summary>
        public string Exchange(string request)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(request + "\n");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (_client == null)
                        Connect();
                    _client.GetStream().Write(bytes, 0, bytes.Length);
                    string reply = _reader.ReadLine();
                    if (reply == null)
                        throw new IOException("Meter closed the connection");
                    return reply;
                }
                catch (Exception)
                {
                    if (_client != null)
                        _client.Close();
                    _client = null;
                    if (attempt > 0)
                        throw;
                }
            }
        }
    }
}

namespace MeterCommon.Settings
{
    /// <summary>Meter settings; the values are kept as set.</summary>
    public class GeneralMeterSettings
    {
        private readonly SettingsI _i = new SettingsI();
        private string _xmlPath;
        private string _s;
        private int _a, _b, _c;

        public void SetXmlPathsIfEmpty(string path)
        {
            if (string.IsNullOrEmpty(_xmlPath))
                _xmlPath = path;
        }

        public void s(string value) { _s = value; }
        public void a(int value) { _a = value; }
        public void b(int value) { _b = value; }
        public void c(int value) { _c = value; }
        public SettingsI i() { return _i; }
    }

    /// <summary>The settings group returned by GeneralMeterSettings.i().</summary>
    public class SettingsI
    {
        private readonly SettingsK _k = new SettingsK();
        private bool _u, _q;
        private int _b;

        public void u(bool value) { _u = value; }
        public void q(bool value) { _q = value; }
        public void b(int value) { _b = value; }
        public SettingsK k() { return _k; }
    }

    /// <summary>The settings group returned by SettingsI.k().</summary>
    public class SettingsK
    {
        private int _h, _g, _i;
        private bool _f;

        public void h(int value) { _h = value; }
        public void g(int value) { _g = value; }
        public void f(bool value) { _f = value; }
        public void i(int value) { _i = value; }
    }
}

namespace MeterCommon.Output
{
    /// <summary>The library's output settings, one for the process; the values are kept as set.</summary>
    public class OutputSingleton
    {
        private static readonly OutputSingleton _instance = new OutputSingleton();
        private bool _d, _e;
        private string _r;

        public static OutputSingleton i() { return _instance; }
        public void d(bool value) { _d = value; }
        public void r(string value) { _r = value; }
        public void e(bool value) { _e = value; }
    }
}

namespace MeterCommon.Dlms.States.Requests.Attributes
{
    /// <summary>One COSEM attribute to read: class, logical name (OBIS) and attribute number.</summary>
    public class AttributeParams
    {
        public readonly int ClassId;
        public readonly string InstanceId;
        public readonly int AttributeId;

        public AttributeParams(int classId, string instanceId, int attributeId)
        {
            ClassId = classId;
            InstanceId = instanceId;
            AttributeId = attributeId;
        }
    }
}

namespace MeterCommon
{
    /// <summary>A meter reached through a connection.</summary>
    public class Meter
    {
        private readonly IConnection _connection;
        private readonly GeneralMeterSettings _settings;

        public Meter(IConnection connection, GeneralMeterSettings settings)
        {
            _connection = connection;
            _settings = settings;
        }

        /// <summary>
        /// Reads the requested attributes. On success values holds one element per request, in
        /// order: the integer value, or null when the meter has none. False when the meter does not
        /// answer or answers with another count.
        /// </summary>
        public bool ReadReadout(List<AttributeParams> request, ref ArrayList values)
        {
            List<string> items = new List<string>();
            foreach (AttributeParams p in request)
                items.Add(p.ClassId + "," + p.InstanceId + "," + p.AttributeId);
            string[] reply;
            try
            {
                reply = _connection.Exchange(string.Join(";", items.ToArray())).Split(';');
            }
            catch (Exception)
            {
                return false;
            }
            if (reply.Length != request.Count)
                return false;
            values = new ArrayList();
            foreach (string value in reply)
            {
                long number;
                values.Add(long.TryParse(value, out number) ? (object)number : null);
            }
            return true;
        }
    }
}
