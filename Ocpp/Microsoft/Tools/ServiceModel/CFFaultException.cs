namespace Microsoft.Tools.ServiceModel
{
    #region Namespaces 
    using System;
    using System.ServiceModel;
    #endregion

    /// <summary>
    /// Exception for Application Layer errors
    /// </summary>
    public class CFFaultException : CommunicationException
    {
        /// <summary>
        /// Error string
        /// </summary>
        string _faultMessage;

        /// <summary>
        /// Constructor that initialize exception object
        /// </summary>
        /// <param name="faultMessage">Error string</param>
        public CFFaultException(string faultMessage)
        {
            // The text is kept only in FaultMessage and is not passed to the base constructor, so
            // Message still shows the default CommunicationException text.
            _faultMessage = faultMessage;
        }

        /// <summary>
        /// Returns error string
        /// </summary>
        public string FaultMessage
        {
            get
            {
                return _faultMessage;
            }
        }
    }
}
