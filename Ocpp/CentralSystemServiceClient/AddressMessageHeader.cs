using System.ServiceModel.Channels;
using System.Xml;
using System.Runtime.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemServiceClient
{
    /// <summary>
    /// Class for address headers, which will be included in service request messages 
    /// </summary>
    internal class AddressMessageHeader : MessageHeader
    {
        /// <summary>
        /// WSAddressing namespace
        /// </summary>
        private const string WsAddressingNs = "http://www.w3.org/2005/08/addressing";

        /// <summary>
        /// Header name
        /// </summary>
        string _name;
        /// <summary>
        /// Header namespace
        /// </summary>
        string _ns;
        /// <summary>
        /// Header value
        /// </summary>
        string _address;
        /// <summary>
        /// Header serializer
        /// </summary>
        XmlObjectSerializer _serializer;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">header name</param>
        /// <param name="ns">header namespace</param>
        /// <param name="address">header value</param>
        /// <param name="serializer">header serializer</param>
        public AddressMessageHeader(string name, string ns, string address, XmlObjectSerializer serializer)
        {
            // Values are stored exactly as given, and nothing is validated here. Name and
            // Namespace come straight from these fields.
            _name = name;
            _ns = ns;
            _address = address;
            _serializer = serializer;
        }

        #region Logger
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        #endregion

        /// <summary>
        /// overrides default WCF method to include the address header
        /// </summary>
        /// <param name="writer">message writer used by WCF to store message contracts</param>
        /// <param name="messageVersion">message version used by WCF</param>
        protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
        {
            // The value is always wrapped in a WS-Addressing Address element, whatever Name is.
            // The header becomes <Name><Address>value</Address></Name>, e.g. an endpoint-reference
            // header that carries this charge point's address.
            writer.WriteElementString("Address", WsAddressingNs, _address);
        }

        /// <summary>
        /// Message header name
        /// </summary>
        public override string Name
        {
            // WCF uses Name and Namespace for the outer header element around the contents written
            // above. Changing them changes the header that the central system looks for.
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Message header namespace
        /// </summary>
        public override string Namespace
        {
            get
            {
                return _ns;
            }
        }
    }
}
