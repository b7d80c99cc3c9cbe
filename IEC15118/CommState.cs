/*
 * Tracks the last accepted message of a charging-communication session and rejects any message
 * type that may not follow it. SetNewMessageReceived checks the pair of previous and new type
 * against a fixed table and advances the state only when the pair is allowed, so a rejected
 * message leaves the state unchanged. Reset returns to the start, where only SupportedAppProtocol
 * is accepted. Each instance keeps its own state, while the logger is shared by all instances.
 */
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;


namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    internal class CommState
    {
        #region Private fields

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Starts at None and only ever holds a type that was accepted, so it is the anchor for the
        /// next check.
        /// </summary>
        private MessageType _lastMessageReceived = MessageType.None;

        #endregion

        #region Public methods
        /// <summary>
        /// Needed before a new sequence can begin, because after SessionStop no message is accepted
        /// until this runs.
        /// </summary>
        public void Reset()
        {
            _lastMessageReceived = MessageType.None;
        }

        /// <summary>
        /// Checks if this message type can follow the previously received message.
        /// </summary>
        /// <param name="newMessage"></param>
        /// <returns></returns>
        public bool SetNewMessageReceived(MessageType newMessage)
        {
            // Starts as false, so any pair not matched below is rejected.
            bool isValid = false;

            // For example, after ServiceDiscovery a ServiceAndPaymentSelection is accepted and
            // becomes the state, while a second SessionSetup is rejected and the state stays
            // ServiceDiscovery.
            switch (_lastMessageReceived)
            {
                case MessageType.None:
                    if (newMessage == MessageType.SupportedAppProtocol)
                        isValid = true;
                    break;
                case MessageType.SupportedAppProtocol:
                    if (newMessage == MessageType.SessionSetup)
                        isValid = true;
                    break;
                case MessageType.SessionSetup:
                    if (newMessage == MessageType.ServiceDiscovery)
                        isValid = true;
                    break;
                case MessageType.ServiceDiscovery:
                    if (newMessage == MessageType.ServiceDetailDescription ||
                        newMessage == MessageType.ServiceAndPaymentSelection)
                        isValid = true;
                    break;
                // Detail requests may repeat, so this type may follow itself before selection.
                case MessageType.ServiceDetailDescription:
                    if (newMessage == MessageType.ServiceDetailDescription ||
                        newMessage == MessageType.ServiceAndPaymentSelection)
                        isValid = true;
                    break;
                // Selection leads straight to ContractAuthentication or goes through
                // PaymentDetails or one of the certificate messages first.
                case MessageType.ServiceAndPaymentSelection:
                    if (newMessage == MessageType.PaymentDetails ||
                        newMessage == MessageType.ContractAuthentication ||
                        newMessage == MessageType.CertificateInstallation ||
                        newMessage == MessageType.CertificateUpdate)
                        isValid = true;
                    break;
                case MessageType.PaymentDetails:
                    if (newMessage == MessageType.ContractAuthentication)
                        isValid = true;
                    break;
                case MessageType.ContractAuthentication:
                    if (newMessage == MessageType.ContractAuthentication ||
                        newMessage == MessageType.ChargeParameterDiscovery)
                        isValid = true;
                    break;
                // Both certificate messages lead back to PaymentDetails, after which only
                // ContractAuthentication follows.
                case MessageType.CertificateInstallation:
                    if (newMessage == MessageType.PaymentDetails)
                        isValid = true;
                    break;
                case MessageType.CertificateUpdate:
                    if (newMessage == MessageType.PaymentDetails)
                        isValid = true;
                    break;
                case MessageType.ChargeParameterDiscovery:
                    if (newMessage == MessageType.ChargeParameterDiscovery ||
                        newMessage == MessageType.PowerDelivery)
                        isValid = true;
                    break;
                case MessageType.PowerDelivery:
                    if (newMessage == MessageType.ChargingStatus ||
                        newMessage == MessageType.SessionStop)
                        isValid = true;
                    break;
                // Status, receipt, power delivery and parameter discovery may alternate here until
                // SessionStop ends the loop.
                case MessageType.ChargingStatus:
                    if (newMessage == MessageType.MeteringReceipt ||
                        newMessage == MessageType.ChargingStatus ||
                        newMessage == MessageType.PowerDelivery ||
                        newMessage == MessageType.ChargeParameterDiscovery ||
                        newMessage == MessageType.SessionStop)
                        isValid = true;
                    break;
                case MessageType.MeteringReceipt:
                    if (newMessage == MessageType.ChargingStatus ||
                        newMessage == MessageType.PowerDelivery ||
                        newMessage == MessageType.ChargeParameterDiscovery)
                        isValid = true;
                    break;
                // Reached when the state is SessionStop, the only accepted type without a case
                // here, so every message after it is rejected.
                default:
                    _log.Info("Communication sequence error: message " + _lastMessageReceived + " cannot be followed by " + newMessage);
                    break;
            }

            if (!isValid)
            {
                _log.Debug("INVALID message sequence: before: {0} after: {1}", _lastMessageReceived, newMessage);
            }

            // Advancing only on success means a bad message cannot shift the sequence; the caller
            // decides what to do with false.
            if (isValid)
            {
                _lastMessageReceived = newMessage;
            }

            return isValid;
        }
        #endregion

    }

}
