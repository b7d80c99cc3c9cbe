using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.IO;
using Zenvibex.ObraNia.ChargingStation.CommonCore;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    /// <summary>
    /// Reads a ready-made EXI file instead of encoding: Encode ignores the XML file and schema and
    /// returns the bytes of exiFileName.
    /// </summary>
    public class OpenEXI : IExiHelper
    {
        #region Private fields

        private static string LibPath = Path.Combine(Utils.GetBaseDirectory(), "exi\\lib");
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        #endregion

        #region Ctor
        public OpenEXI()
        {
        }
        #endregion

        #region Public methods
        /// <summary>
        /// returns the content of the exi file exiFileName in filePath
        /// </summary>
        /// <param name="filePath">directory that holds the files</param>
        /// <param name="xmlFileToEncode">xml filename to be encoded - including extension</param>
        /// <param name="exiFileName">encoded exi filename - including extension</param>
        /// <param name="schemaName">schema to be used for encoding</param>
        /// <returns></returns>
        public byte[] Encode(string filePath, string xmlFileToEncode, string exiFileName, string schemaName)
        {
            // The file named by exiFileName must already exist in filePath, or reading it fails.
            return Utils.ReadFile(Path.Combine(filePath, exiFileName));
        }

        public string Decode(string filePath, string exiFileToDecode, string xmlFileName, string schemaName)
        {
            // Decode does nothing and always returns an empty string.
            return "";

        }
        #endregion

    }

}
