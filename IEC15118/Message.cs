/*
 * Declares an internal list of message kinds that starts with None, and a public payload type
 * whose members carry explicit hexadecimal codes.
 */
namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    internal enum MessageType
    {
        None,
        SupportedAppProtocol,
        SessionSetup,
        ServiceDiscovery,
        ServiceDetailDescription,
        ServiceAndPaymentSelection,
        PaymentDetails,
        ContractAuthentication,
        CertificateInstallation,
        CertificateUpdate,
        ChargeParameterDiscovery,
        PowerDelivery,
        ChargingStatus,
        MeteringReceipt,
        SessionStop
    }

    /// <summary>
    /// Casting a number to this enum keeps a value that matches no member instead of failing.
    /// </summary>
    public enum V2GPayloadType
    {
        EXIEncodedV2GMessage = 0x8001,
        SDPRequestMessage = 0x9000,
        SDPResponseMessage = 0x9001,
        Undefined = 0xFFFF
    };
}
