/*
 * Talks Modbus to an IO controller slave at a given address. It reads a four-register
 * configuration block and writes single registers for station type, meter types, expected IEC
 * hardware version, watchdog blocking and restart. The constructor reads the configuration once
 * only to log it. Configure reads it again and writes just the fields that differ from the
 * requested ones. The reset path asks slave 10 to reboot nodes 1 and 10, waits, then sends a
 * restart command through the IO controller address as a fallback.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    public class IOController
    {
        public enum StationTypeEnum
        {
            Home = 1, //only for CC
            Public = 2 //minimum for public CC product or both in one SW
        }

        /// <summary>
        /// The numeric values 0 through 4 are written directly to the meter type registers and
        /// parsed back from configuration bytes, so reordering members changes what the controller
        /// receives.
        /// </summary>
        public enum MeterTypeEnum
        {
            None = 0,
            ForLong_1phase,
            ForLong_3phase,
            LandisZenvibex,   //or LandisGyr   
            Algodue
        }

        #region Variables
        private static Common.Dal.ZenvibexLogger _log = Common.Dal.ZenvibexLogger.GetLogger();
        /// <summary>
        /// These are register addresses on the IO controller: the watchdog block flag, the ARM
        /// restart trigger, station type, meter 1 and meter 2 types, expected IEC version, and the
        /// start of the configuration block.
        /// </summary>
        private const UInt16 BlockingRegisterAddress = 0x002B;// 43;
        private const UInt16 RestartARMRegisterAddress = 0x0028;
        private const UInt16 ResetSystemRegisterAddress = 0x002A;

        private const UInt16 StationTypeRegister = 30; //E.48
        private const UInt16 Meter1TypeRegister = 31; //E.49
        private const UInt16 Meter2TypeRegister = 32; //E.50
        private const UInt16 ExpectedIecVersionRegister = 34; //E.52
        private const UInt16 GetConfigurationRegister = 36; //E.54

        private Modbus _modbus;
        private Byte _ioSlaveAddress = 0x00;

        /// <summary>
        /// Filled only by GetConfiguration, one field per byte of the configuration block.
        /// </summary>
        public class IOConfiguration
        {
            public StationTypeEnum StationType;
            public MeterTypeEnum Meter1Type;
            public MeterTypeEnum Meter2Type;
            public Boolean IsPlcSlave;
            public String HardwareVersion;
            public String SoftwareVersion;
            public Byte ExpectedIecHardwareVersion;
        }

        #endregion

        public IOController(Modbus modbus, Byte ioSlaveAddress)
        {
            _modbus = modbus;
            _ioSlaveAddress = ioSlaveAddress;

            // The constructor never fails on a bad read. A null configuration or an exception is
            // only logged, and writes can still be attempted afterwards.
            try
            {
                IOConfiguration ioConfig = GetConfiguration();

                if (ioConfig == null)
                    _log.Error("Could not read IOController Configuration");
                else
                {
                    _log.Info("IOController version :: Software: {0}  Hardware: {1}", ioConfig.SoftwareVersion,
                              ioConfig.HardwareVersion);
                    _log.Info(
                        "IOController config: Station type: {0},  Meter1: {1},  Meter2: {2},  Is PLC slave for reading: {3}",
                        ioConfig.StationType.ToString(), ioConfig.Meter1Type.ToString(), ioConfig.Meter2Type.ToString(),
                        ioConfig.IsPlcSlave.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not read IOController Configuration", ex);
            }
        }

        public void BlockWatchdog()
        {
            _log.Info("Sending BlockWatchdog command...");
            // Writing 1 to the blocking register blocks the watchdog, and UnblockWatchdog writes
            // 0. The outcome is only logged, not returned.
            Boolean result = _modbus.PresetSingleRegister(_ioSlaveAddress, BlockingRegisterAddress, 0x0001);
            if (result)
                _log.Info("BlockWatchdog sent successfully");
            else
                _log.Error("Could not send BlockWatchdog command");
        }

        public void UnblockWatchdog()
        {
            _log.Info("Sending UnblockWatchdog command...");
            Boolean result = _modbus.PresetSingleRegister(_ioSlaveAddress, BlockingRegisterAddress, 0x0000);
            if (result)
                _log.Info("UnblockWatchdog sent successfully");
            else
                _log.Error("Could not send UnblockWatchdog command");
        }

        public Boolean Configure(StationTypeEnum stationType, MeterTypeEnum meter1Type, MeterTypeEnum meter2Type, Byte expectedIecHardwareVersion)
        {
            Boolean success = true;
            String configuredString = "";

            try
            {
                // If the configuration cannot be read, this returns null. The first field access
                // then throws, and the catch turns that into a false result.
                IOConfiguration ioConfig = GetConfiguration();

                if (ioConfig.StationType != stationType)
                {
                    configuredString += "Station Type, ";
                    _log.Info("Configuring station type to " + stationType.ToString());
                    // The write result is combined after the write, so a failure here does not
                    // stop later fields from being written.
                    Boolean result = _modbus.PresetSingleRegister(_ioSlaveAddress, StationTypeRegister, (UInt16)stationType);
                    if (result) _log.Info("Station type configuration: success"); else _log.Info("Station type configuration: failed");
                    success = (success && result);
                }

                // A value of 0 means the caller could not read the IEC version, so the
                // controller's stored value is left as it is.
                if (expectedIecHardwareVersion == 0)
                {
                    _log.Warn("Skipping configuration of IEC hardware version because IEC could not be read. Current configuration in IO controller is: " + ioConfig.ExpectedIecHardwareVersion);
                }
                else
                {
                    if (ioConfig.ExpectedIecHardwareVersion != expectedIecHardwareVersion)
                    {
                        configuredString += "Expected IEC hardware version, ";
                        _log.Info("Configuring expected IEC hardware version to {0} (current IO config: {1})", expectedIecHardwareVersion.ToString(), ioConfig.ExpectedIecHardwareVersion.ToString());
                        Boolean result = _modbus.PresetSingleRegister(_ioSlaveAddress, ExpectedIecVersionRegister, expectedIecHardwareVersion);
                        if (result) _log.Info("Expected IEC hardware version configuration: success"); else _log.Info("Expected IEC hardware version configuration: failure");

                        success = (success && result);
                    }
                    else
                    {
                        _log.Debug("Expected IEC hardware version is already configured to correct one - " + ioConfig.ExpectedIecHardwareVersion);
                    }
                }


                if (ioConfig.Meter1Type != meter1Type)
                {
                    configuredString += "Meter1Type, ";
                    // ConfigureMeterType comes first, so the meter type is written even when an
                    // earlier write has failed.
                    success = ConfigureMeterType(meter1Type, true) && success;
                }

                if (ioConfig.Meter2Type != meter2Type)
                {
                    configuredString += "Meter2Type, ";
                    success = ConfigureMeterType(meter2Type, false) && success;

                }

                // Names every field that differed and had a write attempted, whether or not that
                // write succeeded.
                if (configuredString != "")
                    _log.Info("Configured IO with " + configuredString);
            }
            catch(Exception ex)
            {
                _log.ErrorException("", ex);
                success = false;
            }


            return success;
        }

        private Boolean ConfigureMeterType(MeterTypeEnum meterType, Boolean isMeter1)
        {
            _log.Info("Configuring meter {0} type to {1}", isMeter1 ? 1 : 2, meterType.ToString());
            // Meter 1 uses register 31 and meter 2 uses register 32. The enum's number is the
            // value written.
            int meterRegisterAddress = isMeter1 ? Meter1TypeRegister : Meter2TypeRegister;
            Boolean result = _modbus.PresetSingleRegister(_ioSlaveAddress, (UInt16)meterRegisterAddress, (UInt16)meterType);
            if (result) _log.Info("Meter {0} type configuration: success", isMeter1 ? 1 : 2); else _log.Info("Meter {0} type configuration: failed", isMeter1 ? 1 : 2);

            return result;
        }

        public IOConfiguration GetConfiguration()
        {
            const Byte getConfigurationRegistersCount = 4;
            Byte[] rawData;

            // Reading four registers should give eight bytes. A failed read and a null buffer are
            // both reported by returning null.
            if (!_modbus.ReadRegistersSlower(_ioSlaveAddress, GetConfigurationRegister, getConfigurationRegistersCount, out rawData))
                rawData = null;

            if (rawData == null)
            {
                _log.Error("GetConfiguration error: rawData = null.");
                return null;
            }

            if (rawData.Length != getConfigurationRegistersCount * 2)
            {
                _log.Error("GetConfiguration expected {0} registers ({1} bytes), but got {2} bytes", getConfigurationRegistersCount, 2 * getConfigurationRegistersCount, rawData.Length);
                return null;
            }

            IOConfiguration result = new IOConfiguration();

            // The bytes map in order to station type, meter 1 type, meter 2 type and the PLC slave
            // flag, where only 1 counts as true. Next come hardware and software versions in
            // tenths (a byte of 23 becomes "2.3"), then the expected IEC version. Enum casts keep
            // bytes that match no member as plain numbers.
            result.StationType = (StationTypeEnum)rawData[0];
            result.Meter1Type = (MeterTypeEnum)rawData[1];
            result.Meter2Type = (MeterTypeEnum)rawData[2];
            result.IsPlcSlave = (rawData[3] == 1);
            result.HardwareVersion = ((Single)rawData[4] / 10).ToString("0.0");
            result.SoftwareVersion = ((Single)rawData[5] / 10).ToString("0.0");
            result.ExpectedIecHardwareVersion = rawData[6];

            return result;
        }

        public Boolean SendRestartARMCommand()
        {
            _log.Info("Sending RestartARM command...");
            //RSTA: station should auto-restart
            Boolean result = _modbus.PresetSingleRegister(_ioSlaveAddress, RestartARMRegisterAddress, 0x0001);
            if (result)
                _log.Info("RestartARM sent successfully");
            else
                _log.Error("Could not send RestartARM command");
            // Unlike the watchdog commands, the write result is returned so callers can react to a
            // failed restart request.
            return result;
        }

        /// <summary>
        /// This will reset all modbus devices and then ARM. Station will reboot aftert about 2 seconds
        /// </summary>
        public Boolean SendResetSystemCommand()
        {
            _log.Warn("SendResetSystemCommand ...");
            Boolean result = false;

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            //IO controller should be the last because charging station hangs itself
            ushort[] ids = { 1, 10 };
            // Nodes are rebooted in array order, 1 then 10, and their individual results are
            // ignored.
            foreach (ushort address in ids)
                RebootModbusNode(address);

            // The restart command is sent only after a fixed 2-second pause. The method's return
            // value reflects that restart write alone, not the node reboots.
            System.Threading.Thread.Sleep(2000);
            //fallback
            result = SendRestartARMCommand();

            _log.Info("Reset commands took {0} ms, restartArm done: {1}", sw.ElapsedMilliseconds, result);
            
            return result;
        }

        /// <summary>
        /// RebootModbusNode
        /// you can store the multiple commands and then write NOP
        /// </summary>
        public bool RebootModbusNode(int slaveId)
        {
            _log.Warn("RebootModbusNode {0}", slaveId);

            bool ret = false;

            UInt16 registerValue = (UInt16)slaveId;

            // Every reboot request goes to slave 10. The configured IO controller number is
            // written to register 44, and any other node to register 41. If that number is 10,
            // node 1 is written as value 1 to register 41 and node 10 as value 10 to register 44.
            if (registerValue == ChStatSettings.Current.IOControllerSlaveNumber)
                ret = _modbus.PresetSingleRegister(10, 44, registerValue);
            else
                ret = _modbus.PresetSingleRegister(10, 41, registerValue);

            _log.Info("RebootModbusNode at address {0} with success= {1}", registerValue, ret);

            return ret;
        }
    }
}
