/*
 * Creates one CommunicationSession per given socket, gives each the shared test-mode flag, and
 * re-raises every session's NewSession event as its own, carrying the originating session. Callers
 * can also store a socket code and later get back the session with that code.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.IEC15118.BE;
using System;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    public class HighLevelCommSessionManager
    {
        public event EventHandler<NewSessionEventArgs> NewSession;
        private void OnNewSession(CommunicationSession session)
        {
            if (NewSession != null)
                NewSession(this, new NewSessionEventArgs { Session = session });
        }

        private CommunicationSession[] _commSessions;
        public HighLevelCommSessionManager(SocketInfo[] sockets, bool useTestMode)
        {
            // Rejecting a null or empty array guarantees that _commSessions[0] exists for the
            // fallback in MagicallyGetSession.
            if (sockets == null || sockets.Length < 1)
                throw new ArgumentException("Sockets array must contain at least one socket");

            _commSessions = new CommunicationSession[sockets.Length];
            for (int i = 0; i < sockets.Length; i++)
            {
                _commSessions[i] = new CommunicationSession(sockets[i]);
                _commSessions[i].InTestMode = useTestMode;
                _commSessions[i].NewSession += HighLevelCommSessionManager_NewSession;
            }
        }

        void HighLevelCommSessionManager_NewSession(object sender, EventArgs e)
        {
            OnNewSession(sender as CommunicationSession);
        }

        public class NewSessionEventArgs : EventArgs
        {
            public CommunicationSession Session { get; set; }

        }

        private string _lastUsedSocketCode = "";
        /// <summary>
        /// Scans the sessions in socket order for the stored code and falls back to the first
        /// session when none match. For example, with sockets A and B, after SetLastUsedSocket("B")
        /// it returns B's session, and after an unknown code it returns A's.
        /// </summary>
        public CommunicationSession MagicallyGetSession()
        {
            foreach (var commSession in _commSessions)
                if (commSession.SocketCode == _lastUsedSocketCode)
                    return commSession;

            return _commSessions[0];
        }

        public void SetLastUsedSocket(string socketCode)
        {
            _lastUsedSocketCode = socketCode;
        }

    }
}
