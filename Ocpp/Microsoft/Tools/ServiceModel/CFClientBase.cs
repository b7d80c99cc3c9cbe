namespace Microsoft.Tools.ServiceModel
{
    #region Namespaces
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Security;
    using System.Xml;
    using System.Xml.Serialization;
    #endregion

    /// <summary>
    /// Base class of the generated service clients: sends each request as one SOAP message through
    /// the binding's request channel, the request object serialised as the body with XmlSerializer,
    /// and reads the reply body the same way
    /// </summary>
    /// <typeparam name="TChannel">service contract</typeparam>
    public class CFClientBase<TChannel> where TChannel : class
    {
        #region Fields
        /// <summary>
        /// Binding: message version and transport
        /// </summary>
        private Binding _binding;
        /// <summary>
        /// Address of the service
        /// </summary>
        private EndpointAddress _remoteAddress;
        /// <summary>
        /// Parameters for building the channel factory
        /// </summary>
        private BindingParameterCollection _parameters = new BindingParameterCollection();
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="binding">binding used for every request</param>
        /// <param name="remoteAddress">address of the service</param>
        protected CFClientBase(Binding binding, EndpointAddress remoteAddress)
        {
            _binding = binding;
            _remoteAddress = remoteAddress;
        }

        #region Properties
        /// <summary>
        /// Address of the service
        /// </summary>
        protected EndpointAddress RemoteAddress
        {
            get
            {
                return _remoteAddress;
            }
        }

        /// <summary>
        /// Parameters handed to the channel factory (e.g. protection requirements)
        /// </summary>
        protected BindingParameterCollection Parameters
        {
            get
            {
                return _parameters;
            }
        }
        #endregion

        /// <summary>
        /// Description of one operation call
        /// </summary>
        protected class CFInvokeInfo
        {
            /// <summary>Action of the request</summary>
            public string Action;
            /// <summary>Action of the reply (not checked)</summary>
            public string ReplyAction;
            /// <summary>The request object is the body element</summary>
            public bool RequestIsWrapped;
            /// <summary>The reply body element is the response object</summary>
            public bool ResponseIsWrapped;
            /// <summary>Headers added to the request</summary>
            public IList<MessageHeader> Headers;
        }

        /// <summary>
        /// Sends the request and returns the reply's body; a SOAP fault throws CFFaultException
        /// </summary>
        /// <typeparam name="TRequest">request type, serialised as the body element</typeparam>
        /// <typeparam name="TResponse">response type, read from the reply's body element</typeparam>
        /// <param name="info">action and headers</param>
        /// <param name="request">request object</param>
        /// <returns>the response, or null for an empty reply</returns>
        protected TResponse Invoke<TRequest, TResponse>(CFInvokeInfo info, TRequest request)
        {
            Message message = Message.CreateMessage(_binding.MessageVersion, info.Action, new XmlSerializerBodyWriter(request, typeof(TRequest)));
            if (info.Headers != null)
            {
                foreach (MessageHeader header in info.Headers)
                {
                    message.Headers.Add(header);
                }
            }

            IChannelFactory<IRequestChannel> factory = _binding.BuildChannelFactory<IRequestChannel>(_parameters);
            factory.Open();
            try
            {
                IRequestChannel channel = factory.CreateChannel(_remoteAddress);
                channel.Open();
                Message reply = channel.Request(message);
                using (reply)
                {
                    if (reply.IsFault)
                    {
                        throw new CFFaultException(reply.GetReaderAtBodyContents().ReadOuterXml());
                    }
                    if (reply.IsEmpty)
                    {
                        return default(TResponse);
                    }
                    using (XmlDictionaryReader reader = reply.GetReaderAtBodyContents())
                    {
                        return (TResponse)new XmlSerializer(typeof(TResponse)).Deserialize(reader);
                    }
                }
            }
            finally
            {
                factory.Close();
            }
        }

        /// <summary>
        /// Whether the binding has message security
        /// </summary>
        /// <param name="binding">binding</param>
        /// <returns>true when the binding has a security element</returns>
        protected static bool IsSecureMessageBinding(Binding binding)
        {
            return binding.CreateBindingElements().Find<SecurityBindingElement>() != null;
        }

        /// <summary>
        /// Requires (or not) the whole body to be protected for an action ("*" for all)
        /// </summary>
        /// <param name="action">action or "*"</param>
        /// <param name="parts">signature or encryption parts</param>
        /// <param name="protection">true to protect the body</param>
        protected static void ApplyProtection(string action, ScopedMessagePartSpecification parts, bool protection)
        {
            MessagePartSpecification specification = protection ? new MessagePartSpecification(true) : MessagePartSpecification.NoParts;
            if (action == "*")
            {
                parts.AddParts(specification);
            }
            else
            {
                parts.AddParts(specification, action);
            }
        }

        /// <summary>
        /// Writes the request object as the message body with XmlSerializer
        /// </summary>
        private class XmlSerializerBodyWriter : BodyWriter
        {
            private object _body;
            private XmlSerializer _serializer;

            public XmlSerializerBodyWriter(object body, System.Type type) : base(true)
            {
                _body = body;
                _serializer = new XmlSerializer(type);
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add("", "");
                _serializer.Serialize(writer, _body, namespaces);
            }
        }
    }
}
