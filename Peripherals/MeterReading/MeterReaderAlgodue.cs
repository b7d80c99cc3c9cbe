/*
 * Reads a meter over Modbus by sending one of four request frames built once in the constructor
 * and decoding the reply into 32-bit floats. TryReadingValues maps a MeterReadTaskType to a frame
 * and a register count, and retries the exchange up to maxTries times under a per-instance lock,
 * so one reader has only one request on the bus at a time. It then converts the reply bytes with
 * BytesToSingles. If construction failed, IsInWorkingOrder stays false and every read returns
 * null.
 */
using Zenvibex.ObraNia.ChargingStation.Common.BE.EvSeMetering;
using System;
using System.Text;
using System.Timers;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.BE.ChStatSettings;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    public class MeterReaderAlgodue
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Set true only when all four frames were built; TryReadingValues checks it first.
        /// </summary>
        public bool IsInWorkingOrder { get; private set; }

        private string _socketCode;
        Modbus _modbus;
        private byte _slaveNumber = 0;
        private object _lockTryReadingValue = new object();

        bool _detailedMeterLogging = false;

        /// <summary>
        /// Each request frame is 8 bytes: slave id, function code, two-byte start register,
        /// two-byte register count and two-byte CRC, all filled by BuildMessage.
        /// </summary>
        byte[] _modbusReadingMessageCurrent = new byte[8];
        byte[] _modbusReadingMessagePower = new byte[8];
        byte[] _modbusReadingMessageMeterValue = new byte[8];
        byte[] _modbusReadingMessageVoltageThreePhase = new byte[8];

        public MeterReaderAlgodue(ChSpotSettings settings, Modbus modbus)
        {
            _modbus = modbus;
            try
            {
                IsInWorkingOrder = false;
                //Get slave number
                _slaveNumber = settings.MeterSlaveNumber;
                _socketCode = settings.SocketCode;

                _detailedMeterLogging = settings.TurnOnMeterLogging;

                // Modbus message protocol
                // ID    Function code    Starting address   Quantity of registers   CRC
                // 1B    1B               2B                 2B                      2B
                // 0x01  0x03/0x04/0x10   0x0000 - 0xFFFF    0x0001 - 0x007D         YY YY
                //Read Voltage/Current
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 0x100E, 6, ref _modbusReadingMessageCurrent);
                //Read Power
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 0x1026, 2, ref _modbusReadingMessagePower);
                //Read total consumption
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 0x1106, 2, ref _modbusReadingMessageMeterValue);
                //Read Voltage
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 0x1000, 6, ref _modbusReadingMessageVoltageThreePhase);

                // Reached only if no BuildMessage call threw; any exception lands in the catch
                // below and leaves reads disabled.
                IsInWorkingOrder = true;

                _log.Info("MeterReaderAlgodue version :: unknown");

            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                IsInWorkingOrder = false;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Reading the meter values from Modbus
        /// </summary>
        /// <param name="maxTries">Maximum number of tries if there is no reading</param>
        public float?[] TryReadingValues(int maxTries, MeterReadTaskType readType)
        {
            if (!IsInWorkingOrder)
                return null;

            float?[] readings = null;
            byte[] readingMessageReadyToTrx = null;
            // Two registers hold one 32-bit float, which is the default for single-value reads,
            // and the three-phase reads override it with 6. This count has to match the count each
            // frame was built with.
            ushort nbrReadingRegisters = 2;
            lock (_lockTryReadingValue)
            {
                switch (readType)
                {
                    //
                    // Voltage and Current reading
                    //

                    case MeterReadTaskType.ReadMeterValue:
                        readingMessageReadyToTrx = _modbusReadingMessageMeterValue;                        
                        break;
                    case MeterReadTaskType.ReadCurrentThreePhases:
                        readingMessageReadyToTrx = _modbusReadingMessageCurrent;
                        nbrReadingRegisters = 6;
                        break;
                    case MeterReadTaskType.ReadVoltageThreePhase:
                        readingMessageReadyToTrx = _modbusReadingMessageVoltageThreePhase;
                        nbrReadingRegisters = 6;
                        break;
                    case MeterReadTaskType.ReadCurrentPower:
                        readingMessageReadyToTrx = _modbusReadingMessagePower;
                        break;
                    // Types without a prepared frame are rejected without touching the bus and
                    // yield null.
                    default:
                        _log.Error("Cannot read value of type " + readType);
                        return readings;
                }
                
                bool read = false;
                byte[] values = null;
                // Each attempt, including one that throws, uses up a try. With maxTries 0 nothing
                // is sent and null is returned.
                for (int trying = 0; trying < maxTries; trying++)
                {
                    try
                    {
                        read = _modbus.ReadRegisters(readingMessageReadyToTrx, nbrReadingRegisters, out values);
                        if (read)
                            break;
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("", ex);
                    }
                }

                if (read)
                {
                    // The whole reply is decoded: with 6 registers that is 12 bytes and three
                    // floats, with 2 registers one float.
                    float[] tmpValues = BytesToSingles(values, 0, values.Length);

                    if (tmpValues == null)
                        readings = null;
                    else
                    {
                        // convert to float? array
                        readings = new float?[tmpValues.Length];
                        for (int i = 0; i < readings.Length; i++)
                            readings[i] = tmpValues[i];
                    }

                    // Written only when meter logging is turned on in the socket settings; null
                    // and NaN entries are spelled out by name.
                    if (_detailedMeterLogging)
                    {
                        StringBuilder logMessage = new StringBuilder();
                        logMessage.Append("Meter ");
                        logMessage.Append(_socketCode);
                        logMessage.Append(": ");
                        for (int i = 0; i < readings.Length; i++)
                        {
                            if (i > 0) logMessage.Append(", ");
                            if (readings[i] == null) logMessage.Append("null");
                            else if (Single.IsNaN(readings[i].Value)) logMessage.Append("NaN");
                            else logMessage.Append(readings[i].Value);
                        }
                        _log.Debug(logMessage.ToString());
                    }
                }
            }

            return readings;
        }

        /// <summary>
        /// Decodes count bytes from startIdx as 32-bit floats, four bytes each, most significant
        /// byte first; count is expected to be a multiple of 4. Returns null when values is null,
        /// count is not positive, or the range runs past the end of the array.
        /// </summary>
        public float[] BytesToSingles(byte[] values, int startIdx, int count)
        {
            //Create a new byte array to reverse bits to little endian format
            if (values != null && count > 0 && startIdx >= 0 && (startIdx + count) <= values.Length)
            {
                float[] tmpValues = new float[count/4];
                for (int i = 0; i < count; i += 4)
                {
                    int idx = startIdx + i;

                    // reverse bits to little endian format
                    byte[] bytesLittleEndian = new byte[4];
                    // The bytes are reversed for BitConverter, which reads host order,
                    // little-endian on common hardware. Example: 41 20 00 00 becomes 00 00 20 41,
                    // which decodes to 10.0.
                    bytesLittleEndian[3] = values[idx + 0];
                    bytesLittleEndian[2] = values[idx + 1];
                    bytesLittleEndian[1] = values[idx + 2];
                    bytesLittleEndian[0] = values[idx + 3];

                    tmpValues[i/4] = BitConverter.ToSingle(bytesLittleEndian, 0);
                }
                return tmpValues;
            }
            return null;
        }
    }
}
