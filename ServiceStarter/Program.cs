/*
 * Boots the charging station on a Windows CE device. It shows the station IP on the LCD, runs
 * one-time setup steps tracked by registry flags, and writes the network settings into the
 * adapter's TCP/IP registry key. If the GPIO driver registration or a network change needs a
 * reboot, no programs are launched. Instead the IO controller gets a restart command over Modbus
 * and the system is suspended. Otherwise it starts either the pending installer or every
 * configured service. Network configuration or service start failures send a monitoring event and
 * leave the process waiting forever behind a "not working" LCD screen.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using System.Runtime.InteropServices;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;
using Microsoft.Win32;

using Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid;
using Zenvibex.ObraNia.ChargingStation.Common;


namespace Zenvibex.ObraNia.ChargingStation.ServiceStarter
{
    class Program
    {
        /// <summary>
        /// Assigned in Main before any other method runs; SetTcpIpSettings and NonworkingMode's
        /// callers depend on it being set, while CheckFirstTimeInstallation receives it as a
        /// parameter.
        /// </summary>
        private static ZenvibexLogger _log;

        /// <summary>
        /// Native entry point from coredll, called only when Main gets a first argument, which is
        /// parsed as the uint passed here.
        /// </summary>
        [DllImport("coredll", EntryPoint = "SignalStarted")]
        private static extern void SignalStarted(uint dword);



        /// <summary>
        /// Produced per value by SetTcpIpSettings and folded into one overall outcome by
        /// CheckResult; Main acts on ChangeSuccessful, ChangeFailed and ErrorOpeningRegistryKey.
        /// </summary>
        private enum SettingsResult
        {
            NoChanges = 0,
            ChangeSuccessful = 1,
            ErrorOpeningRegistryKey = 3,
            ChangeFailed = 4
        }

        /// <summary>
        /// Used only by NonworkingMode to choose the culture and text of the "not working" screen.
        /// </summary>
        private static LanguageRes _language = LanguageRes.GetDefaultLanguage();

        /// <summary>
        /// Tries to detect if this is the first time a charging station is run. If so, sets all values
        /// necesary to run it.
        /// </summary>
        private static bool CheckFirstTimeInstallation(ZenvibexLogger _log)
        {
            // Becomes true only when the GPIO driver registry values are written for the first
            // time.
            bool restart = false;
            _log.Info("Started CheckFirstTimeInstallation");
            try
            {
                // Each later step sits in its own try block, so one failing step does not stop the
                // rest; this outer try only guards opening the Software and Zenvibex keys that all
                // flags live under.
                RegistryKey rkCurrentUser = Registry.CurrentUser.OpenSubKey(@"Software", true);
                if (rkCurrentUser == null)
                    rkCurrentUser = Registry.CurrentUser.CreateSubKey(@"Software");
                RegistryKey rkZenvibex = rkCurrentUser.OpenSubKey(@"Zenvibex", true);
                if (rkZenvibex == null)
                    rkZenvibex = rkCurrentUser.CreateSubKey(@"Zenvibex");

                // A flag counts as done only when it reads "1"; a missing value or a stored "0"
                // after a failed attempt makes the step run again on the next start.
                object netInstalledValue = rkZenvibex.GetValue("NETCFv35MessagesEN_Installed", null);
                if (netInstalledValue == null || netInstalledValue.ToString() != "1")
                {
                    try
                    {
                        // The cab file is looked up in the same directory as the running
                        // executable.
                        string executingAssemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                        string netCFPath = System.IO.Path.Combine(executingAssemblyPath, "NETCFv35.Messages.EN.cab");
                        if (!File.Exists(netCFPath))
                            _log.Warn(netCFPath + " does not exist");
                        else
                        {
                            string netCFPathWithQuotes = '"' + netCFPath + '"';
                            // The quotes keep a path with spaces as a single argument to
                            // wceload.exe, and /noui installs without showing dialogs.
                            string arguments = "/noui " + netCFPathWithQuotes;
                            ProcessStartInfo processInfoNetCf = new ProcessStartInfo("wceload.exe", arguments);
                            Utils.Info(_log, "wceload.exe " + arguments);

                            Process process = new Process();
                            process.StartInfo = processInfoNetCf;
                            process.Start();
                            // Blocks until the installer exits so ExitCode is valid; any non-zero
                            // code stores "0", so installation is retried at the next start.
                            process.WaitForExit();
                            if (process.ExitCode != 0)
                            {
                                Utils.Error(_log, "ERROR installing " + netCFPathWithQuotes + ": " + process.ExitCode);
                                rkZenvibex.SetValue("NETCFv35MessagesEN_Installed", "0");
                            }
                            else
                            {
                                Utils.Info(_log, "Success: Installed " + netCFPathWithQuotes);
                                rkZenvibex.SetValue("NETCFv35MessagesEN_Installed", "1");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Error(_log, e.ToString());
                    }
                }
                else
                    _log.Debug("NETCFv35.Messages.EN.cab is already installed");

                try
                {
                    // Same flag pattern as above: the time zone is set once, and a failed attempt
                    // stores "0" so it is retried later.
                    object isTimeZoneSet = rkZenvibex.GetValue("IsTimeZoneSet");
                    if (isTimeZoneSet == null || isTimeZoneSet.ToString() != "1")
                    {
                        bool timeZoneWasSet = Utils.SetTimeZone(_log);
                        if (timeZoneWasSet)
                            rkZenvibex.SetValue("IsTimeZoneSet", "1");
                        else
                            rkZenvibex.SetValue("IsTimeZoneSet", "0");
                    }
                    else
                        _log.Debug("TimeZone is already set");
                }
                catch (Exception e)
                {
                    _log.ErrorException("Could not set time zone", e);
                }

                try
                {
                    // rkDriver is not null-checked; if Drivers\BuiltIn cannot be opened, the
                    // exception ends up in this step's catch and restart stays false.
                    RegistryKey rkDriver = Registry.LocalMachine.OpenSubKey(@"Drivers\BuiltIn", true);
                    RegistryKey rkGpioDriver = rkDriver.OpenSubKey("ZenvibexGpioDriver", true);
                    if (rkGpioDriver == null)
                        rkGpioDriver = rkDriver.CreateSubKey("ZenvibexGpioDriver");
                    object dll = rkGpioDriver.GetValue("Dll");
                    // The presence of the Dll value is the only test for prior registration; when
                    // it is absent, all three values are written and a restart is requested, since
                    // the log notes the driver loads only after a reboot.
                    if (dll == null)
                    {
                        rkGpioDriver.SetValue("Prefix", "EGP");
                        rkGpioDriver.SetValue("Order", "200");
                        rkGpioDriver.SetValue("Dll", "ZenvibexGpioDriver.dll");
                        _log.Info("Set ZenvibexGpioDriver registry settings. Restart will be required to load the driver.");
                        restart = true;
                    }
                    else
                    {
                        _log.Debug("ZenvibexGpioDriver registry settings have already been set");
                    }

                    // The keys are closed only on the success path; an exception skips these
                    // lines.
                    rkGpioDriver.Close();
                    rkDriver.Close();
                }
                catch (Exception e)
                {
                    _log.ErrorException("Could not set ZenvibexGpioDriver settings", e);
                }

                try
                {
                    RegistryKey rkComm = Registry.LocalMachine.OpenSubKey(@"Comm", true);
                    if (rkComm == null)
                        rkComm = Registry.LocalMachine.CreateSubKey(@"Comm");
                    RegistryKey rkFTPD = rkComm.OpenSubKey("FTPD", true);
                    if (rkFTPD == null)
                        rkFTPD = rkComm.CreateSubKey("FTPD");

                    // Written on every start, unlike the flagged steps above, so FTP is re-enabled
                    // even if something turned it off.
                    rkFTPD.SetValue("IsEnabled", "1");
                    rkFTPD.Close();
                    rkComm.Close();

                    Utils.Info(_log, "Success: FTP server enabled.");
                }
                catch (Exception e)
                {
                    _log.ErrorException("Could not set FTP settings", e);
                }

                try
                {
                    // Reuses netInstalledValue to read the PetrolKeyWritten flag.
                    netInstalledValue = rkZenvibex.GetValue("PetrolKeyWritten", null);
                    if (netInstalledValue == null || netInstalledValue.ToString() != "1")
                    {
                        bool success = RfidReader.Instance.WriteKeyToEprom(0, true, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                        // The key write is tried a second time, with the same arguments, only when
                        // the first call returns false.
                        if (!success)
                            success = RfidReader.Instance.WriteKeyToEprom(0, true, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                        if (success)
                        {
                            Utils.Debug(_log, "Success: Written Petrol RFID key");
                            rkZenvibex.SetValue("PetrolKeyWritten", "1");
                        }
                        else
                        {
                            Utils.Debug(_log, "ERROR writing Petrol key");
                            rkZenvibex.SetValue("PetrolKeyWritten", "0");
                        }
                    }
                    else
                        _log.Debug("Petrol key was already written");
                }
                catch (Exception e)
                {
                    _log.ErrorException("ERROR writing Petrol key", e);
                }


                // Reached only if no exception escaped to the outer catch.
                rkZenvibex.Close();
                rkCurrentUser.Close();
            }
            catch (Exception e)
            {
                _log.ErrorException("Exception during First Time Installation - ", e);
            }
            Utils.Info(_log, "Finished CheckFirstTimeInstallation");
            return restart;
        }

        static void Main(string[] args)
        {
            // A non-numeric first argument throws here, before the logger exists and outside any
            // try block.
            if (args.Length > 0)
            {
                SignalStarted(uint.Parse(args[0]));
            }

            // The logger name and level must be set before GetLogger, and _log must be set before
            // any other method in this class logs.
            ZenvibexLogger.SetLoggerName("ServiceStarter", ZenvibexLogger.LevelEnum.ConsoleAndFile);
            _log = ZenvibexLogger.GetLogger();


            // Runs before the try block, so an exception here is not turned into a monitoring
            // event.
            DisplayReversedIP();

            bool restart = false;
            try
            {
                _log.Info("ServiceStarter 2.3.3.2");

                // First-time setup runs before the network update so that both can share a single
                // restart.
                if (CheckFirstTimeInstallation(_log))
                    restart = true;

                // ChangeSuccessful schedules a restart, and both failure results block forever in
                // NonworkingMode. NoChanges lets start-up continue.
                SettingsResult settingsResult = UpdateTcpIpSettings(ChStatSettings.Current);
                if (settingsResult == SettingsResult.ChangeSuccessful)
                {
                    Utils.Info(_log, "Spremembe Ethernet nastavitev uspešne. Restart v teku...");
                    LcdHelper.WriteFullScreen("en-GB", "Restart after TCP-IP settings change...");
                    restart = true;
                }
                else if (settingsResult == SettingsResult.ChangeFailed)
                {
                    NonworkingMode();
                }
                else if (settingsResult == SettingsResult.ErrorOpeningRegistryKey)
                {
                    NonworkingMode();
                }

                // While a restart is pending, neither the installer nor the services are launched;
                // the finally block performs the reboot.
                if (!restart)
                {
                    // A pending software installation replaces the normal service start for this
                    // boot.
                    if (StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.NAMESTITEV)
                    {
                        string path = Path.Combine(@"NANDFlash\Zenvibex\NovaInstalacija\", "installer.exe");
                        Process instlProcess = Utils.CreateProcess(_log, path, "");
                        instlProcess.Start();
                    }
                    else
                    {
                        Utils.Info(_log, "Let's start services...");

                        ServiceInfo[] services = Utils.GetStationServices(_log);
                        // Services start in the order GetStationServices returns them; if one
                        // cannot be created, NonworkingMode never returns, so the later services
                        // are not started.
                        for (int i = 0; i < services.Count(); i++)
                        {
                            Process serviceProc = Utils.CreateProcess(_log, services[i].Executable, "");
                            if (serviceProc != null)
                            {
                                serviceProc.Start();
                                Utils.Info(_log, services[i].Executable + " started.");
                            }
                            else
                            {
                                MonitoringHelper.SendEvent(EventType.ErrorWhileStartingStation, "", "Ni mogoče zagnati servisa " + services[i].ServiceName + ". Postaja ne deluje.", ChargingStatusEnum.Fault);
                                NonworkingMode();
                            }
                        }

                        Utils.Info(_log, "ServiceStarter started all services.");
                    }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("Sending event ErrorWhileStartingStation due to exception", e);
                // NonworkingMode blocks forever here and in the other failure paths, so the
                // finally block below is never reached on those paths.
                MonitoringHelper.SendEvent(EventType.ErrorWhileStartingStation, "", "", ChargingStatusEnum.Fault);
                NonworkingMode();
            }
            finally
            {
                if (restart)
                {
                    // Since eQon does not have a restart method (somehow another KernelIoControl function is required)
                    // we have to suspend the computer so that it wakes up after RTC alarm.

                    LcdHelper.WriteFullScreen("en-GB", "Restart due to updating network settings...");
                    _log.Debug("First we'll sleep 10s so that we won't have problems opening COM port for sending Restart command");
                    Thread.Sleep(10000);
                    // The Modbus connection is opened only after the wait and closed and disposed
                    // before suspending, so the COM port is held just long enough to send the
                    // restart command to the IO controller slave number from the settings.
                    Modbus modbus = Modbus.Create();
                    IOController ioController = new IOController(modbus, ChStatSettings.Current.IOControllerSlaveNumber);
                    ioController.SendRestartARMCommand();
                    modbus.Close();
                    modbus.Dispose();
                    Utils.SuspendWindows(_log);
                }
                // Reached on a normal finish and after the restart sequence; the LCD and
                // monitoring resources are released before the logger is closed.
                MonitoringHelper.DisposeResources();
                LcdHelper.DisposeResources();
                ZenvibexLogger.CloseLogger("Program.Main exiting - finally clause");
            }
        }

        private static void DisplayReversedIP()
        {
            // Display IP Address on LCD

            // Split IP Address and create reversed LCD string
            // IP Address xxx.xxx.xxx.xxx could be shortened
            // for example x.x.x.x
            // we always need xxx.xxx.xxx.xxx in LCD
            // we reverse IP Address so end user can readv last xxx first

            string[] ip = ChStatSettings.Current.MyIP.Split('.');
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < ip.Length; i++)
            {
                str.Append(ip[i].PadLeft(3, '0'));
            }
            char[] charArray = str.ToString().ToCharArray();
            Array.Reverse(charArray);
            string reversedString = new string(charArray);


            LcdHelper.WriteFullScreen("en-GB", reversedString);

        }


        /// <summary>
        /// Never returns: it shows the "not working" text and then sleeps in an endless loop,
        /// keeping the process alive while nothing else runs.
        /// </summary>
        private static void NonworkingMode()
        {
            LcdHelper.WriteFullScreen(_language.CultureName, _language.FullLcd_StationNotWorking);
            while (true)
            {
                System.Threading.Thread.Sleep(100000);
            }
        }

        /// <summary>
        /// Writes the five values in a fixed order, folding each per-key result into one outcome
        /// through CheckResult. key always names the value being processed, so an exception can
        /// report where configuration stopped before sending an event and blocking in
        /// NonworkingMode.
        /// </summary>
        private static SettingsResult UpdateTcpIpSettings(ChStatSettings settings)
        {
            SettingsResult result = SettingsResult.NoChanges;
            string key = "";
            try
            {
                key = "IpAddress";
                SettingsResult tmpResult = SetTcpIpSettings(key, settings.MyIP);
                result = CheckResult(key, result, tmpResult);
                key = "DNS";
                tmpResult = SetTcpIpSettings(key, settings.DNS);
                result = CheckResult(key, result, tmpResult);
                key = "DefaultGateway";
                tmpResult = SetTcpIpSettings(key, settings.DefaultGateway);
                result = CheckResult(key, result, tmpResult);
                key = "EnableDHCP";
                // DHCP is stored as the integer 1 or 0; SetTcpIpSettings compares values by their
                // string form, so a stored 1 matches without a rewrite.
                int dhcp = settings.EnableDHCP ? 1 : 0;
                tmpResult = SetTcpIpSettings(key, dhcp);
                result = CheckResult(key, result, tmpResult);
                key = "Subnetmask";
                tmpResult = SetTcpIpSettings(key, settings.Subnetmask);
                result = CheckResult(key, result, tmpResult);
            }
            catch (Exception e)
            {

                string errorMsg = "Error while configuring the station from NANDFlash\\Zenvibex\\ChargingStationSettings.xml. ";
                if (key == "")
                    errorMsg += "None of the settings were set.";
                else
                    errorMsg += "Error while setting " + key;
                errorMsg += " Station is not working!";

                _log.ErrorException("Sending event ErrorWhileSettingConfiguration with message " + errorMsg + " Due to exception:", e);
                MonitoringHelper.SendEvent(EventType.ErrorWhileSettingConfiguration, "", errorMsg, ChargingStatusEnum.Fault);
                NonworkingMode();
            }

            return result;
        }

        /// <summary>
        /// A failure in newResult (ErrorOpeningRegistryKey or ChangeFailed) sends a monitoring
        /// event and always yields ChangeFailed. Otherwise a success is sticky, and so is a failure
        /// from an earlier key. For example, NoChanges then ChangeSuccessful then NoChanges ends as
        /// ChangeSuccessful, while ChangeFailed followed by ChangeSuccessful stays ChangeFailed.
        /// </summary>
        private static SettingsResult CheckResult(string key, SettingsResult oldResult, SettingsResult newResult)
        {
            string errorMsg;
            switch (newResult)
            {
                case SettingsResult.ErrorOpeningRegistryKey:
                    MonitoringHelper.SendEvent(EventType.ErrorWhileSettingConfiguration, "", "Could not open registry key " + key + " for writing.");
                    return SettingsResult.ChangeFailed;

                case SettingsResult.ChangeFailed:
                    errorMsg = string.Format("Could not change setting {0} from {1} to {2}.", key, oldResult, newResult);
                    MonitoringHelper.SendEvent(EventType.ErrorWhileSettingConfiguration, "", errorMsg);
                    return SettingsResult.ChangeFailed;
                default:
                    switch (oldResult)
                    {
                        case SettingsResult.NoChanges:
                            if (newResult == SettingsResult.ChangeSuccessful)
                                return SettingsResult.ChangeSuccessful;
                            else
                                return SettingsResult.NoChanges;
                        case SettingsResult.ChangeSuccessful:
                            return SettingsResult.ChangeSuccessful;
                        case SettingsResult.ChangeFailed:
                            return SettingsResult.ChangeFailed;
                        default:
                            return SettingsResult.ChangeFailed;
                    }
            }
        }

        /// <summary>
        /// CreateSubKey opens the adapter's TCP/IP key or creates it if missing. A value whose
        /// string form already equals newValue's is left untouched and reported as NoChanges;
        /// anything else is written and reported as ChangeSuccessful.
        /// </summary>
        private static SettingsResult SetTcpIpSettings(string key, object newValue)
        {
            RegistryKey rkTcpIpParms = null;
            try
            {
                rkTcpIpParms = Registry.LocalMachine.CreateSubKey(@"Comm\DM9CE1\Parms\TcpIp");
                if (rkTcpIpParms == null)
                    return SettingsResult.ErrorOpeningRegistryKey;

                object addr = rkTcpIpParms.GetValue(key);
                if (addr != null && addr.ToString() == newValue.ToString())
                    return SettingsResult.NoChanges;

                rkTcpIpParms.SetValue(key, newValue);
                _log.Info("SetTcpIpSettings changed " + key + " to " + newValue);
                // Flush writes the change to the registry store before the caller may trigger the
                // restart that follows a successful change.
                rkTcpIpParms.Flush();
                rkTcpIpParms.Close();
                return SettingsResult.ChangeSuccessful;
            }
            finally
            {
                // Closes the key on every exit, including the early returns and any exception
                // thrown by the registry calls.
                if (rkTcpIpParms != null)
                    rkTcpIpParms.Close();
            }
        }

    }
}
