using System.IO;
using System.Text;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// The station's LCD. On this machine the display is the text file LCD.txt in the working folder,
    /// which always holds the screen shown; each screen is logged too.
    /// </summary>
    public static class LcdHelper
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Path of the display's file, relative to the working folder.
        /// </summary>
        public const string FilePath = "LCD.txt";

        private static readonly object _sync = new object();

        /// <summary>
        /// Shows the text on the whole screen, in the culture's encoding.
        /// </summary>
        public static void WriteFullScreen(string cultureName, string text)
        {
            lock (_sync)
            {
                File.WriteAllText(FilePath, text, Encoding.UTF8);
            }
            _log.Info("LCD (" + cultureName + "): " + text);
        }

        /// <summary>
        /// Releases the display; each screen is written whole, so nothing is held between screens.
        /// </summary>
        public static void DisposeResources()
        {
        }
    }
}
