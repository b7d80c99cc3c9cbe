/*
 * Reads voltage, single-phase current and the meter value from one meter over a shared Modbus
 * object. The constructor builds one read-input-registers request per quantity for the configured
 * slave number. The reader counts as working only if all three requests were built.
 * TryReadingValues picks the prepared request for the asked read type and sends it with retries
 * under a lock. It turns the reply into floats through BytesToSingles and logs them when detailed
 * logging is on.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.Text;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    public class MeterReaderDrs202m
    {
        private string _socketCode;

        /// <summary>
        /// Becomes true only after all three requests are built; while it is false,
        /// TryReadingValues returns null without touching the bus.
        /// </summary>
        public bool IsInWorkingOrder { get; private set; }
        private ModbusCom.Modbus _modbus = null;
        private byte _slaveNumber = 0;
        /// <summary>
        /// Serializes TryReadingValues calls on this instance so two reads never interleave on the
        /// prepared request buffers.
        /// </summary>
        private object _lockTryReadingValue = new object();
        bool _detailedMeterLogging = false;

        /// <summary>
        /// Filled once by the constructor and resent unchanged on every read of the matching type.
        /// </summary>
        byte[] _modbusReadingMessageVoltage = new byte[8];
        byte[] _modbusReadingMessageCurrent = new byte[8];
        byte[] _modbusReadingMessageMeterValue = new byte[8];

        public MeterReaderDrs202m(ChStatSettings.ChSpotSettings settings, ModbusCom.Modbus modbus)
        {
            _modbus = modbus;
            try
            {
                IsInWorkingOrder = false;
                _slaveNumber = settings.MeterSlaveNumber;
                _socketCode = settings.SocketCode;
                _detailedMeterLogging = settings.TurnOnMeterLogging;
                // The count of 2 passed to each request matches numberOfRegisters in
                // TryReadingValues: two 16-bit registers, four bytes, one float.
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 16, 2, ref _modbusReadingMessageVoltage);
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 82, 2, ref _modbusReadingMessageCurrent);
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 352, 2, ref _modbusReadingMessageMeterValue);
                IsInWorkingOrder = true;
                _log.Info("MeterReaderDrs202m version :: unknown");
            }
            catch (Exception e)
            {
                // Any failure here leaves the reader out of working order for its whole lifetime,
                // because nothing sets IsInWorkingOrder again.
                _log.ErrorException("", e);
                IsInWorkingOrder = false;
            }
            finally { }
        }

        /// <summary>
        /// Returns null when the reader is not working, the read type has no prepared request,
        /// maxTries is zero or less, or every attempt fails; otherwise it returns the floats
        /// decoded from the reply.
        /// </summary>
        public float?[] TryReadingValues(int maxTries, MeterReadTaskType readType)
        {
            if (!IsInWorkingOrder) return null;

            float?[] result = null;

            lock (_lockTryReadingValue)
            {
                byte[] readMessage = null;
                ushort numberOfRegisters = 2;

                switch (readType)
                {
                    case MeterReadTaskType.ReadMeterValue:
                        readMessage = _modbusReadingMessageMeterValue;
                        break;

                    case MeterReadTaskType.ReadCurrentOnePhase:
                        readMessage = _modbusReadingMessageCurrent;
                        break;

                    case MeterReadTaskType.ReadVoltage:
                        readMessage = _modbusReadingMessageVoltage;
                        break;
                    default:
                        _log.Error("Cannot read value of type " + readType.ToString());
                        return result;
                }

                //try reading values

                bool successReading = false;
                byte[] reply = null;
                // An attempt that throws is logged and counts as a failed try, so maxTries bounds
                // both false returns and exceptions.
                for (int t = 0; t < maxTries; t++)
                {
                    try
                    {
                        successReading = _modbus.ReadRegisters(readMessage, numberOfRegisters, out reply);
                        if (successReading)
                            break;
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("", ex);
                    }
                }

                //convert bytes to float
                if (successReading)
                {
                    result = BytesToSingles(reply);

                    if (_detailedMeterLogging)
                    {
                        StringBuilder data = new StringBuilder();
                        data.Append("Meter ").Append(_socketCode);
                        data.Append(" ").Append(readType.ToString()).Append(": ");
                        for (int tt = 0; tt < result.Length; tt++)
                        {
                            if (tt > 0)
                                data.Append(", ");
                            if (!result[tt].HasValue)
                                data.Append("null");
                            else if (Single.IsNaN(result[tt].Value))
                                data.Append("NaN");
                            else
                            {
                                data.Append(result[tt].Value);
                            }
                        }
                        _log.Debug(data.ToString());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Decodes each complete group of four bytes as a big-endian IEEE single by reversing the
        /// group for BitConverter, which uses the machine's byte order. Bytes past the last full
        /// group are dropped, and a null or empty array gives null. Example: 43 5C 00 00 becomes
        /// {00, 00, 5C, 43} and reads as 220.0 on a little-endian host.
        /// </summary>
        private static float?[] BytesToSingles(byte[] values)
        {
            if (values != null && values.Length > 0)
            {
                float?[] results = new float?[values.Length / 4];
                for (int i = 0; i < (values.Length / 4); i++)
                {
                    // 4 bytes to float
                    byte[] array = new byte[4];
                    array[3] = values[i * 4];
                    array[2] = values[i * 4 + 1];
                    array[1] = values[i * 4 + 2];
                    array[0] = values[i * 4 + 3];
                    results[i] = BitConverter.ToSingle(array, 0);
                }
                return results;
            }
            return null;
        }

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
    }
}
