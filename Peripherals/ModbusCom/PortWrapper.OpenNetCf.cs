/*
 * Logs the line-state and buffer events of the OpenNETCF serial port, one message per event, each
 * naming the port. State changes are logged at Debug level; the buffer-nearly-full and power
 * events are logged at Warn.
 */
namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// The other half of PortWrapper: the handlers of the OpenNETCF port's line and status events,
    /// subscribed in SwitchToOpenNetCfPort. They only log; nothing in the wrapper depends on them.
    /// </summary>
    public partial class PortWrapper : System.IDisposable
    {
        #region OpenNETCF port events

        /// <summary>
        /// NewState is the line's new level, and true logs as on and false as off. The DSR, Ring
        /// and RLSD handlers below follow the same pattern.
        /// </summary>
        void _openNetCfPort_CTSChange(bool NewState)
        {
            _log.Debug("OpenNetCF Port " + _portName + ": CTS " + (NewState ? "on" : "off"));
        }

        void _openNetCfPort_DSRChange(bool NewState)
        {
            _log.Debug("OpenNetCF Port " + _portName + ": DSR " + (NewState ? "on" : "off"));
        }

        void _openNetCfPort_RingChange(bool NewState)
        {
            _log.Debug("OpenNetCF Port " + _portName + ": Ring " + (NewState ? "on" : "off"));
        }

        void _openNetCfPort_RLSDChange(bool NewState)
        {
            _log.Debug("OpenNetCF Port " + _portName + ": RLSD (carrier detect) " + (NewState ? "on" : "off"));
        }

        void _openNetCfPort_FlagCharReceived()
        {
            _log.Debug("OpenNetCF Port " + _portName + ": flag character received");
        }

        void _openNetCfPort_HighWater()
        {
            // InBufferCount is read when the handler runs, so the logged count can differ from the
            // count at the moment the event fired.
            _log.Warn("OpenNetCF Port " + _portName + ": input buffer nearly full (" + _openNetCfPort.InBufferCount + " bytes)");
        }

        void _openNetCfPort_PowerEvent()
        {
            _log.Warn("OpenNetCF Port " + _portName + ": power event");
        }

        void _openNetCfPort_TxDone()
        {
            _log.Debug("OpenNetCF Port " + _portName + ": transmission done");
        }

        #endregion
    }
}
