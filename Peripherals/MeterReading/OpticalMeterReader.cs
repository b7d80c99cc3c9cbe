/*
 * Reads meter values over Modbus as consecutive holding registers starting at register 101, each
 * value a 32-bit float spread over two registers. The constructor only stores settings.
 * ConfigureReading must run first: it builds a full and a short request frame, and it is the only
 * place that sets IsInWorkingOrder true. TryReadingValues then sends either frame under the shared
 * lock, retries up to maxTries times, and decodes the reply with BytesToSingles.
 */
using System;
using System.Text;
using Zenvibex.ObraNia.ChargingStation.Common;
using System.Timers;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

using Zenvibex.ObraNia.ChargingStation.Common.BE.ChStatSettings;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    public class OpticalMeterReader
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        public bool IsInWorkingOrder { get; private set; }
        private string _socketCode;

        /// <summary>
        /// Holds the four bytes of one instance identification code.
        /// </summary>
        public struct ReadingInstanceId
        {
            public byte[] Numbers;
        }

        /// <summary>
        /// Instance identification numbers, for OBIS codes see:
        /// https://www.dlms.com/documents/DLMS_OBIS_2013_Examples_Rev_150527.pdf
        ///
        /// They are compatible with the standard DLMS Get method parameter CHOOSE
        /// http://www.dlms.com/flag/resources/dlms_dictionary_4th_edition.xlsx
        /// </summary>
        public static ReadingInstanceId MeterValueInstanceId = new ReadingInstanceId() { Numbers = new byte[] { 1, 1, 8, 0 } };
        public static ReadingInstanceId EnergyActiveInstanceId = new ReadingInstanceId() { Numbers = new byte[] { 1, 1, 4, 0 } };
        public static ReadingInstanceId CurrentPowerInstanceId = new ReadingInstanceId() { Numbers = new byte[] { 0, 16, 7, 0 } };
        public static ReadingInstanceId CurrentInstanceId = new ReadingInstanceId() { Numbers = new byte[] { 1, 1, 8, 0 } };

        Modbus _modbus = null;

        private byte _slaveNumber = 0;
        private object _lockTryReadingValue = new object();

        bool _detailedMeterLogging = false;

        /// <summary>
        /// Both frames stay null until ConfigureReading runs; the short frame asks for a leading
        /// subset of the registers read by the full frame.
        /// </summary>
        byte[] _modbusReadingMessageFull; //Message would be 8 Bytes each, updated when configured
        byte[] _modbusReadingMessageShort;
        ushort _totalNumberOfRegisters;
        ushort _numberOfRegistersForShortReading;


        /// <summary>
        /// Any exception while copying settings is swallowed, leaving IsInWorkingOrder false until
        /// ConfigureReading succeeds.
        /// </summary>
        public OpticalMeterReader(ChSpotSettings settings, Modbus modbus)
        {
            try
            {
                _modbus = modbus;
                IsInWorkingOrder = false;
                //Get slave number
                _slaveNumber = settings.MeterSlaveNumber;
                _socketCode = settings.SocketCode;

                _detailedMeterLogging = settings.TurnOnMeterLogging;
            }
            catch { }
            finally { }
        }

        public bool ConfigureReading(int longReadingInstanceCount, int shortReadingInstanceCount)
        {
            bool result;
            string detErr;
            int failedAttempts;
            // Takes the same lock as TryReadingValues, so a reconfiguration never swaps frames or
            // counts in the middle of a read.
            lock (_lockTryReadingValue)
            {
                // Each instance is one 32-bit float in two registers. Example: 5 long instances
                // and 2 short ones give 10 and 4 registers; a short count of 7 is cut to 5, and a
                // negative one to 0.
                _totalNumberOfRegisters = (ushort)(longReadingInstanceCount * 2);
                if (shortReadingInstanceCount < 0)
                    shortReadingInstanceCount = 0;
                else if (shortReadingInstanceCount > longReadingInstanceCount)
                    shortReadingInstanceCount = longReadingInstanceCount;
                _numberOfRegistersForShortReading = (ushort)(shortReadingInstanceCount * 2);

                result = true;
                detErr = "";
                failedAttempts = 0;
                    _modbusReadingMessageFull = new byte[8];
                    _modbusReadingMessageShort = new byte[8];
                    // Modbus message protocol
                    // ID    Function code    Starting address   Quantity of registers   CRC
                    // 1B    1B               2B                 2B                      2B
                    // 0x01  0x03/0x04/0x10   0x0000 - 0xFFFF    0x0001 - 0x007D         YY YY
                    //"Basic reading mode" start reg = 0x0065=101
                    _modbus.BuildMessage(_slaveNumber, (byte)ModbusCom.Modbus.FunctionCodes.Read_Holding_Registers, 101, _totalNumberOfRegisters, ref _modbusReadingMessageFull);
                    // Same start register as the full frame, so a short reading returns the first
                    // values of a full reading.
                    _modbus.BuildMessage(_slaveNumber, (byte)ModbusCom.Modbus.FunctionCodes.Read_Holding_Registers, 101, _numberOfRegistersForShortReading, ref _modbusReadingMessageShort);


                    IsInWorkingOrder = true;

                if (!result)
                {
                    MonitoringHelper.SendEvent(EventType.Meter_Failure, "", detErr);
                    _log.Error("Configuring OpticalMeterReader: " + failedAttempts + " failed attempts.");
                    IsInWorkingOrder = false;
                }
                return result;
            }
        }

        /// <summary>
        /// Reading the meter values from Modbus
        /// </summary>
        /// <param name="maxTries">Maximum number of tries if there is no reading from meter custom protocol</param>
        public float?[] TryReadingValues(int maxTries, bool useShortReading)
        {
            // Returns null until ConfigureReading has succeeded.
            if (!IsInWorkingOrder)
                return null;

            float?[] readings = null;
            lock (_lockTryReadingValue)
            {
                // ReadRegisters must get the count its frame was built with, so the frame and the
                // count are chosen as a pair.
                ushort numberOfRegisters = 0;
                byte[] messageToSend;
                if (useShortReading)
                {
                    numberOfRegisters = _numberOfRegistersForShortReading;
                    messageToSend = _modbusReadingMessageShort;
                }
                else
                {
                    numberOfRegisters = _totalNumberOfRegisters;
                    messageToSend = _modbusReadingMessageFull;
                }

                bool read = false;
                byte[] values = null;
                // A try that throws is logged and counted. The loop ends at the first successful
                // read, and if every try fails the result stays null.
                for(int trying = 0; trying < maxTries; trying++)
                {
                    try
                    {
                        read = _modbus.ReadRegisters(messageToSend, numberOfRegisters, out values);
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
                    // The full reply is decoded, one float per four bytes.
                    readings = BytesToSingles(values);

                    // Per-read debug line, written only when meter logging is turned on for this
                    // socket.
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
                        Utils.Debug(_log, logMessage.ToString());
                    }
                }
            }

            // Null when the reader is not configured or when every try failed.
            return readings;
        }

        /// <summary>
        /// Decodes four bytes per value in the order received, with no reversal, so the meter's
        /// bytes must already be in host order, little-endian on common hardware. Example: 00 00 20
        /// 41 decodes to 10.0. Null or empty input gives null, and leftover bytes short of four are
        /// ignored.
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
                    bytesLittleEndian[0] = values[i * 4 + 0];
                    bytesLittleEndian[1] = values[i * 4 + 1];
                    bytesLittleEndian[2] = values[i * 4 + 2];
                    bytesLittleEndian[3] = values[i * 4 + 3];

                    tmpValues[i] = BitConverter.ToSingle(bytesLittleEndian, 0);
                }
                return tmpValues;
            }
            return null;
        }
    }
}
