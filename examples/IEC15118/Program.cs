/*
 * Starts an ISO 15118 server on the loopback address and accepts TCP connections forever. Each
 * connection goes to CommunicationSession.Receive on a thread-pool thread. Every connection shares
 * the same session manager, ServerState and EXI helper, so all cars see one meter reading and one
 * schedule.
 */
namespace Zenvibex.ObraNia.ChargingStation.Examples.IEC15118
{
    #region Namespaces
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Zenvibex.ObraNia.ChargingStation.Common.Dal;
    using Zenvibex.ObraNia.ChargingStation.IEC15118;
    using Zenvibex.ObraNia.ChargingStation.IEC15118.BE;
    using Zenvibex.ObraNia.ChargingStation.IEC15118.Messages;
    #endregion

    /// <summary>
    /// Example: the charging service's ISO 15118 part. One session per socket, the station's limits,
    /// schedule and meter in a ServerState, XML passed through (NullExiHelper); every car that connects
    /// to 127.0.0.1:PORT is served by the session of the socket last used, and each new session is logged.
    /// Usage: Iec15118Example [PORT (15118)] [SOCKET_CODE ... (1)]
    /// </summary>
    public static class Program
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public static int Main(string[] args)
        {
            // A PORT that is not a number makes int.Parse throw FormatException, which ends the
            // program before anything listens.
            int port = args.Length > 0 ? int.Parse(args[0]) : 15118;
            // Every argument after the port is a socket code. With none given, the single code "1"
            // is used, so codes[0] below always exists.
            string[] codes = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "1" };

            var manager = new HighLevelCommSessionManager(codes.Select(c => new SocketInfo { SocketCode = c }).ToArray(), false);
            manager.NewSession += (sender, e) => _log.Info("NewSession at socket " + e.Session.SocketCode);
            manager.SetLastUsedSocket(codes[0]);

            var state = new ServerState();
            // The meter reads 1250 Wh, since a multiplier of 0 gives a factor of 10^0 = 1.
            // UnitSpecified must be true, or XmlSerializer leaves the Unit element out.
            state.MeterInfo = new MeterInfoType { MeterID = "M-1", MeterReading = new PhysicalValueType { Multiplier = 0, Value = 1250, Unit = unitSymbolType.Wh, UnitSpecified = true } };
            // One interval starting at 0 s and lasting 3600 s, used by both the power entry and
            // the tariff entry below.
            var hour = new RelativeTimeIntervalType { start = 0, duration = 3600, durationSpecified = true };
            state.SAScheduleList = new SAScheduleListType
            {
                SAScheduleTuple = new[]
                {
                    new SAScheduleTupleType
                    {
                        // A single tuple: PMax 11000 for the first hour at price level 1, the
                        // tariff having only one level.
                        SAScheduleTupleID = 1,
                        PMaxSchedule = new PMaxScheduleType { PMaxScheduleID = 1, PMaxScheduleEntry = new[] { new PMaxScheduleEntryType { Item = hour, PMax = 11000 } } },
                        SalesTariff = new SalesTariffType { SalesTariffID = 1, SalesTariffDescription = "Flat", NumEPriceLevels = 1, SalesTariffEntry = new[] { new SalesTariffEntryType { Item = hour, EPriceLevel = 1 } } }
                    }
                }
            };

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _log.Info("Listening for cars on 127.0.0.1:" + port);
            IExiHelper exi = new NullExiHelper();
            while (true)
            {
                Socket socket = listener.AcceptSocket();
                // AcceptSocket blocks until a car connects. Each connection then runs on its own
                // pool thread, so this loop keeps accepting and Main never returns.
                ThreadPool.QueueUserWorkItem(CommunicationSession.Receive,
                    new TcpIpReceiverConfig { NetSocket = socket, ExiHelper = exi, ServerState = state, SessionManager = manager });
            }
        }
    }
}
