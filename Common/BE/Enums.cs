namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// The charging spot's status, as the station reports it and shows it on the lights.
    /// </summary>
    public enum ChargingStatusEnum
    {
        Available,
        Preparing,
        Charging,
        ChargingOnSchedule,
        SuspendedEVSE,
        Finishing,
        Reserved,
        ConnectorLocked,
        OutOfService,
        Faulted,
        Fault
    }

    /// <summary>
    /// The RFID cards a reader accepts. The readers name the same two kinds differently
    /// (RFID is a Mifare card, Petrol a petrol card), so those names are aliases.
    /// </summary>
    public enum RfidCardType
    {
        Mifare = 0,
        PetrolCard = 1,
        RFID = Mifare,
        Petrol = PetrolCard
    }

    /// <summary>
    /// The kinds of events sent to the monitoring center.
    /// </summary>
    public enum EventType
    {
        ErrorWhileStartingStation,
        ErrorWhileSettingConfiguration,
        ModbusException,
        IOController,
        IOController_ChargingSpotOccupied,
        IOController_ChargingSpotFree,
        DecreaseOfMaxPowerStarted,
        DecreaseOfMaxPowerFinished,
        MeterOFF,
        Meter_Failure,
        MeterReadingProblem,
        Software_Condition
    }

    /// <summary>
    /// The contactor feedback state of a socket, as the socket controller reports it.
    /// </summary>
    public enum FeedbackStateEnum
    {
        NoFeedback = 0,
        Feedback = 1,
        FeedbackOperationMode = 2
    }

    /// <summary>
    /// The state of a software installation. NAMESTITEV: an installation is pending.
    /// </summary>
    public enum SwInstallationStatusEnum
    {
        NI_NAMESTITVE,
        NAMESTITEV
    }
}
