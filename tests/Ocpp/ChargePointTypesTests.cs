namespace Zenvibex.ObraNia.ChargingStation.Tests
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using Xunit;
    using Zenvibex.ObraNia.ChargingStation.Ocpp.ChargePointService;

    /// <summary>The charge point service's types read and write the OCPP 1.6 message shapes.</summary>
    public class ChargePointTypesTests
    {
        private const string Cp = " xmlns='urn://Ocpp/Cp/2015/10/'>";

        /// <summary>
        /// A spec-shaped message is read and written back unchanged, so every element binds; a type with
        /// its own XmlRoot is read by it, the others under the operation's element name.
        /// </summary>
        [Theory]
        [InlineData(typeof(RemoteChangeConfigurationRequest), "<changeConfigurationRequest" + Cp + "<key>HeartbeatInterval</key><value>60</value></changeConfigurationRequest>")]
        [InlineData(typeof(RemoteChangeConfigurationResponse), "<changeConfigurationResponse" + Cp + "<status>RebootRequired</status></changeConfigurationResponse>")]
        [InlineData(typeof(RemoteGetConfigurationRequest), "<getConfigurationRequest" + Cp + "<key>A</key><key>B</key></getConfigurationRequest>")]
        [InlineData(typeof(RemoteGetConfigurationResponse), "<getConfigurationResponse" + Cp + "<configurationKey><key>A</key><readonly>true</readonly><value>1</value></configurationKey><unknownKey>B</unknownKey></getConfigurationResponse>")]
        [InlineData(typeof(RemoteResetRequest), "<resetRequest" + Cp + "<type>Soft</type></resetRequest>")]
        [InlineData(typeof(RemoteResetResponse), "<resetResponse" + Cp + "<status>Rejected</status></resetResponse>")]
        [InlineData(typeof(RemoteStartTransactionRequest), "<remoteStartTransactionRequest" + Cp + "<connectorId>2</connectorId><idTag>TAG</idTag></remoteStartTransactionRequest>")]
        [InlineData(typeof(RemoteStartTransactionRequest), "<remoteStartTransactionRequest" + Cp + "<idTag>TAG</idTag></remoteStartTransactionRequest>")]
        [InlineData(typeof(RemoteStartTransactionResponse), "<remoteStartTransactionResponse" + Cp + "<status>Rejected</status></remoteStartTransactionResponse>")]
        [InlineData(typeof(RemoteStopTransactionResponse), "<remoteStopTransactionResponse" + Cp + "<status>Rejected</status></remoteStopTransactionResponse>")]
        [InlineData(typeof(UnlockConnectorRequest), "<unlockConnectorRequest" + Cp + "<connectorId>1</connectorId></unlockConnectorRequest>")]
        [InlineData(typeof(UnlockConnectorResponse), "<unlockConnectorResponse" + Cp + "<status>UnlockFailed</status></unlockConnectorResponse>")]
        [InlineData(typeof(RemoteUpdateFirmwareRequest), "<updateFirmwareRequest" + Cp + "<location>ftp://fw/1.bin</location><retries>3</retries><retrieveDate>2026-12-14T08:00:00Z</retrieveDate><retryInterval>60</retryInterval></updateFirmwareRequest>")]
        [InlineData(typeof(RemoteUpdateFirmwareResponse), "<updateFirmwareResponse xmlns='urn://Ocpp/Cp/2015/10/' />")]
        [InlineData(typeof(RemoteGetDiagnosticsResponse), "<getDiagnosticsResponse" + Cp + "<fileName>diag.zip</fileName></getDiagnosticsResponse>")]
        [InlineData(typeof(ClearChargingProfileRequest), "<clearChargingProfileRequest" + Cp + "<id>4</id><connectorId>0</connectorId><chargingProfilePurpose>TxDefaultProfile</chargingProfilePurpose><stackLevel>2</stackLevel></clearChargingProfileRequest>")]
        [InlineData(typeof(ClearChargingProfileResponse), "<clearChargingProfileResponse" + Cp + "<status>Unknown</status></clearChargingProfileResponse>")]
        [InlineData(typeof(SetChargingProfileRequest), "<setChargingProfileRequest" + Cp + "<connectorId>1</connectorId><csChargingProfiles><chargingProfileId>5</chargingProfileId><transactionId>9</transactionId><stackLevel>1</stackLevel>" +
            "<chargingProfilePurpose>TxProfile</chargingProfilePurpose><chargingProfileKind>Recurring</chargingProfileKind><recurrencyKind>Daily</recurrencyKind><validFrom>2026-12-14T00:00:00Z</validFrom><validTo>2026-12-31T00:00:00Z</validTo>" +
            "<chargingSchedule><duration>3600</duration><startSchedule>2026-12-14T06:00:00Z</startSchedule><chargingRateUnit>A</chargingRateUnit><chargingSchedulePeriod><startPeriod>0</startPeriod><limit>16.5</limit><numberPhases>1</numberPhases></chargingSchedulePeriod>" +
            "<chargingSchedulePeriod><startPeriod>1800</startPeriod><limit>8</limit><numberPhases>3</numberPhases></chargingSchedulePeriod><minChargingRate>6</minChargingRate></chargingSchedule></csChargingProfiles></setChargingProfileRequest>")]
        [InlineData(typeof(SetChargingProfileResponse), "<setChargingProfileResponse" + Cp + "<status>NotSupported</status></setChargingProfileResponse>")]
        public void Message_ReadsAndWritesItsOcppShape(Type type, string xml)
        {
            XElement message = XElement.Parse(xml);
            XmlSerializer serializer = Attribute.IsDefined(type, typeof(XmlRootAttribute))
                ? new XmlSerializer(type)
                : new XmlSerializer(type, new XmlRootAttribute(message.Name.LocalName) { Namespace = message.Name.NamespaceName });
            object read = serializer.Deserialize(message.CreateReader());

            StringWriter written = new StringWriter();
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", message.Name.NamespaceName);
            using (XmlWriter writer = XmlWriter.Create(written, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                serializer.Serialize(writer, read, namespaces);
            }
            Assert.Equal(message.ToString(SaveOptions.DisableFormatting), XElement.Parse(written.ToString()).ToString(SaveOptions.DisableFormatting));
        }
    }
}
