/*
 * Holds one socket's code and three-phase flag, defaulting to empty and false.
 */
namespace Zenvibex.ObraNia.ChargingStation.IEC15118.BE
{
    public class SocketInfo
    {
        public string SocketCode = "";
        public bool IsThreePhase = false;
    }
}
