using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// The socket controller's state of one socket, shared between the ModbusListener, which sets it
    /// from the IO controller frame, and the station's services, which read it.
    /// </summary>
    public class SocketControllerStates
    {
        private FeedbackStateEnum _feedbackState = FeedbackStateEnum.NoFeedback;

        /// <summary>
        /// The socket's contactor feedback state.
        /// </summary>
        public FeedbackStateEnum FeedbackState
        {
            get { return _feedbackState; }
        }

        /// <summary>
        /// Old IEC firmware: feedback is a single flag.
        /// </summary>
        public void SetFeedbackState(bool hasFeedback, Stopwatch ioReadingWatch)
        {
            _feedbackState = hasFeedback ? FeedbackStateEnum.Feedback : FeedbackStateEnum.NoFeedback;
        }

        /// <summary>
        /// Newer IEC firmware: the low three bits of the socket's feedback byte hold the state.
        /// </summary>
        public void SetFeedbackState(byte feedbackBits, Stopwatch ioReadingWatch)
        {
            _feedbackState = (FeedbackStateEnum)(feedbackBits & 0x7);
        }
    }
}
