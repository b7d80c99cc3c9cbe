namespace Zenvibex.ObraNia.ChargingStation.Ocpp
{
    using Zenvibex.ObraNia.ChargingStation.Common.Dal;
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml;

    /// <summary>
    /// Class for serializing specific header elements with WCF
    /// </summary>
    class MessageHeaderSerializer : XmlObjectSerializer
    {
        #region Logger
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        #endregion

        /// <summary>
        /// Determines whether the current XML node represents the start of the object
        /// </summary>
        /// <param name="reader">XmlDictionaryReader</param>
        /// <returns>true if the current XML node represents the start of the object; otherwise, false.</returns>
        public override bool IsStartObject(System.Xml.XmlDictionaryReader reader)
        {
            // Reading is not supported, so this serializer can only write headers and cannot
            // deserialize incoming ones.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the content of an XML start element and converts the underlying XML data to an object
        /// </summary>
        /// <param name="reader">XmlDictionaryReader</param>
        /// <param name="verifyObjectName">true to verify that the name of the entity and the namespace of the entity are as expected; otherwise, false.</param>
        /// <returns>An object contains the deserialized version of the XML data</returns>
        public override object ReadObject(System.Xml.XmlDictionaryReader reader, bool verifyObjectName)
        {
            // Any attempt to read a header through this serializer throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes the end tag of an XML element
        /// </summary>
        /// <param name="writer">XmlDictionaryWriter</param>
        public override void WriteEndObject(System.Xml.XmlDictionaryWriter writer)
        {
            //do nothing
        }

        /// <summary>
        /// Writes the content of an XML element
        /// </summary>
        /// <param name="writer">XmlDictionaryWriter</param>
        /// <param name="graph">Element</param>
        public override void WriteObjectContent(System.Xml.XmlDictionaryWriter writer, object graph)
        {
            // The header value is written as plain text from ToString(), so a null graph throws
            // here. WriteStartObject and WriteEndObject write nothing, so the enclosing element
            // must come from the caller.
            writer.WriteString(graph.ToString());
        }

        /// <summary>
        /// Writes the start tag of an XML element result from serializing a graph according to a data contract
        /// </summary>
        /// <param name="writer">XmlDictionaryWriter</param>
        /// <param name="graph">Element</param>
        public override void WriteStartObject(System.Xml.XmlDictionaryWriter writer, object graph)
        {
            //do nothing
        }

    }

}
