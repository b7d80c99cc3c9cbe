/*
 * Converts ISO 15118 response objects into XML and writes the document to a caller-supplied
 * stream. WriteSupportedAppProtocolRes writes the handshake response in the AppProtocol namespace.
 * WriteResponse wraps one of a fixed set of body types in a V2G_Message envelope, with a header
 * that carries the session ID as hex text. The body is built by a chain of type checks, and nested
 * structures are handed to overloaded GetXElement/GetXElements helpers. LINQ to XML skips null
 * content, so a helper that returns null leaves that element out. The static namespace fields and
 * the logger are the only shared state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.IEC15118.AppProtocol;
using Zenvibex.ObraNia.ChargingStation.IEC15118.Messages;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    internal static class XmlMessages
    {
        /// <summary>
        /// Message definition specific data. Definitions for V2G message elements that are exchanged between EVCC and SECC.
        /// </summary>
        public static XNamespace MsgDef = XNamespace.Get("urn:iso:15118:2:2010:MsgDef");
        /// <summary>
        /// Message content data. Definitions for V2G Message types.
        /// </summary>
        public static XNamespace MsgBody = XNamespace.Get("urn:iso:15118:2:2010:MsgBody");
        /// <summary>
        /// Industry standard electronic signature data. Definitions for XML Signatures
        /// </summary>
        public static XNamespace XmlSig = XNamespace.Get("http://www.w3.org/2000/09/xmldsig#");
        /// <summary>
        ///  Re-usable data type definitions. Data type definitions that are reused in several definitions of message types.
        /// </summary>
        public static XNamespace DataTypes = XNamespace.Get("urn:iso:15118:2:2010:MsgDataTypes");
        /// <summary>
        /// Message header specific data. Definitions for the V2G message header.
        /// </summary>
        public static XNamespace MsgHeader = XNamespace.Get("urn:iso:15118:2:2010:MsgHeader");
        /// <summary>
        /// XML Schemas instance
        /// </summary>
        public static XNamespace Xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");
        /// <summary>
        /// Application protocal namespace
        /// </summary>
        public static XNamespace AppProtocol = XNamespace.Get("urn:iso:15118:2:2010:AppProtocol");

        /// <summary>
        /// Used only by WriteResponse, to record an exception before it is rethrown.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Writes a handshake response document. The SchemaID element is added only when
        /// SchemaIDSpecified is true, because the null passed in the other case is ignored by the
        /// XElement constructor.
        /// </summary>
        internal static void WriteSupportedAppProtocolRes(Stream outputStream, supportedAppProtocolRes body)
        {
            // The xmlns attribute binds the AppProt prefix, so the elements are written as
            // AppProt:ResponseCode and so on rather than with a generated prefix.
            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(AppProtocol + "supportedAppProtocolRes",
                    new XAttribute(XNamespace.Xmlns + "AppProt", AppProtocol),
                    new XElement(AppProtocol + "ResponseCode", body.ResponseCode),
                    body.SchemaIDSpecified ? new XElement(AppProtocol + "SchemaID", body.SchemaID) : null
                )
            );

            // The document is saved to a string only to feed Debug.WriteLine. That call is
            // compiled only when DEBUG is defined, but the save itself runs in every build.
            var stringWriter = new StringWriter();
            doc.Save(stringWriter);
            Debug.WriteLine(stringWriter.GetStringBuilder().ToString());

            // Keeps the XML declaration and indents the output. The same settings are used by
            // WriteResponse.
            var settings = new XmlWriterSettings()
            {
                OmitXmlDeclaration = false,
                Indent = true
            };
            // Disposing the writer flushes it into outputStream. The stream stays open because
            // CloseOutput keeps its default of false.
            using (XmlWriter writer = XmlWriter.Create(outputStream, settings))
            {
                doc.Save(writer);
            }
        }

        /// <summary>
        /// Builds the body element named by responseTypeName in the MsgBody namespace, for example
        /// "SessionSetupRes", fills it according to the runtime type of bodyData, then wraps it in
        /// the envelope. Child elements appear in the same order as the Add calls, and every branch
        /// writes ResponseCode first. Any exception, including the one for unsupported types, is
        /// logged and then rethrown.
        /// </summary>
        public static void WriteResponse(Stream outputStream, byte[] sessionId, BodyBaseType bodyData, string responseTypeName)
        {
            try
            {
                // Created before the type checks so that each branch only has to add children to
                // it.
                XElement body = new XElement(MsgBody + responseTypeName);
                if (bodyData is SessionSetupResType)
                {
                    var obj = bodyData as SessionSetupResType;
                    // The EVSEID bytes are written as hex text through Utils.ToHexString, the same
                    // way the session ID is written in the header.
                    body.Add(
                        new XElement(MsgBody + "ResponseCode", obj.ResponseCode),
                        new XElement(MsgBody + "EVSEID", Utils.ToHexString(obj.EVSEID))
                    );
                }
                else if (bodyData is ServiceDiscoveryResType)
                {
                    var obj = bodyData as ServiceDiscoveryResType;
                    body.Add(new XElement(MsgBody + "ResponseCode", obj.ResponseCode));
                    // PaymentOptions and ChargeService are written only for an OK response. For
                    // any other response code the body holds nothing but ResponseCode.
                    if (obj.ResponseCode == responseCodeType.OK)
                    {
                        // Produces one DataTypes PaymentOption child for each entry, in array
                        // order, inside a single PaymentOptions element.
                        body.Add(new XElement(MsgBody + "PaymentOptions", obj.PaymentOptions.Select(po => new XElement(DataTypes + "PaymentOption", po))));
                        body.Add(new XElement(MsgBody + "ChargeService",
                            new XElement(DataTypes + "ServiceTag",
                                new XElement(DataTypes + "ServiceID", obj.ChargeService.ServiceTag.ServiceID),
                                new XElement(DataTypes + "ServiceName", obj.ChargeService.ServiceTag.ServiceName),
                                new XElement(DataTypes + "ServiceCategory", obj.ChargeService.ServiceTag.ServiceCategory)),
                            new XElement(DataTypes + "FreeService", obj.ChargeService.FreeService),
                            new XElement(DataTypes + "EnergyTransferType", obj.ChargeService.EnergyTransferType)
                        ));
                    }
                }
                else if (bodyData is ServicePaymentSelectionResType)
                {
                    var obj = bodyData as ServicePaymentSelectionResType;
                    body.Add(new XElement(MsgBody + "ResponseCode", obj.ResponseCode));
                }
                else if (bodyData is ContractAuthenticationResType)
                {
                    var obj = bodyData as ContractAuthenticationResType;
                    body.Add(new XElement(MsgBody + "ResponseCode", obj.ResponseCode));
                    body.Add(new XElement(MsgBody + "EVSEProcessing", obj.EVSEProcessing));
                }
                else if (bodyData is ChargeParameterDiscoveryResType)
                {
                    var obj = bodyData as ChargeParameterDiscoveryResType;
                    body.Add(new XElement(MsgBody + "ResponseCode", obj.ResponseCode));
                    body.Add(new XElement(MsgBody + "EVSEProcessing", obj.EVSEProcessing));
                    // Both helpers return an empty element when their input is null, so
                    // SAScheduleList and AC_EVSEChargeParameter always appear, possibly with no
                    // children.
                    body.Add(GetXElement(DataTypes, "SAScheduleList", obj.Item));
					body.Add(GetXElement(DataTypes, "AC_EVSEChargeParameter", obj.Item1));
                }
                else if (bodyData is PowerDeliveryResType)
                {
                    var obj = bodyData as PowerDeliveryResType;
                    body.Add(new XElement(MsgBody + "ResponseCode", obj.ResponseCode));
                    // When Item is null, the response carries only ResponseCode.
                    if (obj.Item != null)
                    {
                        var evseStatus = obj.Item as AC_EVSEStatusType;
                        body.Add(new XElement(DataTypes + "AC_EVSEStatus",
                            new XElement(DataTypes + "PowerSwitchClosed", evseStatus.PowerSwitchClosed),
                            new XElement(DataTypes + "RCD", evseStatus.RCD),
                            new XElement(DataTypes + "NotificationMaxDelay", evseStatus.NotificationMaxDelay),
                            new XElement(DataTypes + "EVSENotification", evseStatus.EVSENotification)
                        ));
                    }
                }
                else if (bodyData is ChargingStatusResType)
                {
                    var obj = bodyData as ChargingStatusResType;
                    body.Add(new XElement(MsgBody + "ResponseCode", obj.ResponseCode));
                    body.Add(new XElement(MsgBody + "EVSEID", Utils.ToHexString(obj.EVSEID)));
                    body.Add(new XElement(MsgBody + "SAScheduleTupleID", obj.SAScheduleTupleID));
                    // This helper returns null for a null value, so EVSEMaxCurrent is left out
                    // instead of being written empty.
                    body.Add(GetXElement(MsgBody, "EVSEMaxCurrent", obj.EVSEMaxCurrent));

                    if (obj.MeterInfo != null)
                    {
                        // MeterStatus and TMeter are included only when their Specified flags are
                        // set. MeterReading is left out when the helper returns null for it.
                        body.Add(new XElement(MsgBody + "MeterInfo",
                            new XElement(MsgBody + "MeterID", obj.MeterInfo.MeterID),
                            GetXElement(DataTypes, "MeterReading", obj.MeterInfo.MeterReading),
                            obj.MeterInfo.MeterStatusSpecified ? new XElement(MsgBody + "MeterStatus", obj.MeterInfo.MeterStatus) : null,
                            obj.MeterInfo.TMeterSpecified ? new XElement(MsgBody + "TMeter", obj.MeterInfo.TMeter) : null));
                    }
                    body.Add(new XElement(MsgBody + "ReceiptRequired", obj.ReceiptRequired));
                    // Left out entirely when AC_EVSEStatus is null.
                    body.Add(GetXElement(MsgBody, "AC_EVSEStatus", obj.AC_EVSEStatus));
                }
                else if (bodyData is SessionStopResType)
                {
                    var obj = bodyData as SessionStopResType;
                    body.Add(new XElement(MsgBody + "ResponseCode", obj.ResponseCode));
                }
                else
                {
                    // Reached for every body type that has no branch above. The catch block below
                    // logs the exception and rethrows it.
                    throw new NotImplementedException("XML serialization of type " + bodyData.GetType().FullName + " is not supported");
                }
                // The session ID uses the same hex conversion as EVSEID.
                var id = Utils.ToHexString(sessionId);
                // The xmlns attributes fix the prefixes v2gci_b, v2gci_d, v2gci_t, v2gci_h, xmlsig
                // and xsi, so the output uses these names instead of generated ones. Header comes
                // before Body inside V2G_Message.
                var doc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement(MsgDef + "V2G_Message",
                        new XAttribute(XNamespace.Xmlns + "v2gci_b", MsgBody),
                        new XAttribute(XNamespace.Xmlns + "xmlsig", XmlSig),
                        new XAttribute(XNamespace.Xmlns + "v2gci_d", MsgDef),
                        new XAttribute(XNamespace.Xmlns + "v2gci_t", DataTypes),
                        new XAttribute(XNamespace.Xmlns + "v2gci_h", MsgHeader),
                        new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                        new XElement(MsgDef + "Header",
                            new XElement(MsgHeader + "SessionID", id)),
                        new XElement(MsgDef + "Body", body)
                    ));

                var settings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = false,
                    Indent = true
                };
                // Writer disposal flushes the document into outputStream, just as in
                // WriteSupportedAppProtocolRes.
                using (XmlWriter writer = XmlWriter.Create(outputStream, settings))
                {
                    doc.Save(writer);
                }
            }
            catch(Exception ex)
            {
                // Logs with an empty message. The bare throw then rethrows the same exception with
                // its original stack trace.
                _log.ErrorException("", ex);
                throw;
            }
        }


        /// <summary>
        /// Returns null for a null status, so the caller leaves the element out. Otherwise it
        /// writes the four status fields. The container uses ns, but the children always use
        /// DataTypes.
        /// </summary>
        private static XElement GetXElement(XNamespace ns, string elementName, AC_EVSEStatusType evseStatus)
        {
            if (evseStatus == null) return null;

            return new XElement(ns + elementName,
                new XElement(DataTypes + "PowerSwitchClosed", evseStatus.PowerSwitchClosed),
                new XElement(DataTypes + "RCD", evseStatus.RCD),
                new XElement(DataTypes + "NotificationMaxDelay", evseStatus.NotificationMaxDelay),
                new XElement(DataTypes + "EVSENotification", evseStatus.EVSENotification)
            );
        }

        /// <summary>
        /// Always returns the container. It is empty when the parameter is null. Otherwise the
        /// parameter is read as the AC type, and its status and its three physical values are added
        /// as children. Any of those that is null is dropped, because the helpers return null for
        /// it.
        /// </summary>
        private static XElement GetXElement(XNamespace ns, string elementName, EVSEChargeParameterType evseChargeParameter)
        {
            var acChargeParameter = evseChargeParameter as AC_EVSEChargeParameterType;
            return evseChargeParameter == null ? new XElement(ns + elementName)
				: new XElement(ns + elementName,            
                    GetXElement(DataTypes, "AC_EVSEStatus", acChargeParameter.AC_EVSEStatus),
					GetXElement(DataTypes, "EVSEMaxCurrent", acChargeParameter.EVSEMaxCurrent),
					GetXElement(DataTypes, "EVSEMinCurrent", acChargeParameter.EVSEMinCurrent),
					GetXElement(DataTypes, "EVSEMaxVoltage", acChargeParameter.EVSEMaxVoltage));
        }

        /// <summary>
        /// Writes Multiplier and Value, and adds Unit only when UnitSpecified is true. For example,
        /// Multiplier -1 and Value 160 give two children, or three when a unit is set. A null input
        /// returns null, so no element is written.
        /// </summary>
        private static XElement GetXElement(XNamespace ns, string elementName, PhysicalValueType physicalValue)
        {
            if (physicalValue == null) return null;

            var xmlElement = new XElement(ns + elementName);
            xmlElement.Add(new XElement(DataTypes + "Multiplier", physicalValue.Multiplier));
            xmlElement.Add(new XElement(DataTypes + "Value", physicalValue.Value));
            if (physicalValue.UnitSpecified)
                xmlElement.Add(new XElement(DataTypes + "Unit", physicalValue.Unit));
            return xmlElement;
        }

        /// <summary>
        /// Returns an empty element when the schedule or its tuple array is null. Otherwise it adds
        /// one SAScheduleTuple child per array entry, in order. A null entry still produces an
        /// empty SAScheduleTuple, because the tuple helper returns an empty element rather than
        /// null.
        /// </summary>
        private static XElement GetXElement(XNamespace ns, string elementName, SASchedulesType saSchedulesType)
        {
            var xmlElement = new XElement(ns + elementName);
            if (saSchedulesType == null) return xmlElement;
            // The schedules object is read as a list, and its SAScheduleTuple array supplies the
            // children.
            var saScheduleList = saSchedulesType as SAScheduleListType;
            if (saScheduleList.SAScheduleTuple == null) return xmlElement;

            foreach (var tuple in saScheduleList.SAScheduleTuple)
            {
                xmlElement.Add(GetXElement(DataTypes, "SAScheduleTuple", tuple));
            }
            return xmlElement;
        }

        /// <summary>
        /// Writes the tuple ID and then PMaxSchedule, which holds its ID followed by one
        /// PMaxScheduleEntry per non-null entry. Each entry holds the interval, which is left out
        /// when it is not a relative interval, and then PMax.
        /// </summary>
        private static XElement GetXElement(XNamespace ns, string elementName, SAScheduleTupleType tuple)
        {
            var xmlElement = new XElement(ns + elementName);
            if (tuple == null) return xmlElement;

            xmlElement.Add(
                new XElement(DataTypes + "SAScheduleTupleID", tuple.SAScheduleTupleID),
                new XElement(DataTypes + "PMaxSchedule",
                            new XElement(DataTypes + "PMaxScheduleID", tuple.PMaxSchedule.PMaxScheduleID),
                            tuple.PMaxSchedule.PMaxScheduleEntry.Where(pMaxSchedule => pMaxSchedule != null)
                            .Select(pMaxSchedule => new XElement(DataTypes + "PMaxScheduleEntry",
                                GetXElement(DataTypes, "RelativeTimeInterval", pMaxSchedule.Item),
                                new XElement(DataTypes + "PMax", pMaxSchedule.PMax))))
            );

            // SalesTariff is optional; when present it is written after PMaxSchedule.
            if (tuple.SalesTariff != null)
                xmlElement.Add(new XElement(DataTypes + "SalesTariff",
                                    new XElement(DataTypes + "SalesTariffID", tuple.SalesTariff.SalesTariffID),
                                    new XElement(DataTypes + "SalesTariffDescription", tuple.SalesTariff.SalesTariffDescription),
                                    new XElement(DataTypes + "NumEPriceLevels", tuple.SalesTariff.NumEPriceLevels),
                                    GetXElements(tuple.SalesTariff.SalesTariffEntry)));

            return xmlElement;
        }

        /// <summary>
        /// Returns null for a null array, which adds no children to SalesTariff. Otherwise it skips
        /// null entries and yields SalesTariffEntry elements, each holding the interval,
        /// EPriceLevel and the consumption costs. The query is lazy, so the elements are built when
        /// the XElement constructor enumerates it.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<XElement> GetXElements(SalesTariffEntryType[] salesTariffEntries)
        {
            if (salesTariffEntries == null) return null;

            return salesTariffEntries.Where(salesTariff => salesTariff != null).Select(salesTariff => new XElement(DataTypes + "SalesTariffEntry",
                                    GetXElement(DataTypes, "RelativeTimeInterval", salesTariff.Item),
                                    new XElement(DataTypes + "EPriceLevel", salesTariff.EPriceLevel),
                                    GetXElements(salesTariff.ConsumptionCost)));
        }

        /// <summary>
        /// Works the same way for consumption costs: a null array gives null, null entries are
        /// skipped, and each element holds startValue followed by one Cost child for each non-null
        /// cost. A null Cost array adds no children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<XElement> GetXElements(ConsumptionCostType[] consumptionCosts)
        {
            if (consumptionCosts == null) return null;

            return consumptionCosts.Where(consumptionCost => consumptionCost != null).Select(consumptionCost => new XElement(DataTypes + "ConsumptionCost",
                                    new XElement(DataTypes + "startValue", consumptionCost.startValue),
                                    consumptionCost.Cost == null ? null : consumptionCost.Cost.Where(cost => cost != null)
                                    .Select(cost => GetXElement(DataTypes, "Cost", cost))));
        }

        /// <summary>
        /// Writes amount and costKind, and adds amountMultiplier only when
        /// amountMultiplierSpecified is set. A multiplier that is present therefore comes after
        /// costKind.
        /// </summary>
        private static XElement GetXElement(XNamespace ns, string elementName, CostType cost)
        {
            var xmlElement = new XElement(ns + elementName,
                new XElement(DataTypes + "amount", cost.amount),
                new XElement(DataTypes + "costKind", cost.costKind));
            if (cost.amountMultiplierSpecified)
                xmlElement.Add(new XElement(DataTypes + "amountMultiplier", cost.amountMultiplier));

            return xmlElement;
        }

        /// <summary>
        /// Only a RelativeTimeIntervalType is written. A null interval or any other interval
        /// subtype returns null, so no RelativeTimeInterval element appears. The start value is
        /// always written, and duration is added only when durationSpecified is true.
        /// </summary>
        private static XElement GetXElement(XNamespace ns, string elementName, IntervalType intervalType)
        {
            var timeInterval = intervalType as RelativeTimeIntervalType;
            if (timeInterval == null) return null;

            var xmlElement = new XElement(ns + elementName, new XElement(DataTypes + "start", timeInterval.start));
            if (timeInterval.durationSpecified)
                xmlElement.Add(new XElement(DataTypes + "duration", timeInterval.duration));
            return xmlElement;
        }
    }
}
