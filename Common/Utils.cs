using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    /// <summary>
    /// Logging helpers that write through the caller's logger, and the station's system helpers
    /// (time zone, processes, services, suspend) on Windows CE.
    /// </summary>
    public static class Utils
    {
        #region Windows CE

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TIME_ZONE_INFORMATION
        {
            public int Bias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string StandardName;
            public SYSTEMTIME StandardDate;
            public int StandardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DaylightName;
            public SYSTEMTIME DaylightDate;
            public int DaylightBias;
        }

        [DllImport("coredll", EntryPoint = "SetTimeZoneInformation")]
        private static extern bool SetTimeZoneInformation(ref TIME_ZONE_INFORMATION tzi);

        [DllImport("coredll", EntryPoint = "SetSystemPowerState", CharSet = CharSet.Unicode)]
        private static extern uint SetSystemPowerState(string psState, uint stateFlags, uint options);

        private const uint POWER_STATE_SUSPEND = 0x00200000;
        private const uint POWER_FORCE = 0x00001000;

        #endregion

        #region Logging

        public static void Debug(ZenvibexLogger log, string msg)
        {
            log.Debug(msg);
        }

        public static void Info(ZenvibexLogger log, string msg)
        {
            log.Info(msg);
        }

        public static void Info(ZenvibexLogger log, string format, params object[] args)
        {
            log.Info(format, args);
        }

        public static void Error(ZenvibexLogger log, string msg)
        {
            log.Error(msg);
        }

        public static void Error(ZenvibexLogger log, string format, params object[] args)
        {
            log.Error(format, args);
        }

        #endregion

        /// <summary>
        /// Sets the station's time zone, Central European Time with summer time (last Sunday of March
        /// at 2:00 to the last Sunday of October at 3:00). Returns true on success.
        /// </summary>
        public static bool SetTimeZone(ZenvibexLogger log)
        {
            TIME_ZONE_INFORMATION tzi = new TIME_ZONE_INFORMATION();
            tzi.Bias = -60;
            tzi.StandardName = "Central Europe Standard Time";
            tzi.StandardDate = new SYSTEMTIME { Month = 10, Day = 5, Hour = 3 };
            tzi.DaylightName = "Central Europe Daylight Time";
            tzi.DaylightDate = new SYSTEMTIME { Month = 3, Day = 5, Hour = 2 };
            tzi.DaylightBias = -60;
            bool success = SetTimeZoneInformation(ref tzi);
            if (success)
                log.Info("Time zone set to " + tzi.StandardName);
            else
                log.Error("Could not set the time zone, error " + Marshal.GetLastWin32Error());
            return success;
        }

        /// <summary>
        /// Returns an unstarted process for the executable (a path relative to the working folder, or
        /// absolute), or null when the executable is not there.
        /// </summary>
        public static Process CreateProcess(ZenvibexLogger log, string exePath, string args)
        {
            string path = Path.GetFullPath(exePath.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                log.Error("Executable " + path + " does not exist");
                return null;
            }
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(path, args);
            process.StartInfo.UseShellExecute = false;
            return process;
        }

        /// <summary>
        /// The station's services, in the order the settings list them.
        /// </summary>
        public static ServiceInfo[] GetStationServices(ZenvibexLogger log)
        {
            ServiceInfo[] services = ChStatSettings.Current.Services ?? new ServiceInfo[0];
            log.Debug("Station services: " + services.Length);
            return services;
        }

        /// <summary>
        /// Suspends the device; it wakes up on its RTC alarm, which restarts the station.
        /// </summary>
        public static void SuspendWindows(ZenvibexLogger log)
        {
            log.Info("Suspending the device");
            uint result = SetSystemPowerState(null, POWER_STATE_SUSPEND, POWER_FORCE);
            if (result != 0)
                log.Error("Suspend failed with error " + result);
        }
    }
}
