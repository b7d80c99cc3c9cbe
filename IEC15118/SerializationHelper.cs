/*
 * Writes objects to XML files with XmlSerializer and reads them back. A written file is named
 * after the object's type unless a base name is given, and every write uses one shared table of
 * five namespace prefixes that is built on the first write. Reading goes through an XmlReader that
 * rejects DTDs.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    public static class SerializationHelper
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private static XmlSerializerNamespaces _ns = null;

        #region Methods

        /// <summary>
        /// Serializes the passed object to a xml file in the specified path.
        /// </summary>
        public static string SerializeToFile(string filePath, object data)
        {
            // For example, a PhysicalValueType object and folder out give the file
            // PhysicalValueType.xml in out, and the call returns PhysicalValueType.
            string filebase = data.GetType().Name;
            return SerializeToFile(filePath, data, filebase);
        }

        public static string SerializeToFile(string filePath, object data, string filebase)
        {
            StreamWriter file = null;
            string xmlFileNameToWrite = Path.Combine(filePath, filebase + ".xml");
            try
            {
                // The prefix table is built once, filled before it is shared, and used by every
                // later call.
                if (null == _ns)
                {
                    var ns = new XmlSerializerNamespaces();
                    ns.Add("v2gci_b", "urn:iso:15118:2:2010:MsgBody");
                    ns.Add("xmlsig", "http://www.w3.org/2000/09/xmldsig#");
                    ns.Add("v2gci_d", "urn:iso:15118:2:2010:MsgDef");
                    ns.Add("v2gci_t", "urn:iso:15118:2:2010:MsgDataTypes");
                    ns.Add("v2gci_h", "urn:iso:15118:2:2010:MsgHeader");
                    _ns = ns;
                }

                XmlSerializer ser = new XmlSerializer(data.GetType());
                // File.CreateText replaces any existing file with this name.
                file = File.CreateText(xmlFileNameToWrite);
                ser.Serialize(file, data, _ns);
                file.Flush();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                // The error is logged, then rethrown unchanged, so callers still see the original
                // exception.
                throw;
            }
            finally
            {
                // This runs even when serializing fails, so the file handle is released; a partly
                // written file may stay on disk.
                if (null != file)
                    file.Close();
            }

            return filebase; /* returns base filename (without path or extension) */
        }

        /// <summary>
        /// Returns a plain object that the caller casts to the requested type; unlike writing,
        /// errors here propagate without being logged.
        /// </summary>
        public static object DeserializeFromFile(string xmlFilename, Type type)
        {
            FileStream file = null;
            object data = null;

            try
            {
                XmlSerializer ser = new XmlSerializer(type);
                file = File.OpenRead(xmlFilename);
                // A document with a DTD makes the read throw, and the null resolver means no
                // external resources are fetched.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(file, settings))
                {
                    data = ser.Deserialize(reader);
                }
            }
            finally
            {
                if (null != file)
                    file.Close();
            }

            return data;
        }
        #endregion Methods

    }
}
