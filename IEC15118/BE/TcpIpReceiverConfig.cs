/*
 * Groups a socket, an EXI helper, server state and a session manager as public fields that callers
 * set.
 */
using System.Net.Sockets;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118.BE
{
     public class TcpIpReceiverConfig
    {
        public Socket NetSocket;
        public IExiHelper ExiHelper;
        public ServerState ServerState;
        public HighLevelCommSessionManager SessionManager;
    }
}
