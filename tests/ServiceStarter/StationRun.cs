/*
 * Gives each fixture a fresh temporary folder seeded with a copy of the repository's
 * ServiceStarter/NANDFlash tree, and runs start.sh there with RUN_DIR and SKIP_BUILD set. It also
 * reads back files and registry values written into that folder. Only the most recently started
 * process is kept, and Dispose kills its process group and then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace Zenvibex.ObraNia.ChargingStation.Tests.ServiceStarter
{
    /// <summary>
    /// A run folder of its own, in which the station is started by the README's start command
    /// (start.sh, without its build) with the shipped settings.
    /// </summary>
    public sealed class StationRun : IDisposable
    {
        /// <summary>
        /// Found once per test run by walking up from the test binaries to the folder that holds
        /// start.sh.
        /// </summary>
        public static readonly string Top = FindTop();
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without dashes, so parallel runs get distinct
        /// folders.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "station-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each Start overwrites this field, so only the latest process can be killed by Dispose.
        /// </summary>
        private Process _process;

        public StationRun()
        {
            Directory.CreateDirectory(Dir);
            CopyFolder(Path.Combine(Top, "ServiceStarter", "NANDFlash"), Path.Combine(Dir, "NANDFlash"));
        }

        public string SettingsPath { get { return Path.Combine(Dir, "NANDFlash/Zenvibex/ChargingStationSettings.xml"); } }

        /// <summary>
        /// Starts the station; returns its exit code, or null while it still runs after the wait.
        /// </summary>
        public int? Start(string args, int waitMs)
        {
            // setsid starts the script in a new session, whose process group id equals its process
            // id; Dispose relies on this to signal the whole group.
            ProcessStartInfo info = new ProcessStartInfo("setsid", "bash " + Path.Combine(Top, "start.sh") + " " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = info.RedirectStandardError = true;
            info.EnvironmentVariables["RUN_DIR"] = Dir;
            info.EnvironmentVariables["SKIP_BUILD"] = "1";
            _process = Process.Start(info);
            // The empty handlers keep draining the redirected output so a full pipe cannot block
            // the station.
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (_process.WaitForExit(waitMs))
                return _process.ExitCode;
            return null;
        }

        public bool WaitFor(Func<bool> condition, int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before the first sleep and then every 200 ms, so the wait
            // can overrun ms by one interval plus the time the condition takes.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public string Read(string relativePath)
        {
            string path = Path.Combine(Dir, relativePath);
            // A missing file reads as "", so callers' Contains and length checks simply fail
            // instead of throwing.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// A registry value, read from mono's registry files in the run folder.
        /// </summary>
        public string Registry(string hive, string key, string name)
        {
            // The two hives are read from different roots. The key is lowercased and each of its
            // segments is a folder whose values.xml holds value elements matched by their name
            // attribute.
            string root = hive == "CurrentUser" ? Path.Combine(Dir, ".mono/registry/CurrentUser") : Path.Combine(Dir, "registry/LocalMachine");
            string file = Path.Combine(Path.Combine(root, key.ToLowerInvariant()), "values.xml");
            // The first matching value is returned; a missing file or value gives null.
            if (!File.Exists(file))
                return null;
            foreach (XElement value in XDocument.Load(file).Root.Elements("value"))
                if ((string)value.Attribute("name") == name)
                    return value.Value;
            return null;
        }

        /// <summary>
        /// Writes an executable script (a stand-in for a service) into the run folder.
        /// </summary>
        public void Script(string relativePath, string body)
        {
            string path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The shebang line lets the file run directly once chmod has made it executable.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
        }

        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
                Process.Start("kill", "-TERM -- -" + _process.Id).WaitForExit();
            if (_process != null)
                _process.WaitForExit(5000);
            Directory.Delete(Dir, true);
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        private static string FindTop()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor holds start.sh, GetDirectoryName reaches null above the root and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "start.sh")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
