/*
 * Turns a charging status into a bit mask of socket light colours and writes it as one value to a
 * single Modbus register on the slave set in the station settings. The constructor fixes the
 * register, the Modbus link and the slave number. Each UpdateStatus call then maps the status,
 * writes the mask with one retry, and logs any failure instead of throwing.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;


namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Lights
{
    /// <summary>
    /// Ta sloj prevede "prazno" poimenovanje statusnih barv v array flagov, ki se nato prenesejo prek modbusa do svetlobnih relejev
    /// </summary>
    public class BalsSocketLights
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Each colour owns one bit, so several colours combine with OR into one register value.
        /// </summary>
        [Flags]
        public enum LightFlags
        {
            Blue = 1 << 0,
            Green = 1 << 1,
            Red = 1 << 2
        }

        private ushort _setterRegister = 0;
        private Modbus _modbus = null;
        private byte _slaveAddress = 0;

        private string _socketCode;

        public BalsSocketLights(string socketCode, ushort outputRegister, Modbus modbus)
        {
            _log.Debug("New BalsSocketLights (socketCode: {0}, outputRegister: {1})", socketCode, outputRegister);
            _modbus = modbus;
            _setterRegister = outputRegister;
            // The slave number is read once here, so a later change in the settings does not reach
            // an existing instance.
            _slaveAddress = ChStatSettings.Current.IEC61851SlaveNumber;
            _socketCode = socketCode;
        }


        public void UpdateStatus(ChargingStatusEnum newStatus)
        {
            LightFlags lights = 0;
            // Statuses that share a colour fall through to one case; for example, Charging and
            // SuspendedEVSE both give Blue, which is written as 1.
            switch (newStatus)
            {
                case ChargingStatusEnum.Available:
                case ChargingStatusEnum.Preparing:
                case ChargingStatusEnum.Finishing:
                    lights = LightFlags.Green;
                    break;
                case ChargingStatusEnum.Charging:
                case ChargingStatusEnum.SuspendedEVSE:
                    lights = LightFlags.Blue;
                    break;
                case ChargingStatusEnum.Reserved:
                case ChargingStatusEnum.Faulted:
                    lights = LightFlags.Red;
                    break;
                // Any status not listed lights green and red together, giving 2 | 4 = 6, and is
                // logged as an error.
                default:
                    lights = LightFlags.Green | LightFlags.Red;
                    _log.Error("BalsSocketLights: Unknown status " + newStatus.ToString());
                    break;
            }

            try
            {
                UInt16 value = (UInt16)lights;
                // A false result triggers exactly one more identical write; an error is logged
                // only if that one also fails, and the caller is never told.
                bool goOn = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, value);

                if(!goOn)
                {
                    goOn = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, value);

                    if (!goOn)
                    {
                        _log.Error("#{0} BalsSocketLights's PresetSingleRegister failed", _socketCode);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from the Modbus calls are logged and swallowed, so UpdateStatus never
                // throws to its caller.
                _log.ErrorException("", e);
            }
        }
    }
}
