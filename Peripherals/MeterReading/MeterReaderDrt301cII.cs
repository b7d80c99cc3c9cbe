/*
 * Reads a meter over Modbus by sending one of three request frames built once in the constructor,
 * for per-phase current, power and total consumption, and decodes the reply into nullable floats.
 * TryReadingValues picks the frame and the register count from the task type and retries under a
 * per-instance lock. It converts the bytes with BytesToSingles. A voltage request falls into the
 * default branch and yields null. A failed constructor leaves IsInWorkingOrder false, so every
 * read returns null.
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
    public class MeterReaderDrt301cII
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        public bool IsInWorkingOrder { get; private set; }

        private string _socketCode;
        Modbus _modbus;
        private byte _slaveNumber = 0;
        private object _lockTryReadingValue = new object();

        bool _detailedMeterLogging = false;

        /// <summary>
        /// 8-byte request frames (slave id, function, start register, count, CRC), reused for every
        /// read of their type.
        /// </summary>
        byte[] _modbusReadingMessageCurrent = new byte[8];
        byte[] _modbusReadingMessagePower = new byte[8];
        byte[] _modbusReadingMessageMeterValue = new byte[8];

        public MeterReaderDrt301cII(ChSpotSettings settings, Modbus modbus)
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
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 80, 6, ref _modbusReadingMessageCurrent);
                //Read Power
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 150, 2, ref _modbusReadingMessagePower); 
                //Read total consumption
                _modbus.BuildMessage(_slaveNumber, ModbusCom.Modbus.MBFUNC_READ_INPUT_REGISTERS, 1560, 2, ref _modbusReadingMessageMeterValue);

                // Reached only when every frame was built without an exception.
                IsInWorkingOrder = true;

                _log.Info("MeterReaderDrt301cII version :: unknown");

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
            // One 32-bit float spans two registers; only the three-phase current read asks for 6.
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
                    case MeterReadTaskType.ReadCurrentPower:
                        readingMessageReadyToTrx = _modbusReadingMessagePower;
                        break;
                    // Any type without a frame here, ReadVoltageThreePhase included, is logged and
                    // returns null before the bus is used.
                    default:
                        _log.Error("Cannot read value of type " + readType);
                        return readings;
                }
                
                bool read = false;
                byte[] values = null;
                // Exceptions are logged and count as a failed try, so the loop sends at most
                // maxTries requests and stops at the first success.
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
                    // No range arguments here: the whole reply is decoded, and trailing bytes
                    // short of four are ignored because the loop bound uses integer division.
                    readings = BytesToSingles(values);

                    // One debug line per read, written only when meter logging is on in the socket
                    // settings.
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

            // Null when the reader is not in working order, when the type is unknown, or when
            // every try failed.
            return readings;
        }

        /// <summary>
        /// Converts a reply into nullable floats, four bytes per value, most significant byte
        /// first. Example: 42 C8 00 00 is reversed to 00 00 C8 42 and decodes to 100.0. Returns
        /// null for a null or empty array; fewer than four bytes give an empty array.
        /// </summary>
        private static float?[] BytesToSingles(byte[] values)
        {
            //Create a new byte array to reverse bits to little endian format
            if (values != null && values.Length > 0)
            {
                float?[] tmpValues = new float?[values.Length / 4];
                for (int i = 0; i < values.Length / 4; i++)
                {
                    byte[] bytesLittleEndian = new byte[4];
                    bytesLittleEndian[3] = values[i * 4 + 0];
                    bytesLittleEndian[2] = values[i * 4 + 1];
                    bytesLittleEndian[1] = values[i * 4 + 2];
                    bytesLittleEndian[0] = values[i * 4 + 3];

                    tmpValues[i] = BitConverter.ToSingle(bytesLittleEndian, 0);
                }
                return tmpValues;
            }
            return null;
        }
    }
}
