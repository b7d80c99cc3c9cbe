/*
 * Starts the real station four times in a row in one temporary run folder, keeps its logs and exit
 * codes, and lets the test classes assert only on what was kept. The starts depend on each other:
 * SecondLog is the log text after FirstLog, and InstallerLog is the order file text after Order. A
 * separate class reaches the ServiceStarter assembly's non-public CheckResult through reflection
 * and checks the shared library's settings, process and lock helpers directly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Tests.ServiceStarter
{
    /// <summary>
    /// Four starts of the station in one run folder, as its user would make them: the first start
    /// (launch number 50), a second start with nothing to change, a start with an installation
    /// pending, and a start whose service is missing.
    /// </summary>
    public sealed class StationStarts : IDisposable
    {
        /// <summary>
        /// Owns the run folder and the last started process, and disposing this fixture tears both
        /// down.
        /// </summary>
        public readonly StationRun Run = new StationRun();
        public readonly string FirstLog, FirstModbusLog, SecondLog, InstallerLog;
        public readonly int? FirstExit, SecondExit;
        public readonly bool Halted;
        public readonly string Order;

        public StationStarts()
        {
            string settings = File.ReadAllText(Run.SettingsPath);
            // Everything from "<Services>" onward is cut and replaced with two services and the
            // closing root tag. This relies on Services being the last element of ChStatSettings;
            // if the tag is absent, IndexOf gives -1 and Substring throws.
            File.WriteAllText(Run.SettingsPath, settings.Substring(0, settings.IndexOf("<Services>")) +
                "<Services><ServiceInfo><ServiceName>First</ServiceName><Executable>first.exe</Executable></ServiceInfo>" +
                "<ServiceInfo><ServiceName>Second</ServiceName><Executable>services\\second.exe</Executable></ServiceInfo></Services></ChStatSettings>");
            Run.Script("first.exe", "echo first >> order.txt");
            Run.Script("services/second.exe", "echo second >> order.txt");
            Run.Script("NANDFlash/Zenvibex/NovaInstalacija/installer.exe", "echo installer >> order.txt");

            // The first start is waited on for up to 90 s, and the network test expects it to exit
            // with 0.
            FirstExit = Run.Start("50", 90000);
            FirstLog = Run.Read("ServiceStarter.log");
            FirstModbusLog = Run.Read("modbus.log");
            SecondExit = Run.Start("", 60000);
            // With both lines written, order.txt is "first\nsecond\n", which splits into three
            // pieces (the last one empty); the services may finish writing after the starter has
            // exited, hence the wait.
            Run.WaitFor(() => Run.Read("order.txt").Split('\n').Length == 3, 10000);
            Order = Run.Read("order.txt");
            // Taking the second start's part by length assumes the log is only appended to.
            SecondLog = Run.Read("ServiceStarter.log").Substring(FirstLog.Length);

            // A pending installation is marked by the status NAMESTITEV; this start is expected to
            // run installer.exe instead of the services.
            File.WriteAllText(Path.Combine(Run.Dir, "NANDFlash/Zenvibex/StationState"),
                "<StationState><SwInstallation><Status>NAMESTITEV</Status></SwInstallation></StationState>");
            Run.Start("", 60000);
            Run.WaitFor(() => Run.Read("order.txt").Contains("installer"), 10000);
            InstallerLog = Run.Read("order.txt").Substring(Order.Length);
            // The marker is removed so the last start takes the normal service path again.
            File.Delete(Path.Combine(Run.Dir, "NANDFlash/Zenvibex/StationState"));

            File.WriteAllText(Run.SettingsPath, File.ReadAllText(Run.SettingsPath).Replace("first.exe", "missing.exe"));
            // Halted holds only if the process is still running after 3 s (Start gives null) and
            // LCD.txt reads exactly "Station not working" within 30 s; a process that exits counts
            // as not halted.
            Halted = Run.Start("", 3000) == null
                && Run.WaitFor(() => Run.Read("LCD.txt") == "Station not working", 30000);
        }

        public void Dispose()
        {
            Run.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds StationStarts once for every test in this class and shares it, so these tests
    /// only read what it captured.
    /// </summary>
    public class ServiceStarterTests : IClassFixture<StationStarts>
    {
        private readonly StationStarts _starts;

        public ServiceStarterTests(StationStarts starts)
        {
            _starts = starts;
        }

        [Fact]
        public void Lcd_shows_the_ip_reversed_and_zero_padded()
        {
            Assert.Contains("LCD (en-GB): 520100861291", _starts.FirstLog);
        }

        [Fact]
        public void First_start_installs_once()
        {
            StationRun run = _starts.Run;
            // The first start writes these values; the second start finds them and logs the
            // "already" lines checked below.
            Assert.Equal("1", run.Registry("CurrentUser", "Software/Zenvibex", "IsTimeZoneSet"));
            Assert.Equal("1", run.Registry("CurrentUser", "Software/Zenvibex", "PetrolKeyWritten"));
            Assert.Equal("ZenvibexGpioDriver.dll", run.Registry("LocalMachine", "Drivers/BuiltIn/ZenvibexGpioDriver", "Dll"));
            Assert.Equal("1", run.Registry("LocalMachine", "Comm/FTPD", "IsEnabled"));
            Assert.Contains("SetTimeZoneInformation bias -60", run.Read("coredll.log"));
            Assert.Contains("Restart will be required", _starts.FirstLog);
            Assert.Contains("TimeZone is already set", _starts.SecondLog);
            Assert.Contains("Petrol key was already written", _starts.SecondLog);
            Assert.Contains("ZenvibexGpioDriver registry settings have already been set", _starts.SecondLog);
        }

        [Fact]
        public void Changed_network_settings_restart_the_station_and_unchanged_go_on()
        {
            StationRun run = _starts.Run;
            Assert.Equal(0, _starts.FirstExit);
            Assert.Equal("192.168.1.25", run.Registry("LocalMachine", "Comm/DM9CE1/Parms/TcpIp", "IpAddress"));
            Assert.Equal("0", run.Registry("LocalMachine", "Comm/DM9CE1/Parms/TcpIp", "EnableDHCP"));
            Assert.Contains("LCD (en-GB): Restart after TCP-IP settings change...", _starts.FirstLog);
            Assert.Contains("slave 10 register 40 written 1", _starts.FirstModbusLog);
            Assert.Contains("SetSystemPowerState flags 0x00200000", run.Read("coredll.log"));
            Assert.Equal(0, _starts.SecondExit);
            Assert.DoesNotContain("SetTcpIpSettings changed", _starts.SecondLog);
        }

        [Fact]
        public void Services_start_in_order_or_the_installer_when_one_is_pending()
        {
            int first = _starts.SecondLog.IndexOf("first.exe started.");
            // The upper bound is second.exe's position minus one, so first.exe must be logged
            // earlier; if second.exe is missing, IndexOf gives -1 and the range cannot hold.
            Assert.InRange(first, 0, _starts.SecondLog.IndexOf("second.exe started.") - 1);
            Assert.Contains("first", _starts.Order);
            Assert.Contains("second", _starts.Order);
            Assert.Contains("ServiceStarter started all services.", _starts.SecondLog);
            // Exactly "installer\n" means neither service ran during the pending-installation
            // start.
            Assert.Equal("installer\n", _starts.InstallerLog);
        }

        [Fact]
        public void Missing_service_halts_the_station()
        {
            Assert.True(_starts.Halted);
            // The fields of an Events.log line are separated by tabs, including the empty field
            // after the event name.
            Assert.Contains("ErrorWhileStartingStation\t\tNi mogoče zagnati servisa First. Postaja ne deluje.\tFault",
                _starts.Run.Read("NANDFlash/Zenvibex/Events.log"));
        }

        [Fact]
        public void Launch_number_is_signalled_to_the_os()
        {
            Assert.Contains("SignalStarted 50", _starts.Run.Read("coredll.log"));
        }
    }

    public class ServiceStarterRuleTests
    {
        /// <summary>
        /// The assembly is loaded by name, so ServiceStarter must be resolvable from the test
        /// output folder.
        /// </summary>
        private static readonly Type Program = Assembly.Load("ServiceStarter").GetType("Zenvibex.ObraNia.ChargingStation.ServiceStarter.Program");

        /// <summary>
        /// Across these cases a failure from either side, ChangeFailed or ErrorOpeningRegistryKey,
        /// gives ChangeFailed; otherwise ChangeSuccessful from either side wins; two NoChanges stay
        /// NoChanges.
        /// </summary>
        [Theory]
        [InlineData("NoChanges", "ChangeSuccessful", "ChangeSuccessful")]
        [InlineData("ChangeSuccessful", "NoChanges", "ChangeSuccessful")]
        [InlineData("NoChanges", "NoChanges", "NoChanges")]
        [InlineData("ChangeFailed", "ChangeSuccessful", "ChangeFailed")]
        [InlineData("ChangeSuccessful", "ErrorOpeningRegistryKey", "ChangeFailed")]
        [InlineData("NoChanges", "ChangeFailed", "ChangeFailed")]
        public void CheckResult_merges_results_and_failures_win(string oldResult, string newResult, string merged)
        {
            // This relative path resolves against the test's working directory, not a run folder.
            Directory.CreateDirectory("NANDFlash/Zenvibex");
            // The enum is nested and non-public, and its values are parsed by name, so these
            // strings must match its member names.
            Type result = Program.GetNestedType("SettingsResult", BindingFlags.NonPublic);
            object actual = Program.GetMethod("CheckResult", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null,
                new object[] { "DNS", Enum.Parse(result, oldResult), Enum.Parse(result, newResult) });
            Assert.Equal(merged, actual.ToString());
        }

        [Fact]
        public void Shipped_settings_load()
        {
            ChStatSettings settings = ChStatSettings.Current;
            Assert.Equal("COM1", settings.ModbusPort);
            Assert.Equal(System.IO.Ports.StopBits.One, settings.ModbusStopBits);
            Assert.Equal("PeripheralsExample.exe", settings.Services[0].Executable);
        }

        [Fact]
        public void CreateProcess_finds_backslash_paths_and_gives_null_for_a_missing_file()
        {
            ZenvibexLogger log = ZenvibexLogger.GetLogger();
            // Both paths are relative to the working directory. The existing file is not a
            // program, yet it still yields a process object.
            Assert.Null(Utils.CreateProcess(log, @"NANDFlash\Zenvibex\missing.exe", ""));
            Assert.NotNull(Utils.CreateProcess(log, @"NANDFlash\Zenvibex\ChargingStationSettings.xml", ""));
        }

        [Fact]
        public void Lock_timeout_throws_naming_the_lock_and_the_holder()
        {
            ReaderWriterLock rwLock = new ReaderWriterLock("meters");
            // The holder thread takes the writer lock and ends without releasing it, so the
            // reader's 100 ms wait must time out.
            Thread holder = new Thread(() => rwLock.AcquireWriterLock(1000, "holder"));
            holder.Start();
            holder.Join();
            TimeoutException ex = Assert.Throws<TimeoutException>(() => rwLock.AcquireReaderLock(100, "reader"));
            Assert.Contains("meters", ex.Message);
            Assert.Contains("holder", ex.Message);
        }
    }
}
