namespace Zenvibex.ObraNia.ChargingStation.Ocpp.CentralSystemService1_6Client
{
    #region Namespaces
    using System.Text;
    using System.ServiceModel.Channels;
    using System.ServiceModel;
    using Zenvibex.ObraNia.ChargingStation.Common.Dal;
    #endregion

    /// <summary>
    /// Class for creating central system service client proxy
    /// </summary>
    public static class CentralSystemServiceClientFactory
    {
        /// <summary>
        /// Creates central system service client
        /// </summary>
        /// <param name="centralSystemServiceAddress">address endpoint of central system service</param>
        /// <param name="publicChargerIP">the address to be used from the Central System to contact this Charge Point. The IP address can be in IPv4 or IPv6 format</param>
        /// <param name="publicChargerPort">the port to be used from the Central System to contact this Charge Point</param>
        /// <returns>central system service client proxy</returns>
        public static CentralSystemService1_6Client Create(string centralSystemServiceAddress, string publicChargerIP, int publicChargerPort)
        {
            // The address must be an absolute URI string; a null or malformed one fails here,
            // before any binding is built.
            EndpointAddress address = new EndpointAddress(centralSystemServiceAddress);

            CustomBinding binding = new CustomBinding();
            // SOAP 1.2 with WS-Addressing 1.0 is needed so addressing headers are emitted. The
            // encoding element must precede the transport, because CustomBinding requires the
            // transport element last.
            binding.Elements.Add(new TextMessageEncodingBindingElement(MessageVersion.Soap12WSAddressing10, Encoding.UTF8));
            // This is plain HTTP transport with default settings, so no transport security is
            // configured here.
            binding.Elements.Add(new HttpTransportBindingElement());

            // _log is a static field declared further down; static initializers run before the
            // first call, so it is set by this point.
            _log.Debug("Creating CentralSystemService1_6Client with endpoint: {0} and public charger address {1}:{2}", address.ToString(), publicChargerIP, publicChargerPort);

            // The public IP and port are handed to the client so it can tell the central system
            // how to reach this charge point.
            return new CentralSystemService1_6Client(binding, address, publicChargerIP, publicChargerPort);
        }

        #region Logger
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        #endregion
    }

}
