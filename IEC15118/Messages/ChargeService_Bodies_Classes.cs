// ISO 15118-2 (2010 namespaces) message classes in the shape xsd.exe gives them, beside their enums in
// ChargeService_Bodies_Types.cs. Only the response bodies the station writes and the members XmlMessages
// and ServerState use are here; each choice member (Item, Item1) is typed as its abstract base.
namespace Zenvibex.ObraNia.ChargingStation.IEC15118.Messages {
    using System.Xml.Serialization;

    #region Message bodies (urn:iso:15118:2:2010:MsgBody)

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public abstract class BodyBaseType {
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public class SessionSetupResType : BodyBaseType {
        /// <summary>
        /// Element names come from the property names, and with no namespace of their own they take
        /// the class's MsgBody namespace. XmlSerializer writes members in declaration order, so
        /// moving a property here moves its element in the output. ResponseCode is a value type, so
        /// it is always written, even if it was never assigned.
        /// </summary>
        private responseCodeType responseCodeField;
        public responseCodeType ResponseCode { get { return this.responseCodeField; } set { this.responseCodeField = value; } }
        private byte[] eVSEIDField;
        /// <summary>
        /// hexBinary makes the serializer write the bytes as hex digits instead of its default
        /// base64, so { 0x0A, 0xFF } becomes "0AFF". A null array leaves the EVSEID element out
        /// entirely.
        /// </summary>
        [XmlElement(DataType="hexBinary")]
        public byte[] EVSEID { get { return this.eVSEIDField; } set { this.eVSEIDField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public class ServiceDiscoveryResType : BodyBaseType {
        private responseCodeType responseCodeField;
        public responseCodeType ResponseCode { get { return this.responseCodeField; } set { this.responseCodeField = value; } }
        private paymentOptionType[] paymentOptionsField;
        /// <summary>
        /// PaymentOptions becomes a wrapper element in MsgBody that holds one PaymentOption element
        /// per array entry, and those entries sit in MsgDataTypes. Two options give one
        /// PaymentOptions element with two PaymentOption children. IsNullable=false means a null
        /// entry gets no nil marker.
        /// </summary>
        [XmlArrayItem("PaymentOption", Namespace="urn:iso:15118:2:2010:MsgDataTypes", IsNullable=false)]
        public paymentOptionType[] PaymentOptions { get { return this.paymentOptionsField; } set { this.paymentOptionsField = value; } }
        /// <summary>
        /// ChargeService is typed concretely, so its element takes the property name in MsgBody.
        /// Its children take ServiceChargeType's MsgDataTypes namespace.
        /// </summary>
        private ServiceChargeType chargeServiceField;
        public ServiceChargeType ChargeService { get { return this.chargeServiceField; } set { this.chargeServiceField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public class ServicePaymentSelectionResType : BodyBaseType {
        /// <summary>
        /// The body carries only a response code, and because the enum field is a value type, the
        /// element is written for every instance.
        /// </summary>
        private responseCodeType responseCodeField;
        public responseCodeType ResponseCode { get { return this.responseCodeField; } set { this.responseCodeField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public class ContractAuthenticationResType : BodyBaseType {
        private responseCodeType responseCodeField;
        public responseCodeType ResponseCode { get { return this.responseCodeField; } set { this.responseCodeField = value; } }
        /// <summary>
        /// EVSEProcessing is a value type, so it appears in every serialized response whether or
        /// not it was set.
        /// </summary>
        private EVSEProcessingType eVSEProcessingField;
        public EVSEProcessingType EVSEProcessing { get { return this.eVSEProcessingField; } set { this.eVSEProcessingField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public class ChargeParameterDiscoveryResType : BodyBaseType {
        private responseCodeType responseCodeField;
        public responseCodeType ResponseCode { get { return this.responseCodeField; } set { this.responseCodeField = value; } }
        private EVSEProcessingType eVSEProcessingField;
        public EVSEProcessingType EVSEProcessing { get { return this.eVSEProcessingField; } set { this.eVSEProcessingField = value; } }
        /// <summary>
        /// Item is a choice member. The XmlElement mapping covers only SAScheduleListType, so the
        /// serializer emits an SAScheduleList element in MsgDataTypes when the value has that type
        /// and omits the element when it is null. Any other subclass of SASchedulesType has no
        /// mapping here, so serialization of it fails.
        /// </summary>
        private SASchedulesType itemField;
        [XmlElement("SAScheduleList", typeof(SAScheduleListType), Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
        public SASchedulesType Item { get { return this.itemField; } set { this.itemField = value; } }
        /// <summary>
        /// Item1 follows the same pattern: only an AC_EVSEChargeParameterType instance is written,
        /// as AC_EVSEChargeParameter in MsgDataTypes. Because Item is declared first,
        /// SAScheduleList always comes before it in the output.
        /// </summary>
        private EVSEChargeParameterType item1Field;
        [XmlElement("AC_EVSEChargeParameter", typeof(AC_EVSEChargeParameterType), Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
        public EVSEChargeParameterType Item1 { get { return this.item1Field; } set { this.item1Field = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public class PowerDeliveryResType : BodyBaseType {
        private responseCodeType responseCodeField;
        public responseCodeType ResponseCode { get { return this.responseCodeField; } set { this.responseCodeField = value; } }
        /// <summary>
        /// This is the same choice pattern: the status must be an AC_EVSEStatusType to be written
        /// as AC_EVSEStatus, and null drops the element.
        /// </summary>
        private EVSEStatusType itemField;
        [XmlElement("AC_EVSEStatus", typeof(AC_EVSEStatusType), Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
        public EVSEStatusType Item { get { return this.itemField; } set { this.itemField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public class ChargingStatusResType : BodyBaseType {
        private responseCodeType responseCodeField;
        public responseCodeType ResponseCode { get { return this.responseCodeField; } set { this.responseCodeField = value; } }
        private byte[] eVSEIDField;
        [XmlElement(DataType="hexBinary")]
        public byte[] EVSEID { get { return this.eVSEIDField; } set { this.eVSEIDField = value; } }
        /// <summary>
        /// SAScheduleTupleID is a short and, being a value type, is always written.
        /// </summary>
        private short sAScheduleTupleIDField;
        public short SAScheduleTupleID { get { return this.sAScheduleTupleIDField; } set { this.sAScheduleTupleIDField = value; } }
        /// <summary>
        /// If left null, EVSEMaxCurrent and MeterInfo are omitted from the output. ReceiptRequired
        /// below always appears as true or false.
        /// </summary>
        private PhysicalValueType eVSEMaxCurrentField;
        public PhysicalValueType EVSEMaxCurrent { get { return this.eVSEMaxCurrentField; } set { this.eVSEMaxCurrentField = value; } }
        private MeterInfoType meterInfoField;
        public MeterInfoType MeterInfo { get { return this.meterInfoField; } set { this.meterInfoField = value; } }
        private bool receiptRequiredField;
        public bool ReceiptRequired { get { return this.receiptRequiredField; } set { this.receiptRequiredField = value; } }
        /// <summary>
        /// AC_EVSEStatus is declared with its concrete type, not the abstract base, so no choice
        /// mapping is involved. The element takes the property's name in MsgBody.
        /// </summary>
        private AC_EVSEStatusType aC_EVSEStatusField;
        public AC_EVSEStatusType AC_EVSEStatus { get { return this.aC_EVSEStatusField; } set { this.aC_EVSEStatusField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgBody")]
    public class SessionStopResType : BodyBaseType {
        private responseCodeType responseCodeField;
        public responseCodeType ResponseCode { get { return this.responseCodeField; } set { this.responseCodeField = value; } }
    }

    #endregion

    #region Data types (urn:iso:15118:2:2010:MsgDataTypes)

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class ServiceChargeType {
        private ServiceTagType serviceTagField;
        /// <summary>
        /// ServiceTag nests its own elements, and it is omitted when null. FreeService always
        /// appears, defaulting to false.
        /// </summary>
        public ServiceTagType ServiceTag { get { return this.serviceTagField; } set { this.serviceTagField = value; } }
        private bool freeServiceField;
        public bool FreeService { get { return this.freeServiceField; } set { this.freeServiceField = value; } }
        private EVRequestedEnergyTransferType energyTransferTypeField;
        public EVRequestedEnergyTransferType EnergyTransferType { get { return this.energyTransferTypeField; } set { this.energyTransferTypeField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class ServiceTagType {
        private ushort serviceIDField;
        /// <summary>
        /// ServiceID is a ushort, so only 0 to 65535 can be written. A null ServiceName drops that
        /// element.
        /// </summary>
        public ushort ServiceID { get { return this.serviceIDField; } set { this.serviceIDField = value; } }
        private string serviceNameField;
        public string ServiceName { get { return this.serviceNameField; } set { this.serviceNameField = value; } }
        private serviceCategoryType serviceCategoryField;
        public serviceCategoryType ServiceCategory { get { return this.serviceCategoryField; } set { this.serviceCategoryField = value; } }
    }

    /// <remarks/>
    [XmlInclude(typeof(AC_EVSEStatusType))]
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public abstract class EVSEStatusType {
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class AC_EVSEStatusType : EVSEStatusType {
        /// <summary>
        /// Every member of this status is a value type, so each instance writes all four elements,
        /// including defaults such as false and 0.
        /// </summary>
        private bool powerSwitchClosedField;
        public bool PowerSwitchClosed { get { return this.powerSwitchClosedField; } set { this.powerSwitchClosedField = value; } }
        private bool rCDField;
        public bool RCD { get { return this.rCDField; } set { this.rCDField = value; } }
        private uint notificationMaxDelayField;
        public uint NotificationMaxDelay { get { return this.notificationMaxDelayField; } set { this.notificationMaxDelayField = value; } }
        private EVSENotificationType eVSENotificationField;
        public EVSENotificationType EVSENotification { get { return this.eVSENotificationField; } set { this.eVSENotificationField = value; } }
    }

    /// <remarks/>
    [XmlInclude(typeof(AC_EVSEChargeParameterType))]
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public abstract class EVSEChargeParameterType {
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class AC_EVSEChargeParameterType : EVSEChargeParameterType {
        /// <summary>
        /// The nested status and the three physical values are each written only when non-null, in
        /// the order declared here.
        /// </summary>
        private AC_EVSEStatusType aC_EVSEStatusField;
        public AC_EVSEStatusType AC_EVSEStatus { get { return this.aC_EVSEStatusField; } set { this.aC_EVSEStatusField = value; } }
        private PhysicalValueType eVSEMaxVoltageField;
        public PhysicalValueType EVSEMaxVoltage { get { return this.eVSEMaxVoltageField; } set { this.eVSEMaxVoltageField = value; } }
        private PhysicalValueType eVSEMaxCurrentField;
        public PhysicalValueType EVSEMaxCurrent { get { return this.eVSEMaxCurrentField; } set { this.eVSEMaxCurrentField = value; } }
        private PhysicalValueType eVSEMinCurrentField;
        public PhysicalValueType EVSEMinCurrent { get { return this.eVSEMinCurrentField; } set { this.eVSEMinCurrentField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class PhysicalValueType {
        /// <summary>
        /// In ISO 15118-2 the multiplier is a power-of-ten exponent. Value 320 with Multiplier -1
        /// stands for 32.0, and Value 16 with Multiplier 0 stands for 16. Value is a short, so
        /// before scaling it must stay within -32768 to 32767; larger quantities need a positive
        /// Multiplier.
        /// </summary>
        private sbyte multiplierField;
        public sbyte Multiplier { get { return this.multiplierField; } set { this.multiplierField = value; } }
        private unitSymbolType unitField;
        public unitSymbolType Unit { get { return this.unitField; } set { this.unitField = value; } }
        /// <summary>
        /// UnitSpecified controls Unit. The serializer writes the Unit element only when the flag
        /// is true, and it sets the flag when it reads a document that contains Unit. Setting Unit
        /// alone leaves the flag false, so Unit is dropped. XmlIgnore keeps the flag itself out of
        /// the XML.
        /// </summary>
        private bool unitFieldSpecified;
        [XmlIgnore()]
        public bool UnitSpecified { get { return this.unitFieldSpecified; } set { this.unitFieldSpecified = value; } }
        private short valueField;
        public short Value { get { return this.valueField; } set { this.valueField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class MeterInfoType {
        private string meterIDField;
        /// <summary>
        /// A null MeterID or MeterReading leaves that element out.
        /// </summary>
        public string MeterID { get { return this.meterIDField; } set { this.meterIDField = value; } }
        private PhysicalValueType meterReadingField;
        public PhysicalValueType MeterReading { get { return this.meterReadingField; } set { this.meterReadingField = value; } }
        private short meterStatusField;
        public short MeterStatus { get { return this.meterStatusField; } set { this.meterStatusField = value; } }
        /// <summary>
        /// This uses the same Specified pattern: MeterStatus and TMeter appear only when their
        /// flags are true. Without the flags, a MeterStatus of 0 and a TMeter of 0 are not written
        /// at all.
        /// </summary>
        private bool meterStatusFieldSpecified;
        [XmlIgnore()]
        public bool MeterStatusSpecified { get { return this.meterStatusFieldSpecified; } set { this.meterStatusFieldSpecified = value; } }
        private long tMeterField;
        public long TMeter { get { return this.tMeterField; } set { this.tMeterField = value; } }
        private bool tMeterFieldSpecified;
        [XmlIgnore()]
        public bool TMeterSpecified { get { return this.tMeterFieldSpecified; } set { this.tMeterFieldSpecified = value; } }
    }

    /// <remarks/>
    [XmlInclude(typeof(SAScheduleListType))]
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public abstract class SASchedulesType {
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class SAScheduleListType : SASchedulesType {
        /// <summary>
        /// XmlElement on an array, with no XmlArray attribute, flattens it. Each tuple becomes a
        /// sibling SAScheduleTuple element directly inside SAScheduleList, with no wrapper element,
        /// and a null or empty array writes none.
        /// </summary>
        private SAScheduleTupleType[] sAScheduleTupleField;
        [XmlElement("SAScheduleTuple")]
        public SAScheduleTupleType[] SAScheduleTuple { get { return this.sAScheduleTupleField; } set { this.sAScheduleTupleField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class SAScheduleTupleType {
        private short sAScheduleTupleIDField;
        public short SAScheduleTupleID { get { return this.sAScheduleTupleIDField; } set { this.sAScheduleTupleIDField = value; } }
        private PMaxScheduleType pMaxScheduleField;
        public PMaxScheduleType PMaxSchedule { get { return this.pMaxScheduleField; } set { this.pMaxScheduleField = value; } }
        /// <summary>
        /// SalesTariff is omitted when null, so a tuple can carry only its ID and PMaxSchedule.
        /// </summary>
        private SalesTariffType salesTariffField;
        public SalesTariffType SalesTariff { get { return this.salesTariffField; } set { this.salesTariffField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class PMaxScheduleType {
        private short pMaxScheduleIDField;
        public short PMaxScheduleID { get { return this.pMaxScheduleIDField; } set { this.pMaxScheduleIDField = value; } }
        private PMaxScheduleEntryType[] pMaxScheduleEntryField;
        /// <summary>
        /// The entries are flattened the same way: three entries give three consecutive
        /// PMaxScheduleEntry elements after PMaxScheduleID.
        /// </summary>
        [XmlElement("PMaxScheduleEntry")]
        public PMaxScheduleEntryType[] PMaxScheduleEntry { get { return this.pMaxScheduleEntryField; } set { this.pMaxScheduleEntryField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class PMaxScheduleEntryType {
        /// <summary>
        /// Only a RelativeTimeIntervalType is mapped for this choice. With no namespace given in
        /// the attribute, the RelativeTimeInterval element takes the declaring class's MsgDataTypes
        /// namespace.
        /// </summary>
        private IntervalType itemField;
        [XmlElement("RelativeTimeInterval", typeof(RelativeTimeIntervalType))]
        public IntervalType Item { get { return this.itemField; } set { this.itemField = value; } }
        /// <summary>
        /// PMax is a plain short, not a PhysicalValueType, so it carries no unit or multiplier.
        /// </summary>
        private short pMaxField;
        public short PMax { get { return this.pMaxField; } set { this.pMaxField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class SalesTariffType {
        private short salesTariffIDField;
        public short SalesTariffID { get { return this.salesTariffIDField; } set { this.salesTariffIDField = value; } }
        private string salesTariffDescriptionField;
        public string SalesTariffDescription { get { return this.salesTariffDescriptionField; } set { this.salesTariffDescriptionField = value; } }
        private byte numEPriceLevelsField;
        /// <summary>
        /// NumEPriceLevels is a byte, and so is each entry's EPriceLevel, which limits both to the
        /// range 0 to 255.
        /// </summary>
        public byte NumEPriceLevels { get { return this.numEPriceLevelsField; } set { this.numEPriceLevelsField = value; } }
        private SalesTariffEntryType[] salesTariffEntryField;
        /// <summary>
        /// Tariff entries are written as repeated SalesTariffEntry elements after the three scalar
        /// members, and a null array writes none.
        /// </summary>
        [XmlElement("SalesTariffEntry")]
        public SalesTariffEntryType[] SalesTariffEntry { get { return this.salesTariffEntryField; } set { this.salesTariffEntryField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class SalesTariffEntryType {
        private IntervalType itemField;
        /// <summary>
        /// This is the same interval choice as in PMaxScheduleEntryType: only a
        /// RelativeTimeIntervalType is written, and null omits it.
        /// </summary>
        [XmlElement("RelativeTimeInterval", typeof(RelativeTimeIntervalType))]
        public IntervalType Item { get { return this.itemField; } set { this.itemField = value; } }
        private byte ePriceLevelField;
        public byte EPriceLevel { get { return this.ePriceLevelField; } set { this.ePriceLevelField = value; } }
        private ConsumptionCostType[] consumptionCostField;
        /// <summary>
        /// Consumption costs are flattened into repeated ConsumptionCost elements following
        /// EPriceLevel.
        /// </summary>
        [XmlElement("ConsumptionCost")]
        public ConsumptionCostType[] ConsumptionCost { get { return this.consumptionCostField; } set { this.consumptionCostField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class ConsumptionCostType {
        private uint startValueField;
        /// <summary>
        /// The lowercase property names become lowercase element names such as startValue. Renaming
        /// a property to PascalCase without adding an XmlElement name would change the XML it
        /// produces.
        /// </summary>
        public uint startValue { get { return this.startValueField; } set { this.startValueField = value; } }
        private CostType[] costField;
        [XmlElement("Cost")]
        public CostType[] Cost { get { return this.costField; } set { this.costField = value; } }
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class CostType {
        private costKindType costKindField;
        /// <summary>
        /// costKind and amount are value types and always appear.
        /// </summary>
        public costKindType costKind { get { return this.costKindField; } set { this.costKindField = value; } }
        private uint amountField;
        public uint amount { get { return this.amountField; } set { this.amountField = value; } }
        private sbyte amountMultiplierField;
        public sbyte amountMultiplier { get { return this.amountMultiplierField; } set { this.amountMultiplierField = value; } }
        /// <summary>
        /// amountMultiplier is written only when this flag is true. For example, amount 25 with the
        /// flag left false serializes without any amountMultiplier element.
        /// </summary>
        private bool amountMultiplierFieldSpecified;
        [XmlIgnore()]
        public bool amountMultiplierSpecified { get { return this.amountMultiplierFieldSpecified; } set { this.amountMultiplierFieldSpecified = value; } }
    }

    /// <remarks/>
    [XmlInclude(typeof(RelativeTimeIntervalType))]
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public abstract class IntervalType {
    }

    /// <remarks/>
    [XmlType(Namespace="urn:iso:15118:2:2010:MsgDataTypes")]
    public class RelativeTimeIntervalType : IntervalType {
        private uint startField;
        /// <summary>
        /// start is always written, but duration is written only when durationSpecified is true.
        /// With start 0 and duration 3600, setting the flag writes both elements, while leaving it
        /// false writes only start.
        /// </summary>
        public uint start { get { return this.startField; } set { this.startField = value; } }
        private uint durationField;
        public uint duration { get { return this.durationField; } set { this.durationField = value; } }
        private bool durationFieldSpecified;
        [XmlIgnore()]
        public bool durationSpecified { get { return this.durationFieldSpecified; } set { this.durationFieldSpecified = value; } }
    }

    #endregion
}
