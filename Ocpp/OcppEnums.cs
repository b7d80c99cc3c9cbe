namespace Zenvibex.ObraNia.ChargingStation.Ocpp
{
    using System.Xml.Serialization;

    // Enumerations of OCPP 1.6 (SOAP), shared by the central system client and the charge point
    // service types. Member names are the wire values; a value with a dot or a dash carries [XmlEnum].
    // The first member is what a missing element reads as.

    #region Central system service

    /// <summary>Status of an id tag (OCPP 1.6 AuthorizationStatus)</summary>
    public enum AuthorizationStatus { Accepted, Blocked, Expired, Invalid, ConcurrentTx }

    /// <summary>Result of a boot notification (OCPP 1.6 RegistrationStatus)</summary>
    public enum RegistrationStatus { Accepted, Pending, Rejected }

    /// <summary>Why a transaction was stopped (OCPP 1.6 Reason)</summary>
    public enum Reason { EmergencyStop, EVDisconnected, HardReset, Local, Other, PowerLoss, Reboot, Remote, SoftReset, UnlockCommand, DeAuthorized }

    /// <summary>Status of a connector (OCPP 1.6 ChargePointStatus)</summary>
    public enum ChargePointStatus { Available, Preparing, Charging, SuspendedEVSE, SuspendedEV, Finishing, Reserved, Unavailable, Faulted }

    /// <summary>Error of a connector (OCPP 1.6 ChargePointErrorCode)</summary>
    public enum ChargePointErrorCode
    {
        ConnectorLockFailure, EVCommunicationError, GroundFailure, HighTemperature, InternalError, LocalListConflict, NoError, OtherError,
        OverCurrentFailure, OverVoltage, PowerMeterFailure, PowerSwitchFailure, ReaderFailure, ResetFailure, UnderVoltage, WeakSignal
    }

    /// <summary>Progress of a firmware update (OCPP 1.6 FirmwareStatus)</summary>
    public enum FirmwareStatus { Downloaded, DownloadFailed, Downloading, Idle, InstallationFailed, Installing, Installed }

    /// <summary>Progress of a diagnostics upload (OCPP 1.6 DiagnosticsStatus)</summary>
    public enum DiagnosticsStatus { Idle, Uploaded, UploadFailed, Uploading }

    /// <summary>Result of a data transfer (OCPP 1.6 DataTransferStatus)</summary>
    public enum DataTransferStatus { Accepted, Rejected, UnknownMessageId, UnknownVendorId }

    /// <summary>Why a value was sampled (OCPP 1.6 ReadingContext)</summary>
    public enum ReadingContext
    {
        [XmlEnum("Interruption.Begin")] InterruptionBegin,
        [XmlEnum("Interruption.End")] InterruptionEnd,
        Other,
        [XmlEnum("Sample.Clock")] SampleClock,
        [XmlEnum("Sample.Periodic")] SamplePeriodic,
        [XmlEnum("Transaction.Begin")] TransactionBegin,
        [XmlEnum("Transaction.End")] TransactionEnd,
        Trigger
    }

    /// <summary>Format of a sampled value (OCPP 1.6 ValueFormat)</summary>
    public enum ValueFormat { Raw, SignedData }

    /// <summary>What a sampled value measures (OCPP 1.6 Measurand)</summary>
    public enum Measurand
    {
        [XmlEnum("Current.Export")] CurrentExport,
        [XmlEnum("Current.Import")] CurrentImport,
        [XmlEnum("Current.Offered")] CurrentOffered,
        [XmlEnum("Energy.Active.Export.Register")] EnergyActiveExportRegister,
        [XmlEnum("Energy.Active.Import.Register")] EnergyActiveImportRegister,
        [XmlEnum("Energy.Reactive.Export.Register")] EnergyReactiveExportRegister,
        [XmlEnum("Energy.Reactive.Import.Register")] EnergyReactiveImportRegister,
        [XmlEnum("Energy.Active.Export.Interval")] EnergyActiveExportInterval,
        [XmlEnum("Energy.Active.Import.Interval")] EnergyActiveImportInterval,
        [XmlEnum("Energy.Reactive.Export.Interval")] EnergyReactiveExportInterval,
        [XmlEnum("Energy.Reactive.Import.Interval")] EnergyReactiveImportInterval,
        Frequency,
        [XmlEnum("Power.Active.Export")] PowerActiveExport,
        [XmlEnum("Power.Active.Import")] PowerActiveImport,
        [XmlEnum("Power.Factor")] PowerFactor,
        [XmlEnum("Power.Offered")] PowerOffered,
        [XmlEnum("Power.Reactive.Export")] PowerReactiveExport,
        [XmlEnum("Power.Reactive.Import")] PowerReactiveImport,
        RPM,
        SoC,
        Temperature,
        Voltage
    }

    /// <summary>Phase of a sampled value (OCPP 1.6 Phase)</summary>
    public enum Phase
    {
        L1, L2, L3, N,
        [XmlEnum("L1-N")] L1N,
        [XmlEnum("L2-N")] L2N,
        [XmlEnum("L3-N")] L3N,
        [XmlEnum("L1-L2")] L1L2,
        [XmlEnum("L2-L3")] L2L3,
        [XmlEnum("L3-L1")] L3L1
    }

    /// <summary>Where a value was sampled (OCPP 1.6 Location)</summary>
    public enum Location { Body, Cable, EV, Inlet, Outlet }

    /// <summary>Unit of a sampled value (OCPP 1.6 UnitOfMeasure)</summary>
    public enum UnitOfMeasure { Wh, kWh, varh, kvarh, W, kW, VA, kVA, var, kvar, A, V, K, Celsius, Fahrenheit, Percent }

    #endregion

    #region Smart charging

    /// <summary>Result of clearing charging profiles (OCPP 1.6 ClearChargingProfileStatus)</summary>
    public enum ClearChargingProfileStatus { Accepted, Unknown }

    /// <summary>Purpose of a charging profile (OCPP 1.6 ChargingProfilePurposeType)</summary>
    public enum ChargingProfilePurposeType { ChargePointMaxProfile, TxDefaultProfile, TxProfile }

    /// <summary>Kind of a charging profile (OCPP 1.6 ChargingProfileKindType)</summary>
    public enum ChargingProfileKindType { Absolute, Recurring, Relative }

    /// <summary>Recurrence of a charging profile (OCPP 1.6 RecurrencyKindType)</summary>
    public enum RecurrencyKindType { Daily, Weekly }

    /// <summary>Unit of a charging schedule (OCPP 1.6 ChargingRateUnitType)</summary>
    public enum ChargingRateUnitType { W, A }

    /// <summary>Result of setting a charging profile (OCPP 1.6 ChargingProfileStatus)</summary>
    public enum ChargingProfileStatus { Accepted, Rejected, NotSupported }

    #endregion

    #region Charge point service

    /// <summary>Result of a configuration change (OCPP 1.6 ConfigurationStatus)</summary>
    public enum ConfigurationStatusEnum { Accepted, Rejected, RebootRequired, NotSupported }

    /// <summary>Kind of reset (OCPP 1.6 ResetType)</summary>
    public enum ResetTypeEnum { Hard, Soft }

    /// <summary>Result of a reset request (OCPP 1.6 ResetStatus)</summary>
    public enum ResetStatusEnum { Accepted, Rejected }

    /// <summary>Result of a remote start or stop (OCPP 1.6 RemoteStartStopStatus)</summary>
    public enum RemoteStartStopStatusEnum { Accepted, Rejected }

    /// <summary>Result of unlocking a connector (OCPP 1.6 UnlockStatus)</summary>
    public enum UnlockStatus { Unlocked, UnlockFailed, NotSupported }

    #endregion
}
