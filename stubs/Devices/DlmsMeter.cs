// Stand-in for a socket's DLMS meter on the network, as the MeterCommon stand-in (stubs/MeterCommon)
// reaches it: TCP on 127.0.0.1, one request line "class,obis,attribute;..." answered with one line
// "value;..." (the integer value of each item's OBIS code from its table, empty when it has none).
// Each request is printed.
// Usage: Devices.exe dlms PORT [OBIS=VALUE ...]   e.g. 1-1:1.8.0=123456 (123.456 kWh), 1-0:31.7.0=1600 (16 A)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public class DlmsMeter : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, long> _values = new Dictionary<string, long>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly TcpListener _listener;
        private readonly Thread _acceptor;
        private volatile bool _disposed;
        private int _requests;

        /// <summary>Where each request is printed.</summary>
        public TextWriter Log = Console.Out;

        /// <summary>Listens on 127.0.0.1:port (0 = a free port, see Port) and starts answering.</summary>
        public DlmsMeter(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _acceptor = new Thread(Accept) { IsBackground = true };
            _acceptor.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>Requests answered so far.</summary>
        public int Requests
        {
            get { lock (_lock) return _requests; }
        }

        /// <summary>Sets the value of an OBIS code; null removes it.</summary>
        public void Set(string obis, long? value)
        {
            lock (_lock)
            {
                if (value.HasValue)
                    _values[obis] = value.Value;
                else
                    _values.Remove(obis);
            }
        }

        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Devices.exe dlms PORT [OBIS=VALUE ...]");
                return 2;
            }
            DlmsMeter meter = new DlmsMeter(int.Parse(args[0]));
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=');
                meter.Set(pair[0], long.Parse(pair[1]));
            }
            Console.WriteLine("DLMS meter on 127.0.0.1:" + meter.Port);
            meter._acceptor.Join();
            return 0;
        }

        private void Accept()
        {
            try
            {
                while (!_disposed)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_lock)
                        _clients.Add(client);
                    new Thread(Serve) { IsBackground = true }.Start(client);
                }
            }
            catch (Exception ex)
            {
                if (!_disposed)
                    Console.WriteLine("DLMS meter: " + ex.Message);
            }
        }

        private void Serve(object state)
        {
            using (TcpClient client = (TcpClient)state)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string line;
                    while (!_disposed && (line = reader.ReadLine()) != null)
                    {
                        List<string> answers = new List<string>();
                        // No association has to be opened before the first request here, unlike a
                        // real DLMS meter, which answers GET requests only inside an application
                        // association.
                        lock (_lock)
                        {
                            _requests++;
                            foreach (string item in line.Split(';'))
                            {
                                string[] fields = item.Split(',');
                                long value;
                                // Only the OBIS code is looked up; the class and attribute fields
                                // just have to be present, so attribute 3 of a register (its
                                // scaler and unit in COSEM) gets the same integer as attribute 2,
                                // where a real meter answers each attribute separately.
                                answers.Add(fields.Length == 3 && _values.TryGetValue(fields[1], out value) ? value.ToString() : "");
                            }
                        }
                        string reply = string.Join(";", answers.ToArray());
                        Log.WriteLine("DLMS meter: " + line + " -> " + reply);
                        byte[] bytes = Encoding.ASCII.GetBytes(reply + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _listener.Stop();
            lock (_lock)
                foreach (TcpClient client in _clients)
                    client.Close();
        }
    }
}
