/*
 * Static helpers that cache the running assembly's folder, convert between byte arrays and
 * uppercase hex strings without separators, and read or write whole files. File failures are
 * logged through one shared logger. Writing reports a failure as false, while both readers
 * rethrow.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    static class Utils
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static string _baseDir = "";
        /// <summary>
        /// Resolves the folder on the first call and returns the cached string on later calls.
        /// </summary>
        public static string GetBaseDirectory()
        {
            lock (_baseDir)
            {
                if (_baseDir == "")
                {
                    // CodeBase is a file:// URI, so the folder is taken from the assembly's path.
                    _baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
            }
            return _baseDir;
        }

        /// <summary>
        /// Parses each character pair at an even offset as base 16, so "0aFF" gives {0x0A, 0xFF}.
        /// An odd length makes the last Substring throw, and non-hex characters throw
        /// FormatException.
        /// </summary>
        public static byte[] ToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }
        /// <summary>
        /// BitConverter yields "0A-FF", and removing the dashes gives "0AFF", which ToByteArray
        /// turns back into the same bytes.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            if (bytes == null)
                return "";

            return BitConverter.ToString(bytes).Replace("-", "");
        }
        /// <summary>
        /// Appends when the file exists and otherwise creates it. Any exception is logged and
        /// returned as false instead of propagating.
        /// </summary>
        public static bool WriteFile(string fullName, byte[] contents)
        {
            FileStream f = null;
            try
            {
                if (File.Exists(fullName))
                    f = File.Open(fullName, FileMode.Append);
                else
                    f = File.Create(fullName);

                using (BinaryWriter writer = new BinaryWriter(f))
                {
                    writer.Write(contents);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not write file " + fullName, ex);
                return false;
            }
            finally
            {
                if (f != null)
                    f.Close();
            }

            return true;
        }

        /// <summary>
        /// Returns null for a missing file and otherwise the whole contents, sized from the stream
        /// length. Errors are logged and rethrown.
        /// </summary>
        public static byte[] ReadFile(string fullName)
        {
            byte[] fileBytes = null;
            try
            {
                if (!File.Exists(fullName))
                    return null;

                using (FileStream fs = File.Open(fullName, FileMode.Open))
                {
                    fileBytes = new byte[fs.Length];
                    using (BinaryReader reader = new BinaryReader(fs))
                    {
                        fileBytes = reader.ReadBytes(fileBytes.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("Error while reading file " + fullName, ex);
                throw ex;
            }

            return fileBytes;
        }

        /// <summary>
        /// Unlike ReadFile, a missing file is not special-cased, so it surfaces as a logged and
        /// rethrown exception.
        /// </summary>
        public static string ReadTextFile(string fullName)
        {
            string str;
            try
            {
                using (var reader = new StreamReader(fullName))
                {
                    str = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("Error while reading file " + fullName, ex);
                throw ex;
            }

            return str;
        }
    }
}
