using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.IO;
using Zenvibex.ObraNia.ChargingStation.CommonCore;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    /// <summary>
    /// Pass-through IExiHelper: Encode returns the XML file bytes unchanged and Decode copies the
    /// input file to the XML name, so no EXI encoding happens either way.
    /// </summary>
    public class NullExiHelper : IExiHelper
    {
        #region Static methods
        private static string LibPath = Path.Combine(Utils.GetBaseDirectory(), "exi\\lib");
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        #endregion

        #region Public methods
        /// <summary>
        /// returns the content of the xml file without encoding it
        /// </summary>
        /// <param name="filePath">directory that holds the files</param>
        /// <param name="xmlFileToEncode">xml filename to be encoded - including extension</param>
        /// <param name="exiFileName">encoded exi filename - including extension</param>
        /// <param name="schemaName">schema to be used for encoding</param>
        /// <returns></returns>
        public byte[] Encode(string filePath, string xmlFileToEncode, string exiFileName, string schemaName)
        {
            return Utils.ReadFile(Path.Combine(filePath, xmlFileToEncode));
        }

        public string Decode(string filePath, string exiFileToDecode, string xmlFileName, string schemaName)
        {
            string sfullXmlFilePath = Path.Combine(filePath, xmlFileName);
            // File.Copy without overwrite throws if the target exists, so a leftover XML file from
            // an earlier message is deleted first.
            if (File.Exists(sfullXmlFilePath)) File.Delete(sfullXmlFilePath);
            string sfullExiFilePath = Path.Combine(filePath, exiFileToDecode);
            File.Copy(sfullExiFilePath, sfullXmlFilePath);
            // Callers get an empty string; the decoded content is only in the copied file.
            return "";
        }
        #endregion

    }
}
