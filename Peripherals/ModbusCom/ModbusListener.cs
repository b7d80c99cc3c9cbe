/*
 * Polls an IO controller over Modbus on a timer that rearms itself, and turns each 21-register
 * reply into station state. That state covers the digital inputs (parking, power decrease,
 * protection tripping), each socket's meter current with over-current timing, and IEC flag and
 * feedback changes, which go out as callbacks queued on the thread pool. A single instance comes
 * from Create and is configured through the Add methods while still initializing.
 * InitializationComplete and then Start must follow, in that order, before Timer_Tick does any
 * work. Timer_Tick is the only writer of most fields, and other threads read them through the
 * getters. _lockMyState guards the lifecycle state and the registrations, and _lockTimer guards
 * the timer and the reentry flag.
 */
using System;
using System.Threading;
using System.IO;
using System.Diagnostics;

using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// One instance per process, built through Create. The private constructor leaves the timer
    /// disabled until Start.
    /// </summary>
    public class ModbusListener
    {
        /// <summary>
        /// Due time used to rearm the timer when a tick finishes, so ticks are spaced 900 ms from
        /// the end of the previous tick rather than run on a fixed period.
        /// </summary>
        private const int TimerInterval = 900; // non-zero in milliseconds
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Largest gap in ms between two IO controller reads since the last WriteStatistics. It is
        /// written under _lockModbusListenerExecutionsSinceLastReport, and WriteStatistics resets
        /// it under the same lock.
        /// </summary>
        private int _longestPause = 0;
        /// <summary>
        /// A tick longer than this many ms is counted as too long and logs a warning. Ten times
        /// this value, 6000 ms, turns the warning into an error with a queued IOController event.
        /// </summary>
        private const int NormalExecutionLimit = 600;
        /// <summary>
        /// Only affects logging: a pause between reads longer than this is warned about, but it
        /// still counts toward _longestPause either way.
        /// </summary>
        private const int NormalPauseLimit = 1500;
        /// <summary>
        /// How long a reconnected IEC controller must stay in Reconnected_FlagsStabilizing before
        /// its flags are accepted. _iecFlagsStabilizingWatch measures it, starting from the second
        /// good read after a failure.
        /// </summary>
        private const int IecFlagsStabilizingTimeout = 5000; // ms
        /// <summary>Stop charging if over 110% of allowed max current for this time in ms.</summary>
        private const int MaximumTimeOver110Percent = 98 * 1000;
        /// <summary>Stop charging if over 120% of allowed max current for this time in ms.</summary>
        private const int MaximumTimeOver120Percent = 8 * 1000;
        /// <summary>
        /// Byte offset in the IO controller reply where the two IEC flag bytes start. They are
        /// combined into one short whose low eight bits belong to socket 0 and whose high eight
        /// bits belong to socket 1.
        /// </summary>
        private const int IecFlagsIdx = 4;
        /// <summary>
        /// Byte offset of the two feedback bytes, one per socket. They are used when feedback is
        /// not carried as a single IEC flag bit.
        /// </summary>
        private const int IecFeedbackIdx = 40;
        /// <summary>
        /// A meter that has gone longer than this without a good current queues one
        /// MeterReadingProblem event and moves from OK to ShortTimeBadReadings.
        /// </summary>
        private const int BadCurrentReadingShortTimeLimit = 5 * 1000;
        /// <summary>
        /// Past this limit, LastCurrent is cleared, the socket's error callback is queued and the
        /// meter enters LongTimeBadReadings.
        /// </summary>
        private const int BadCurrentReadingLongTimeLimit = 30 * 1000;
        /// <summary>
        /// Period of the timer, both while a tick runs and after it ends. It is a backstop, so a
        /// callback still arrives even if a tick does not rearm the timer.
        /// </summary>
        private const int MaximumTimerDelay = 10000;
                
        /// <summary>
        /// Test sequence. Each tick that finds one of the first five values overrides the IEC
        /// reading, then moves on to the next value, ending at NoFaking.
        /// </summary>
        public enum FakingIecProblemsEnum { BadReading, SlaveReset, UnstableReading, StableReading, StableReading2, NoFaking };
        /// <summary>
        /// Values are bit positions within each socket's eight-bit IEC block. AddIECFlag adds 8 for
        /// socket 1, so Error on socket 1 is bit 12. Positions 5 and 7 have no name here.
        /// </summary>
        public enum IECFlagType { PluggedInStation = 0, PluggedInCar = 1, CarReady = 2,
            Feedback = 3, Error = 4, AdcError = 6 }
        /// <summary>
        /// Registration of one IEC flag. It holds the callback, which is queued with the flag's new
        /// bool value, and the flag type, which Timer_Tick uses to update per-socket state such as
        /// CarReady and PluggedInCar.
        /// </summary>
        private class IECFlagData
        {
            public byte lastValue = 0;
            public WaitCallback MethodToCall = null;
            public IECFlagType FlagType = IECFlagType.Error;
            public IECFlagData(WaitCallback methodToCall, IECFlagType flagType)
            {
                MethodToCall = methodToCall;
                FlagType = flagType;
            }
        }
        /// <summary>
        /// Per-source read and error counters. Timer_Tick adds IEC health into slot 1 and the two
        /// meters' health into slots 3 and 4.
        /// </summary>
        private class Stats
        {
            public int Readings = 0;
            public int Errors = 0;
        }

        public class IecReconnectEventArgs : EventArgs
        {
            private byte _flagsBeforeReset;
            public byte FlagsBeforeReset
            {
                get { return _flagsBeforeReset; }
                set { _flagsBeforeReset = value; }
            }

            private byte _flagsAfterReset;
            public byte FlagsAfterReset
            {
                get { return _flagsAfterReset; }
                set { _flagsAfterReset = value; }
            }
        }

        /// <summary>
        /// State object passed to the IEC reset callbacks. It holds one socket's eight flag bits as
        /// last seen during normal reading, and as read on the tick the reconnected controller's
        /// flags were accepted.
        /// </summary>
        public class IecResetParameters
        {
            public byte FlagsBeforeReset;
            public byte FlagsAfterReset;
        }

        /// <summary>
        /// Per-socket meter registration, plus the state Timer_Tick carries between ticks: the last
        /// current, the time since a good current, the over-current stopwatches and the car flags
        /// derived from IEC bits.
        /// </summary>
        private class MeterManagerData
        {
            public IMeterReadingManager MeterReadingManager;
            public WaitCallback OnCurrentTooHighMethod = null;
            public WaitCallback OnErrorMethod = null;
            public string SocketCode;
            public int SocketIdx;
            public bool EnableMaxCurrentChecking;
            public float OwnUsageA;
            public int OwnUsagePhase;
            public bool IsDlmsMeter;
            public bool IsChargingPowerThreePhase;
            public SocketControllerStates SocketControllerStates;
            public bool IsCarReady;
            public bool IsCableInCar;
            /// <summary>
            /// Null before the first good reading and again after LongTimeBadReadings. GetCurrent
            /// returns it as is.
            /// </summary>
            public float? LastCurrent = null;
            /// <summary>
            /// Runs from the last good current onward. While reading is disabled it is reset and
            /// stopped, so the 5 s and 30 s counts start afresh when reading resumes.
            /// </summary>
            public Stopwatch LastNonNullCurrent = new Stopwatch();
            public CarPhasesEnum LastCarActualPhases = CarPhasesEnum.Unknown;
            /// <summary>
            /// Runs only while the current ratio stays above 1.2. It is stopped without a reset, so
            /// the next time the ratio goes over, the watch is not running and is reset and
            /// restarted from zero.
            /// </summary>
            public Stopwatch CurrentOver120PercentSince = new Stopwatch();
            public Stopwatch CurrentOver110PercentSince = new Stopwatch();
            /// <summary>
            /// Set by SetMaximumAllowedCurrent. A value of 0 turns off meter reading for the
            /// socket, and Timer_Tick itself sets 0 after it requests an over-current stop.
            /// </summary>
            public ushort MaximumAllowedCurrent = 0;
            public MeterReadingState ReadingState = MeterReadingState.OK;
            public bool IsCableInStation = false;
            public MeterManagerData(IMeterReadingManager oMgr, string socketCode, int socketIdx,
                WaitCallback onCurrentTooHighMethod, WaitCallback onErrorMethod, bool enableMaxCurrentChecking, 
                float ownUsageA, int ownUsagePhase, bool isDlmsMeter, bool isChargingPowerThreePhase,
                SocketControllerStates socketControllerStates)
            {
                this.MeterReadingManager = oMgr;
                this.OnCurrentTooHighMethod = onCurrentTooHighMethod;
                this.OnErrorMethod = onErrorMethod;
                this.SocketCode = socketCode;
                this.SocketIdx = socketIdx;
                this.EnableMaxCurrentChecking = enableMaxCurrentChecking;
                this.OwnUsageA = ownUsageA;
                this.OwnUsagePhase = ownUsagePhase;
                this.IsDlmsMeter = isDlmsMeter;
                this.IsChargingPowerThreePhase = isChargingPowerThreePhase;
                this.IsCarReady = false;
                this.IsCableInCar = false;
                this.SocketControllerStates = socketControllerStates;
            }
        }
        /// <summary>
        /// IEC reading memory kept across ticks. OldReading is the last reading whose changes were
        /// handled. OldReadingForIecReconnect is updated only during normal reading, so after a
        /// failure it still holds the flags from before it.
        /// </summary>
        private class IECReadingStatus
        {
            public byte[] OldFeedbackArray = new byte[2];
            public short OldReading = 0;
            public short OldReadingForIecReconnect = 0;
            public int FailedAttemptsAtReadingFlags = 0;
            public bool WasIecRestarted = false;
            public IECReadingStatusEnum Status = IECReadingStatusEnum.BeforeReading;
        }
        /// <summary>
        /// Reconnection steps after failed IEC reads: BadReadings, Reconnected,
        /// Reconnected_FlagsStabilizing, ResumingPreviousState, then NormalReading. Each good tick
        /// advances one step, except the stabilizing state, which waits 5 s.
        /// </summary>
        private enum IECReadingStatusEnum
        {
            BeforeReading,
            NormalReading,
            BadReadings,
            Reconnected,
            Reconnected_FlagsStabilizing,
            ResumingPreviousState
        }
        /// <summary>
        /// OK becomes ShortTimeBadReadings after 5 s without a good current, and
        /// LongTimeBadReadings after 30 s. Any good current returns the state to OK.
        /// </summary>
        private enum MeterReadingState { OK, ShortTimeBadReadings, LongTimeBadReadings };

        private Modbus _modbus = null;

        /// <summary>
        /// Registration is only allowed in IsInitializing, Start only from InitializationComplete,
        /// and ticks only do work in Started.
        /// </summary>
        private enum ModbusListenerStateEnum
        {
            IsInitializing,
            InitializationComplete,
            Started,
            IsStopping
        }
        private ModbusListenerStateEnum _myState = ModbusListenerStateEnum.IsInitializing;
        /// <summary>
        /// _lockMyState guards _myState and the registration arrays, _lockTimer guards
        /// _listenerTimer changes and _isTimerTickExecuting, and _lockInstance is used only by
        /// Create.
        /// </summary>
        private ReaderWriterLock _lockMyState = new ReaderWriterLock("ModbusListener._myState");
        private ReaderWriterLock _lockTimer = new ReaderWriterLock("ModbusListener._lockTimer");
        private static ReaderWriterLock _lockInstance = new ReaderWriterLock("ModbusListener._lockInstance");
        private Timer _listenerTimer = null;
        private byte _IOControllerSlaveAddress = 0;
        public const int MaxFailedAttemptsAtReadingIO = 4;
        /// <summary>
        /// Request frame built once in the constructor and resent unchanged on every tick.
        /// </summary>
        private byte[] _IOControllerMessage = new byte[8];
        public const int IOCNumberOfRegisters = 21;
        /// <summary>
        /// Indexed by IEC bit, 0 to 15. Timer_Tick ignores entries left null.
        /// </summary>
        private IECFlagData[] _IECFlagList = new IECFlagData[16];
        /// <summary>
        /// One entry per socket, indexed 0 and 1, queued once when the reconnection sequence
        /// reaches ResumingPreviousState.
        /// </summary>
        private WaitCallback[] _IECResetMethods = new WaitCallback[2];
        private WaitCallback _IECResetStationMethod = null;
        private WaitCallback[] _SetCurrentForSinglePhaseMethods = new WaitCallback[2];
        private WaitCallback[] _SetCurrentOnInputLimitChangeMethods = new WaitCallback[2];
        private WaitCallback[] _RCDTripAndAutoreclosureMethods = new WaitCallback[2];
        public event EventHandler IECError;
        /// <summary>
        /// Raised from Timer_Tick when the count of failed IEC reads reaches
        /// MaxFailedAttemptsAtReadingIECFlags + 1, that is the eleventh in a row. Because the test
        /// is an equality, the event fires once for each run of failures.
        /// </summary>
        private void OnIECError()
        {
            _log.Error("OnIECError: more than " + MaxFailedAttemptsAtReadingIECFlags.ToString()
                + " failed readings of IEC flags");
            if (IECError != null)
                IECError(this, new EventArgs());
        }
        public event EventHandler PowerLossDetected;
        /// <summary>
        /// Raised on each failed IO read from the fourth in a row onward, and only if there was at
        /// least one good read since start.
        /// </summary>
        private void OnPowerLossDetected()
        {
            if (PowerLossDetected != null)
                PowerLossDetected(this, null);
        }

        private const int IECNumberOfBits = 16;
        private byte _IECSlaveAddress = 0;
        private IECReadingStatus _iecReadingStatus = new IECReadingStatus();
        private Stopwatch _iecFlagsStabilizingWatch = new Stopwatch();
        private Stopwatch _lastSucessfulIECRead = new Stopwatch();
        private Stopwatch _lastFailedIECRead = new Stopwatch();
        private byte[] _IECCounterMessage = new byte[8];
        private Stopwatch _IECCounterWatch = new Stopwatch();
        public Modbus Modbus { get { return _modbus; } }
        /// <summary>
        /// Set on each good tick from reply byte 1 minus 127, so a byte of 150 gives 23. Null until
        /// the first good read.
        /// </summary>
        public int? Temperature { get; set; }
        /// <summary>
        /// Last digital IO byte, taken from reply byte 3. It is static, and IsTripping and
        /// SetRCDAutoreclosure build on the most recent value read.
        /// </summary>
        public static byte DigitalIOValues { get; set; }
        /// <summary>
        /// Previous digital IO byte. Only bits that differ from it trigger parking, power-decrease
        /// and tripping handling.
        /// </summary>
        private byte _ioOldReading = 0;
        private int _ioBadReadings = 0;
        /// <summary>
        /// Restarted when the controller reports it is back online after an earlier good read.
        /// GetIoRegainedPowerMs returns its elapsed time.
        /// </summary>
        private Stopwatch _ioRegainedPowerStopwatch = new Stopwatch();
        private bool _ioAtLeastOneGoodReading = false;
        
        public FakingIecProblemsEnum FakeIecProblems { get; set; }
        private const int MaxFailedAttemptsAtReadingIECFlags = 10;
        
        private MeterManagerData[] _meterMgrList = new MeterManagerData[2];
        /// <summary>MeterCurrentIdx[0] for socketIndex 0 and MeterCurrentIdx[1] for socketIndex 1.</summary>
        private int[] MeterCurrentIdx = new int[] { 12, 26 };
        /// <summary>MeterHealthRegister[0] for socketIndex 0 and MeterHealthRegister[1] for socketIndex 1.</summary>
        private int[] MeterHealthRegister = new int[] { 13, 20 };
        /// <summary>
        /// Set on tick entry and cleared in the tick's finally, both under _lockTimer. A callback
        /// that finds it set leaves at once, so two ticks never run together.
        /// </summary>
        private bool _isTimerTickExecuting = false;
        /// <summary>
        /// Volatile phase marker written as Timer_Tick proceeds. An overlapping callback reads it
        /// to log where the running tick has got to.
        /// </summary>
        private volatile int _timerTickExecutionPhase = (int)ExecutionPhaseEnum.NotStarted;
        private enum ExecutionPhaseEnum { NotAssigned, NotStarted, Starting, ReadingAllValues, CantReadIoController,
            CheckingSlaveResets, CheckingIecAndIoFlags, CheckingCurrent, CurrentTooHigh, CheckingIEC,
            IecFlagsError, IecFlagsProcessing, IecFlagsChanged, SendingIecFlagEvents,
            IecFeedbackFlagsProcessing, IecFeedbackFlagsSending, IecResumingPreviousState, CallingIecResetMethod,
            Finally }
        /// <summary>
        /// Measures the time from one tick's IO read to the next tick's IO read. It feeds the
        /// long-pause warning and _longestPause.
        /// </summary>
        private Stopwatch _pauseWatch = new Stopwatch();
        private Stopwatch _executionWatch = new Stopwatch();
        /// <summary>
        /// Bits 0 and 8 of the IEC reading. They are updated whenever the reading changes, whatever
        /// the reconnection state.
        /// </summary>
        private bool[] _isCableInStation = new bool[2];
        private bool[] _isParkingOccupied = new bool[2];
        private static DateTime _FarFuture = new DateTime(2100, 1, 1);
        /// <summary>
        /// When each parking spot's state becomes due for reporting. _FarFuture means no report is
        /// pending.
        /// </summary>
        private DateTime[] _reportParkingOccupied = new DateTime[] { _FarFuture, _FarFuture };
        /// <summary>
        /// Null until IsFeedbackRepresentedAsOneFlag first runs, which InitializationComplete
        /// forces. Timer_Tick reads the field directly rather than through the property.
        /// </summary>
        private bool? _isFeedbackRepresentedAsOneFlag = null;
        /// <summary>
        /// Static copy of a socket's feedback byte, taken only on ticks where that byte has bit
        /// 0x08 set. Otherwise it keeps the last such byte.
        /// </summary>
        public static byte[] selfTestFeedbackData = new byte[2]; 
        /// <summary>
        /// Total ticks and over-limit ticks since start. WriteStatistics reports both but does not
        /// reset them.
        /// </summary>
        private int _allModbusListenerExecutions = 0;
        private int _tooLongModbusListenerExecutions = 0;
        private ReaderWriterLock _lockModbusListenerExecutionsSinceLastReport = new ReaderWriterLock("_lockModbusListenerExecutionsSinceLastReport");
        private long _modbusListenerExecutionsSinceLastReport = 0;
        private long _totalMsOfModbusListenerExecutionsSinceLastReport = 0;
        
        /// <summary>
        /// Builds the listener and reads the slave addresses from settings. The only statistics
        /// that persist are _readStats and the execution counters.
        /// </summary>
        private ModbusListener(Modbus modbus)
        {
            // Created with infinite due time and period, so no tick can happen before Start.
            _listenerTimer = new Timer(new TimerCallback(Timer_Tick), null, Timeout.Infinite, Timeout.Infinite);
            _modbus = modbus;
            _IOControllerSlaveAddress = ChStatSettings.Current.IOControllerSlaveNumber;
            _IECSlaveAddress = ChStatSettings.Current.IEC61851SlaveNumber;
            _ioRegainedPowerStopwatch.Start();
            IsStationOutOfOrder = false;

            // Read Holding Registers, starting at register 1 and reading 21 registers from the IO
            // controller. The frame is kept in _IOControllerMessage.
            _modbus.BuildMessage(_IOControllerSlaveAddress,
                (byte)Modbus.FunctionCodes.Read_Holding_Registers,
                1, IOCNumberOfRegisters, ref _IOControllerMessage);
            
            // Five counter slots. Timer_Tick updates slot 1 for IEC and slots 3 and 4 for the
            // meters, and rows with no readings are skipped in the reports.
            _readStats = new Stats[5];
            for (int i = 0; i < _readStats.Length; i++)
            {
                _readStats[i] = new Stats();
            }
            FakeIecProblems = FakingIecProblemsEnum.NoFaking;

            // initialize _ioOldReading so that no event is sent on station boot
            DigitalIOParameters ioParameters = ChStatSettings.Current.DigitalIO;
            // Setting _ioOldReading to 3 sets bits 0 and 1. Those bits are the idle level of
            // inputs that are not normally off, so a first reading at that level shows no change.
            bool doBeginWithDecreasePowerOn = ioParameters.DecreasePower && !ioParameters.DecreasePowerNormallyOff;
            bool doBeginWithRCDTrippingPower = ioParameters.ProtectionTripping && !ioParameters.ProtectionTrippingNormallyOff;
            bool doBeginWithParkingOccupied = ioParameters.ParkingOccupied && !ioParameters.ParkingOccupiedNormallyOff;
            if (doBeginWithDecreasePowerOn || doBeginWithRCDTrippingPower || doBeginWithParkingOccupied) 
                this._ioOldReading = 3;

        }
        /// <summary>
        /// Double-checked creation under _lockInstance. Only the first call's modbus is used; later
        /// calls return the existing instance and ignore their argument.
        /// </summary>
        public static ModbusListener Create(Modbus modbus)
        {
            if (_instance == null)
            {
                _lockInstance.AcquireWriterLock(Const.LongLockingWait, "_instance was null");
                try
                {
                    if (_instance == null)
                    {
                        _instance = new ModbusListener(modbus);
                    }
                }
                finally
                {
                    _lockInstance.ReleaseWriterLock();
                }
            }
            return _instance;
        }
        /// <summary>
        /// Returns null until Create has run.
        /// </summary>
        public static ModbusListener Get()
        {
            return _instance;
        }
        /* Uses: _lockMyState, _IECFlagList */
        public void AddIECFlag(int chargingSpotIndex, IECFlagType flagType, WaitCallback methodToCall)
        {
            _lockMyState.AcquireWriterLock(Const.LongLockingWait, "AddIECFlag");
            try
            {
                if (_myState != ModbusListenerStateEnum.IsInitializing)
                    throw new ApplicationException("Cannot AddIECFlag when _myState=" + _myState.ToString());
                // Unlike the other Add methods, a bad index throws here instead of being logged
                // and ignored.
                if (chargingSpotIndex != 0 && chargingSpotIndex != 1)
                    throw new ArgumentException("Invalid charging spot index: " + chargingSpotIndex);

                // Socket 0 uses bits 0 to 7 and socket 1 uses bits 8 to 15. For example, CarReady
                // (2) on socket 1 lands at index 10, which is bit 0x0400. A second call for the
                // same slot replaces the first.
                int i = (int)flagType + (chargingSpotIndex * 8);
                _IECFlagList[i] = new IECFlagData(methodToCall, flagType);
            }
            finally
            {
                _lockMyState.ReleaseWriterLock();
            }
        }
        /* Uses: _lockMyState, _IECResetMethods */
        public void AddIecResetMethodCall(int chargingSpotIndex, WaitCallback methodToCall)
        {
            _lockMyState.AcquireWriterLock(Const.LongLockingWait, "AddIecResetMethodCall");
            try
            {
                if (_myState != ModbusListenerStateEnum.IsInitializing)
                    throw new ApplicationException("Cannot AddIecResetMethodCall when _myState=" + _myState.ToString());
                // A bad index is logged and ignored, and the finally still releases the lock.
                if (chargingSpotIndex != 0 && chargingSpotIndex != 1)
                {
                    _log.Error("AddIecResetMethodCall: invalid chargingSpotIndex ({0})", chargingSpotIndex);
                    return;
                }
                _IECResetMethods[chargingSpotIndex] = methodToCall;
            }
            finally
            {
                _lockMyState.ReleaseWriterLock();
            }
        }
        /* Uses: _lockMyState, _IECResetStationMethod */
        public void AddIecResetStationMethodCall(WaitCallback methodToCall)
        {
            _lockMyState.AcquireWriterLock(Const.LongLockingWait, "AddIecResetStationMethodCall");
            try
            {
                if (_myState != ModbusListenerStateEnum.IsInitializing)
                    throw new ApplicationException("Cannot AddIecResetStationMethodCall when _myState=" + _myState.ToString());
                _IECResetStationMethod = methodToCall;
            }
            finally
            {
                _lockMyState.ReleaseWriterLock();
            }
        }

        /* Uses: _lockMyState, _SetCurrentForSinglePhaseMethods, _SetCurrentOnInputLimitChangeMethods */
        public void AddSetCurrentMethodsCalls(int chargingSpotIndex, WaitCallback singlePhaseMethod, WaitCallback inputLimitMethod)
        {
            _lockMyState.AcquireWriterLock(Const.LongLockingWait, "AddSetSinglePhaseCurrentMethodCall");
            try
            {
                if (_myState != ModbusListenerStateEnum.IsInitializing)
                    throw new ApplicationException("Cannot set SetCurrentMethodsCalls when _myState=" + _myState.ToString());
                // A bad index is logged and ignored without setting either method.
                if (chargingSpotIndex != 0 && chargingSpotIndex != 1)
                {
                    _log.Error("AddSetSinglePhaseCurrentMethodCall: invalid chargingSpotIndex ({0})", chargingSpotIndex);
                    return;
                }
                // The single-phase method is queued when a meter reports a change in the car's
                // phases. The input-limit method is queued when the power-decrease input changes.
                _SetCurrentForSinglePhaseMethods[chargingSpotIndex] = singlePhaseMethod;
                _SetCurrentOnInputLimitChangeMethods[chargingSpotIndex] = inputLimitMethod;
            }
            finally
            {
                _lockMyState.ReleaseWriterLock();
            }
        }
        /// <summary>Uses _lockMyState; _RCDTripAndAutoreclosureMethods </summary>
        public void AddRCDAndTripAutoreclosureCall(int chargingSpotIndex, WaitCallback method)
        {
            _lockMyState.AcquireWriterLock(Const.LongLockingWait, "AddTripAndRCDAutoreclosure method call");
            try
            {
                if (_myState != ModbusListenerStateEnum.IsInitializing)
                    throw new ApplicationException("Cannot set AddTripAndRCDAutoreclosure when _myState=" + _myState.ToString());
                if (chargingSpotIndex != 0 && chargingSpotIndex != 1)
                {
                    _log.Error("AddTripAndRCDAutoreclosure: invalid chargingSpotIndex ({0})", chargingSpotIndex);
                    return;
                }
                // Timer_Tick calls this synchronously, not through the pool, whenever the socket's
                // bit in the digital IO byte changes while ProtectionTripping is enabled. The
                // argument is the masked bit, 0 or 1 << index.
                _RCDTripAndAutoreclosureMethods[chargingSpotIndex] = method;
            }
            finally
            {
                _lockMyState.ReleaseWriterLock();
            }

        }
        
        /// <summary>
        /// Reflects the CarReady IEC flag as last handled by Timer_Tick. Returns false for a socket
        /// with no registration or an index of 2 or more.
        /// </summary>
        public bool GetCarReady(int meterManagerIndex)
        {
            if (_meterMgrList.Length > meterManagerIndex)
                if (_meterMgrList[meterManagerIndex] != null)
                    return _meterMgrList[meterManagerIndex].IsCarReady;
            return false;
        }
        public bool GetIsCableInCar(int meterManagerIndex)
        {
            if (_meterMgrList.Length > meterManagerIndex)
                if (_meterMgrList[meterManagerIndex] != null)
                    return _meterMgrList[meterManagerIndex].IsCableInCar;
            return false;
        }
        /// <summary>
        /// Last value of IEC bit 0 for index 0 or bit 8 for index 1.
        /// </summary>
        public bool IsCableInStation(int index)
        {
            return _isCableInStation[index];
        }
        /// <summary>
        /// Tests input bit index of the last digital IO byte. With normalOff, tripped means a set
        /// bit; otherwise it means a cleared bit. For example, index 1 with byte 0b10 and normalOff
        /// false gives false.
        /// </summary>
        public bool IsTripping(int index, bool normalOff)
        {
            byte ioBitMask = (byte)(DigitalIOValues & (1 << index));
            return normalOff ? ioBitMask > 0 : ioBitMask == 0;
        }
        /// <summary>
        /// Writes register 2 of the IO controller with bit 2 + index set or cleared, starting from
        /// the last digital IO byte read. For example, index 1, value true and byte 0b0001 write
        /// 0b1001. A failed write is only logged.
        /// </summary>
        public void SetRCDAutoreclosure(int index, bool value)
        {
            byte reading = value ?
                (byte)(DigitalIOValues | (4 << index)) :
                (byte)(DigitalIOValues & (~(4 << index)));
            bool result = _modbus.PresetSingleRegister(ChStatSettings.Current.IOControllerSlaveNumber, 2, reading);
            if (result == false)
                _log.Warn("SetRCDAutoreclosure command failed [{0},{1}]", index, value);
        }
        /// <summary>
        /// Last phase value reported by the meter parser, or Unknown if nothing has been registered
        /// for the socket.
        /// </summary>
        public CarPhasesEnum GetCarPhases(int meterManagerIndex)
        {
            if (_meterMgrList.Length > meterManagerIndex)
                if (_meterMgrList[meterManagerIndex] != null)
                    return _meterMgrList[meterManagerIndex].LastCarActualPhases;
            return CarPhasesEnum.Unknown;
        }
        /// <summary>
        /// Turns the stopwatch age into a wall-clock time, and returns null until the first
        /// success. The failed timestamp in the next method also restarts when the IO controller
        /// itself cannot be read.
        /// </summary>
        public DateTime? LastSucessfulSocketControllerPoll()
        {
            if (_lastSucessfulIECRead.IsRunning)
                return DateTime.Now.Subtract(_lastSucessfulIECRead.Elapsed);
            return null;
        }
        public DateTime? LastFailedSocketControllerPoll()
        {
            if (_lastFailedIECRead.IsRunning)
                return DateTime.Now.Subtract(_lastFailedIECRead.Elapsed);
            return null;
        }

        public bool IsStationOutOfOrder { get; set; }
        /// <summary>
        /// The state is copied under the reader lock and the switch runs outside it. Every
        /// registered socket with a matching code gets the value, and an unknown code changes
        /// nothing.
        /// </summary>
        public void SetMaximumAllowedCurrent(string socketCode, ushort maxAllowedCurrent)
        {
            _lockMyState.AcquireReaderLock(Const.DefaultLockingWait, "SetMaximumAllowedCurrent");
            ModbusListenerStateEnum myState;
            try
            {
                myState = _myState;
            }
            finally
            {
                _lockMyState.ReleaseReaderLock();
            }
            switch (myState)
            {
                case ModbusListenerStateEnum.IsInitializing:
                    throw new ApplicationException("Cannot SetMaximumAllowedCurrent while _myState=ModbusListenerStateEnum.IsInitializing");
                // A value of 0 stops meter reading for the socket on the next tick, and a value of
                // 1 or more resumes it.
                case ModbusListenerStateEnum.InitializationComplete:
                case ModbusListenerStateEnum.Started:
                    for (int i = 0; i < _meterMgrList.Length; i++)
                    {
                        if (_meterMgrList[i] != null && _meterMgrList[i].SocketCode == socketCode)
                            _meterMgrList[i].MaximumAllowedCurrent = maxAllowedCurrent;
                    }
                    break;
                case ModbusListenerStateEnum.IsStopping:
                    // don't do anything
                    break;
                default:
                    throw new ApplicationException("Unexpected myState value: " + myState.ToString());
            }
        }
        /// <summary>
        /// Returns the first matching socket's last current. It returns null for an unknown code,
        /// when no reading has arrived yet, or after 30 s of bad readings.
        /// </summary>
        public float? GetCurrent(string socketCode)
        {
            _lockMyState.AcquireReaderLock(Const.DefaultLockingWait, "GetCurrent");
            try
            {
                foreach (MeterManagerData meterData in _meterMgrList)
                {
                    if (meterData != null && meterData.SocketCode == socketCode)
                        return meterData.LastCurrent;
                }
                return null;
            }
            finally
            {
                _lockMyState.ReleaseReaderLock();
            }
        }
        /// <summary>
        /// Reading the property here runs the version query once, under the writer lock, so the
        /// first tick already knows the feedback layout.
        /// </summary>
        public void InitializationComplete()
        {
            _lockMyState.AcquireWriterLock(Const.LongLockingWait, "InitializationComplete");
            try
            {
                if (_myState != ModbusListenerStateEnum.IsInitializing)
                    throw new ApplicationException("Cannot invoke InitializationComplete when _myState is " + _myState.ToString());
                _myState = ModbusListenerStateEnum.InitializationComplete;
                bool dummyForPrecomputing = IsFeedbackRepresentedAsOneFlag;
            }
            finally
            {
                _lockMyState.ReleaseWriterLock();
            }
        }
        /// <summary>
        /// socketIndex picks the slot, and only values above 1 are checked here. A second call for
        /// the same index replaces the earlier registration.
        /// </summary>
        public void AddMeterReadingManager(IMeterReadingManager oMgr, string socketCode, int socketIndex, 
            WaitCallback currentTooHighMethod, WaitCallback onErrorMethod, bool enableMaxCurrentChecking, 
            float ownUsageA, int ownUsagePhase, bool isDlmsMeter, bool isChargingPowerThreePhase, 
            SocketControllerStates socketControllerStates)
        {
            if (socketIndex >= 2)
                throw new ApplicationException("socketIndex cannot be greater than 1. Was: " + socketIndex);
            _lockMyState.AcquireWriterLock(Const.LongLockingWait, "AddMeterReadingManager");
            try
            {
                if (_myState != ModbusListenerStateEnum.IsInitializing)
                    throw new ApplicationException("Cannot AddMeterReadingManager when _myState=" + _myState.ToString());
                _meterMgrList[socketIndex] = new MeterManagerData(oMgr, socketCode, socketIndex, currentTooHighMethod, onErrorMethod,
                    enableMaxCurrentChecking, ownUsageA, ownUsagePhase, isDlmsMeter, isChargingPowerThreePhase,
                    socketControllerStates);
            }
            finally
            {
                _lockMyState.ReleaseWriterLock();
            }
        }
        /// <summary>
        /// Fires the first tick at once with due time 0, after which each tick rearms itself.
        /// Throws unless InitializationComplete has been called and the listener is not already
        /// started.
        /// </summary>
        public void Start()
        {
            _lockMyState.AcquireWriterLock(Const.DefaultLockingWait, "Start");
            try
            {
                if (_myState != ModbusListenerStateEnum.InitializationComplete)
                    throw new ApplicationException("ModbusListener cannot be started when the state is " + _myState.ToString());
                _myState = ModbusListenerStateEnum.Started;
                _lockTimer.AcquireWriterLock(Const.DefaultLockingWait, "Changing _listenerTimer in Start()");
                try
                {
                    _listenerTimer.Change(0, MaximumTimerDelay);
                }
                finally
                {
                    _lockTimer.ReleaseWriterLock();
                }
                _log.Info("ModbusListener Timer Started");
            }
            finally
            {
                _lockMyState.ReleaseWriterLock();
            }
        }
        /// <summary>
        /// Sets IsStopping while disabling the timer, then the finally puts the state back to
        /// InitializationComplete, so Start can be called again. A tick that is already running
        /// sees a state other than Started at its next check and returns early.
        /// </summary>
        public void Stop()
        {
            _lockMyState.AcquireWriterLock(Const.DefaultLockingWait, "Stop");
            try
            {
                _myState = ModbusListenerStateEnum.IsStopping;
                _lockTimer.AcquireWriterLock(Const.DefaultLockingWait, "Changing _listenerTimer in Stop()");
                try
                {
                    // -1 is Timeout.Infinite for both due time and period, so no further callbacks
                    // are scheduled.
                    _listenerTimer.Change(-1, -1);
                }
                finally
                {
                    _lockTimer.ReleaseWriterLock();
                }
            }
            finally
            {
                _myState = ModbusListenerStateEnum.InitializationComplete;
                _lockMyState.ReleaseWriterLock();
            }
        }
        public bool IsFeedbackRepresentedAsOneFlag
        {
            get
            {
                // Found once and cached. Firmware whose hardware major version is below 3 reports feedback
                // as one flag bit in the IEC reading. Newer firmware sends a feedback byte per
                // socket. After three failed reads, or an exception, the one-flag layout is
                // assumed.
                if (_isFeedbackRepresentedAsOneFlag == null)
                {
                    try
                    {
                        byte softwareMajor, softwareMinor, hardwareMajor, hardwareMinor;
                        bool successfulRead = false;
                        for ( int x = 0; x < 3; x++)
                        {
                            successfulRead = _modbus.GetRawVersionOfSlave(this._IECSlaveAddress, out softwareMajor, out softwareMinor, out hardwareMajor, out hardwareMinor);
                            if (successfulRead)
                            {
                                if (hardwareMajor < 3)
                                    _isFeedbackRepresentedAsOneFlag = true;
                                else
                                    _isFeedbackRepresentedAsOneFlag = false;
                                break;
                            }
                        }
                        if (successfulRead == false)
                        {
                            _log.Error("Couldn't read IEC version. Cannot know whether to expect feedback flags in " +
                                "register 5 or register 21. Will assume older version (register 5).");
                            _isFeedbackRepresentedAsOneFlag = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("", ex);
                        _isFeedbackRepresentedAsOneFlag = true;
                        
                    }
                    _log.Info("_isFeedbackRepresentedAsOneFlag = " + _isFeedbackRepresentedAsOneFlag);
                }
                // The cached value has been set by this point, so the comparison only turns the
                // nullable into a bool.
                return _isFeedbackRepresentedAsOneFlag == true;
            }
        }
        /// <summary>
        /// Formatted version string of the IEC slave, queried each time it is called.
        /// </summary>
        public string GetIecVersion()
        {
            return _modbus.GetFormattedVersionOfSlave(this._IECSlaveAddress);
        }
        /// <summary>
        /// True only in NormalReading and ResumingPreviousState, the two states in which Timer_Tick
        /// applies flag changes.
        /// </summary>
        public bool AreIECFlagsUpToDate
        {
            get
            {
                if (_iecReadingStatus.Status == IECReadingStatusEnum.NormalReading
                    || _iecReadingStatus.Status == IECReadingStatusEnum.ResumingPreviousState)
                    return true;
                else
                {
                    _log.Debug("AreIECFlagsUpToDate will return FALSE because _iecReadingStatus.Status = " + _iecReadingStatus.Status.ToString());
                    return false;
                }
            }
        }

        private Stats[] _readStats;

        private static ModbusListener _instance = null;
        /// <summary>
        /// Builds an HTML table with one row per counter slot that has readings. The last column is
        /// readings divided by errors: 1000 readings with 4 errors show 250.000, and no errors show
        /// inf.
        /// </summary>
        public string IOControllerStatisticsToWebPage()
        {
            string retValue = "<table border=1><thead style='color:#00a'>";
            retValue += "<tr>"
                + "<th>Slave</th>"
                + "<th>Readings</th>"
                + "<th>Errors</th>"
                + "<th>N reads / 1 error</th>"
                + "</tr>";
            retValue += "</thead><tbody>";
            for (int i = 0; i < _readStats.Length; i++)
            {
                int readings = _readStats[i].Readings;
                int errors = _readStats[i].Errors;
                if (readings > 0)
                {
                    double oneErrorPerNReads = 0.0;
                    if (errors > 0)
                        oneErrorPerNReads = (double)readings / (double)errors;
                    string line = String.Format("{0}\t{1}\t{2}\t{3}", i, readings, errors, (oneErrorPerNReads == 0.0 ? "inf" : String.Format("{0:0.000}", oneErrorPerNReads)));
                    line = "<tr align='right'><td>" + line.Replace("\t", "</td><td>") + "</td></tr>";
                    retValue += line;
                }
            }
            retValue += "</tbody>";
            retValue += "</table>";
            return retValue;
        }
        /// <summary>
        /// Logs the counters, then copies and zeroes the since-last-report totals under their lock,
        /// so the next period starts from zero. For example, 100 executions totalling 25000 ms log
        /// an average of 250 ms. Unlike the web table, no errors shows 0 here.
        /// </summary>
        public void WriteStatistics()
        {
            _log.Info("IO Controller reported these statistics:");
            _log.Info("\tSlave\tReadings\tErrors\t1 error per how many reads?");
            double oneErrorPerNReads;
            for (int i = 0; i < _readStats.Length; i++)
            {
                int readings = _readStats[i].Readings;
                int errors = _readStats[i].Errors;
                if (readings > 0)
                {
                    oneErrorPerNReads = 0.0;
                    if (errors > 0)
                        oneErrorPerNReads = (double)readings / (double)errors;
                    _log.Info("\t{0}\t{1}\t{2}\t{3}", i, readings, errors, oneErrorPerNReads);
                }
            }

            // Ticks per over-limit tick: 1000 ticks with 5 too long give 200. It is 0 when no tick
            // ran too long.
            double _onlyOneModbusListenerLongExecutionInNLines = 
                (_tooLongModbusListenerExecutions > 0)?(double)_allModbusListenerExecutions / (double)_tooLongModbusListenerExecutions : 0;
            _log.Info("All ModbusListener Ticks: {0} longer than {1} ms: {2} That is 1 in every {3} executions",
                _allModbusListenerExecutions, NormalExecutionLimit, _tooLongModbusListenerExecutions,
                _onlyOneModbusListenerLongExecutionInNLines);
            long _lastModbusListenerExecutionsSinceLastReport = 0;
            long _lastTotalMsOfModbusListenerExecutionsSinceLastReport = 0;
            long _lastLongestPause = 0;
            _lockModbusListenerExecutionsSinceLastReport.AcquireWriterLock(Const.LongLockingWait, "WriteStatistics");
            try
            {
                _lastModbusListenerExecutionsSinceLastReport = _modbusListenerExecutionsSinceLastReport;
                _lastTotalMsOfModbusListenerExecutionsSinceLastReport = _totalMsOfModbusListenerExecutionsSinceLastReport;
                _lastLongestPause = _longestPause;
                _modbusListenerExecutionsSinceLastReport = 0;
                _totalMsOfModbusListenerExecutionsSinceLastReport = 0;
                _longestPause = 0;
            }
            finally
            {
                _lockModbusListenerExecutionsSinceLastReport.ReleaseWriterLock();
            }
            if (_lastModbusListenerExecutionsSinceLastReport > 0)
            {
                _log.Info("ModbusListener Executions since last report: {0} Total time: {1} Average: {2} ms",
                    _lastModbusListenerExecutionsSinceLastReport, _lastTotalMsOfModbusListenerExecutionsSinceLastReport,
                    (double)_lastTotalMsOfModbusListenerExecutionsSinceLastReport / 
                        (double)_lastModbusListenerExecutionsSinceLastReport
                    );
            }
            else
                _log.Warn("No ModbusListener Executions since last report");
            _log.Info("Longest pause between two IO controller reads since last report: {0} ms", _lastLongestPause);
        }

        /// <summary>
        /// Consecutive failed IO reads. It drops to 0 on the next good read.
        /// </summary>
        public int GetIoBadReadingsCount()
        {
            return _ioBadReadings;
        }
        public long GetIoRegainedPowerMs()
        {
            return _ioRegainedPowerStopwatch.ElapsedMilliseconds;
        }
        /// <summary>
        /// Copies two fields without a lock, so the values may come from different ticks.
        /// </summary>
        public void GetIecReadingStatus(out short reading, out int failedReadings)
        {
            reading = this._iecReadingStatus.OldReading;
            failedReadings = this._iecReadingStatus.FailedAttemptsAtReadingFlags;
        }
        /// <summary>
        /// One poll. It reads all registers in a single request, then handles slave resets, digital
        /// inputs, meter currents, and IEC flags and feedback, in that order, queuing callbacks on
        /// the thread pool. pathInCode and _timerTickExecutionPhase mark progress for the error
        /// logs.
        /// </summary>
        private void Timer_Tick(object state)
        {
            string pathInCode = "A";
            // The reentry test and the rearming happen together under _lockTimer, so a second
            // callback cannot also see the flag clear.
            _lockTimer.AcquireWriterLock(Const.DefaultLockingWait, "Checking exclusive access in Timer_Tick");
            try
            {
                if (_isTimerTickExecuting)
                {
                    ExecutionPhaseEnum executionPhase = ExecutionPhaseEnum.NotAssigned;
                    try
                    {
                        executionPhase = (ExecutionPhaseEnum)_timerTickExecutionPhase;
                    }
                    catch
                    {
                        _log.Error("Could not convert {0} to ExecutionPhaseEnum", _timerTickExecutionPhase);
                    }
                    _log.Error("Very strange: _isTimerTickExecuting was already true when entering Timer_Tick! Execution phase = {0} Exiting Timer_tick.", executionPhase);
                    return;
                }
                else
                {
                    _isTimerTickExecuting = true;
                    _timerTickExecutionPhase = (int)ExecutionPhaseEnum.NotStarted;
                    _executionWatch.Start();
                    // While this tick runs, the next callback is pushed 10 s out. If the tick runs
                    // longer than that, the callback finds the flag set and leaves.
                    _listenerTimer.Change(MaximumTimerDelay, MaximumTimerDelay);
                }
            }
            finally
            {
                _lockTimer.ReleaseWriterLock();
            }
            long modbusReadMs = 0;
            bool isIoControllerError = false;
            try
            {
                // Unlocked read of the state. While Stop is in progress the tick returns at once,
                // and its finally then disables the timer.
                if (_myState != ModbusListenerStateEnum.Started)
                {
                    _log.Warn("Exiting Timer_Tick. _myState != Started");
                    return;
                }
                byte[] retValues = new byte[2];
                byte slaveResetFlags = 0;
                // record last pause (time since last timer tick execution completed) if
                // it was longer then normal.
                if (_pauseWatch.IsRunning && _pauseWatch.ElapsedMilliseconds > NormalPauseLimit)
                {
                    _log.Warn("Pause between two ModbusListener reads was too long: {0} ms, normal: up to {1} ms",
                        _pauseWatch.ElapsedMilliseconds, NormalPauseLimit);
                }
                // Age of the last pause, which is 0 on the first tick because the watch has not
                // started. The larger value is kept with a second check under the lock that
                // WriteStatistics also takes.
                long lastPause = _pauseWatch.ElapsedMilliseconds;
                if (_longestPause < lastPause)
                {
                    _lockModbusListenerExecutionsSinceLastReport.AcquireWriterLock(Const.LongLockingWait, "Updating _longestPause");
                    try
                    {
                        if (_longestPause < lastPause)
                            _longestPause = (int)lastPause;
                    }
                    finally
                    {
                        _lockModbusListenerExecutionsSinceLastReport.ReleaseWriterLock();
                    }
                }
                _timerTickExecutionPhase = (int)ExecutionPhaseEnum.ReadingAllValues;
                float[] currentArray;
                long execTimeBeforeIoCReading = _executionWatch.ElapsedMilliseconds;
                Stopwatch IOReadingWatch = new Stopwatch();
                // Blocking read of all 21 registers. retValues is then indexed by byte offset
                // throughout the tick.
                bool successfulModbusRead = _modbus.ReadRegisters(this._IOControllerMessage, IOCNumberOfRegisters, out retValues);
                // IOReadingWatch starts right after the read and is passed to SetFeedbackState, so
                // it measures the time since this reading.
                IOReadingWatch.Start();
                modbusReadMs = _executionWatch.ElapsedMilliseconds - execTimeBeforeIoCReading;
                // The pause up to the next tick's read is measured from here.
                _pauseWatch.Reset();
                _pauseWatch.Start();
                bool iecControllerWasReset = false;
                bool allStationIsOnline = false;
                bool doComplainAboutSlaveResets = false;
                pathInCode += "B";
                if (successfulModbusRead == false)
                {
                    _timerTickExecutionPhase = (int)ExecutionPhaseEnum.CantReadIoController;
                    _log.Error("ModbusListener can't read IO Controller. Slave address: " + this._IOControllerSlaveAddress);
                    _ioBadReadings++;
                    // For example, after one good read, the fourth straight failure and every
                    // failure after it raise PowerLossDetected.
                    if (_ioAtLeastOneGoodReading && _ioBadReadings >= MaxFailedAttemptsAtReadingIO)
                        OnPowerLossDetected();
                    _lastFailedIECRead.Reset();
                    _lastFailedIECRead.Start();
                    // An unreadable IO controller also counts as a failed IEC read and puts the
                    // reconnection states into BadReadings, so the flags go through stabilization
                    // once reads succeed again.
                    _iecReadingStatus.FailedAttemptsAtReadingFlags++;
                    _log.Info("_iecReadingStatus.Status changed to IECReadingStatusEnum.BadReadings");
                    _iecReadingStatus.Status = IECReadingStatusEnum.BadReadings;
                    // Because this is an equality test, OnIECError fires once per run, on the
                    // eleventh consecutive failure. The counter resets after the next good IEC
                    // read.
                    if (_iecReadingStatus.FailedAttemptsAtReadingFlags == MaxFailedAttemptsAtReadingIECFlags + 1)
                        OnIECError();
                    return;
                }
                else
                {
                    _timerTickExecutionPhase = (int)ExecutionPhaseEnum.CheckingSlaveResets;
                    // Byte 2 holds slave reset bits. Bit 0x01 marks the IEC controller as reset,
                    // which is handled below as an IEC error for this tick. Bit 0x80, together
                    // with an earlier good read, logs a return of power and restarts the
                    // regained-power watch.
                    slaveResetFlags = retValues[2];
                    if (slaveResetFlags != 0)
                    {
                        _log.Warn("Slave reset flags: " + Convert.ToString(slaveResetFlags, 2));

                        if ((slaveResetFlags & 0x01) == 0x01)
                            iecControllerWasReset = true;

                        if (((slaveResetFlags & 0x80) == 0x80))
                        {
                            allStationIsOnline = true;
                        }
                        if (_ioAtLeastOneGoodReading && allStationIsOnline)
                        {
                            doComplainAboutSlaveResets = true;
                            _ioRegainedPowerStopwatch.Reset();
                            _ioRegainedPowerStopwatch.Start();
                            _log.Warn("IO Controller reported power loss and is now back on line after {0} unsuccessful readings. _iecReadingStatus.Status = {1}",
                                _ioBadReadings, _iecReadingStatus.Status);
                        }
                    }
                    // A good read clears the run of bad reads, so power loss needs four failures
                    // in a row.
                    _ioAtLeastOneGoodReading = true;
                    _ioBadReadings = 0;                    
                    this.Temperature = (retValues[1] - 127);
                    DigitalIOValues = retValues[3];
                    // Any status byte other than 4 is logged. A value of 2 also marks this tick's
                    // IEC data as unusable.
                    if (retValues[0] != 4)
                    {
                        Utils.Error(_log, "IO Controller ERROR code " + retValues[0]);
                        if (retValues[0] == 2)
                            isIoControllerError = true;
                    }

                    _timerTickExecutionPhase = (int)ExecutionPhaseEnum.CheckingIecAndIoFlags;
                    // The two flag bytes become one short. Its low eight bits belong to socket 0
                    // and its high eight bits to socket 1, matching the indexes used by
                    // AddIECFlag.
                    short iecReading = Modbus.BytesToShorts(retValues, IecFlagsIdx, 2)[0];
                    ModbusReadingHealth iecReadingHealth = new ModbusReadingHealth(retValues, IecFlagsIdx);
                    // IEC read and error counts reported by the controller, added to slot 1 for
                    // the statistics.
                    _readStats[1].Errors += iecReadingHealth.Errors;
                    _readStats[1].Readings += iecReadingHealth.Readings;
                    if (iecReadingHealth.Errors > iecReadingHealth.Readings)
                        _log.Error("IEC Errors: {0} > IEC Readings: {1}",
                            iecReadingHealth.Errors, iecReadingHealth.Readings);
                    pathInCode += "C";
                    // Bytes 40 and 41, one per socket. Bit 3 marks self-test data, which is copied
                    // to the static array, and bits 0 to 2 are the feedback state used further
                    // down.
                    byte[] iecFeedbackArray = new byte[2];
                    Array.Copy(retValues, IecFeedbackIdx, iecFeedbackArray, 0, 2);
                    for (int i = 0; i < 2; i++)
                    {
                        if ((iecFeedbackArray[i] & 0x08) > 0)
                        {
                            selfTestFeedbackData[i] = iecFeedbackArray[i];
                        }
                    }
                    
                    // Fault injection. Each set value lasts one tick and then advances, so setting
                    // BadReading produces five faked ticks: a bad read, a reset, a reading of 1,
                    // then 3 twice, before NoFaking.
                    if (this.FakeIecProblems == FakingIecProblemsEnum.BadReading)
                    {
                        _log.Debug("FakeIecProblems: FakingIecProblemsEnum.BadReading");
                        iecReading = 0;
                        iecReadingHealth.Readings = 2;
                        iecReadingHealth.Errors = 2;
                        this.FakeIecProblems = FakingIecProblemsEnum.SlaveReset;
                    }
                    else if (this.FakeIecProblems == FakingIecProblemsEnum.SlaveReset)
                    {
                        _log.Debug("FakeIecProblems: FakingIecProblemsEnum.SlaveReset");
                        iecReading = 0;
                        iecReadingHealth.Readings = 1;
                        iecReadingHealth.Errors = 1;
                        iecControllerWasReset = true;
                        this.FakeIecProblems = FakingIecProblemsEnum.UnstableReading;
                    }
                    else if (this.FakeIecProblems == FakingIecProblemsEnum.UnstableReading)
                    {
                        _log.Debug("FakeIecProblems: FakingIecProblemsEnum.UnstableReading");
                        iecReading = 1;
                        iecReadingHealth.Readings = 1;
                        iecReadingHealth.Errors = 0;
                        this.FakeIecProblems = FakingIecProblemsEnum.StableReading;
                    }
                    else if (this.FakeIecProblems == FakingIecProblemsEnum.StableReading)
                    {
                        _log.Debug("FakeIecProblems: FakingIecProblemsEnum.StableReading");
                        iecReading = 3;
                        iecReadingHealth.Readings = 1;
                        iecReadingHealth.Errors = 0;
                        this.FakeIecProblems = FakingIecProblemsEnum.StableReading2;
                    }
                    else if (this.FakeIecProblems == FakingIecProblemsEnum.StableReading2)
                    {
                        _log.Debug("FakeIecProblems: FakingIecProblemsEnum.StableReading2");
                        iecReading = 3;
                        iecReadingHealth.Readings = 1;
                        iecReadingHealth.Errors = 0;
                        this.FakeIecProblems = FakingIecProblemsEnum.NoFaking;
                    }

                    // Checked again after the read, which can be slow, so a Stop or an
                    // out-of-order station skips all handling of this reply.
                    if (_myState != ModbusListenerStateEnum.Started)
                    {
                        _log.Warn("Exiting Timer_Tick. _myState != Started");
                        return;
                    }
                    else if (IsStationOutOfOrder)
                    {
                        _log.Warn("Exiting Timer_Tick. IsStationOutOfOrder=true");
                        return;
                    }
                    pathInCode += "D";

                    // Settings are read once per tick. The digital inputs are processed only when
                    // the byte differs from _ioOldReading.
                    DigitalIOParameters ioParams = ChStatSettings.Current.DigitalIO;
                    if (DigitalIOValues != _ioOldReading)
                    {
                        string inputOutputChange = "IO Inputs-Outputs new val: " + Convert.ToString(DigitalIOValues, 2);
                        Utils.Info(_log, inputOutputChange);
                        // Bits 0 and 1 are the two parking spots. Occupied means a set bit with
                        // normally-off wiring and a cleared bit otherwise. Each change restarts a
                        // 60 s delay, so only a state held for a full minute is reported.
                        if (ioParams.ParkingOccupied)
                        {
                            for (byte i = 0; i < 2; i++)
                            {
                                byte ioBitMask = (byte)(DigitalIOValues & (1 << i));
                                byte ioBitMaskOld = (byte)(_ioOldReading & (1 << i));
                                if (ioBitMask != ioBitMaskOld)
                                {
                                    _isParkingOccupied[i] = 
                                        (ioBitMask > 0 && ioParams.ParkingOccupiedNormallyOff)
                                        ||
                                        ((ioBitMask == 0 && !ioParams.ParkingOccupiedNormallyOff));
                                    _reportParkingOccupied[i] = DateTime.Now.AddSeconds(60);
                                }
                            }
                        }
                        if (ioParams.DecreasePower)
                        {
                            // Input 1 is bit 0x01, otherwise the bit is 0x02. Power decrease is on
                            // for a set bit with normally-off wiring and for a cleared bit
                            // otherwise. Each change sends a start or finish event.
                            byte ioBitMask = (byte)(ioParams.DecreasePowerInput1 ? 1 : 2);
                            byte ioBitMask0 = (byte)(DigitalIOValues & ioBitMask);
                            byte ioBitMaskOld = (byte)(_ioOldReading & ioBitMask);
                            if (ioBitMask0 != ioBitMaskOld)
                            {
                                bool decreasePowerOn = false;
                                if ((ioBitMask0 > 0 && ioParams.DecreasePowerNormallyOff) ||
                                    (ioBitMask0 == 0 && !ioParams.DecreasePowerNormallyOff))
                                    decreasePowerOn = true;
                                MonitoringHelper.SendEvent(decreasePowerOn ?
                                    EventType.DecreaseOfMaxPowerStarted : EventType.DecreaseOfMaxPowerFinished,
                                    null, "Decrease power event", null);
                                _log.Warn("Current will be set due to modified DI. DI value:" + Convert.ToString(DigitalIOValues, 2));
                                // Both sockets recalculate their current on a pool thread. A
                                // socket without a registered method is skipped.
                                for (int i = 0; i < this._meterMgrList.Length; i++)
                                    if (this._SetCurrentOnInputLimitChangeMethods[i] != null)
                                        ThreadPool.QueueUserWorkItem(this._SetCurrentOnInputLimitChangeMethods[i]);
                            }
                        }
                        // Uses the same bits 0 and 1 as parking. The registered method runs on
                        // this thread, not the pool, so a slow handler delays the rest of the
                        // tick.
                        if (ioParams.ProtectionTripping)
                        {
                            for (byte i = 0; i < 2; i++)
                            {
                                byte ioBitMask = (byte)(DigitalIOValues & (1 << i));
                                byte ioBitMaskOld = (byte)(_ioOldReading & (1 << i));
                                if (ioBitMask != ioBitMaskOld)
                                {
                                    this._RCDTripAndAutoreclosureMethods[i](ioBitMask);
                                }
                            }

                        }
                        // Stored only after all three handlers have run, so each of them compares
                        // against the same previous byte.
                        _ioOldReading = DigitalIOValues;

                    }
                    
                    // Send parking occupied events if event is stable for at least 1 minute.
                    if (ioParams.ParkingOccupied)
                        for (int i = 0; i < 2; i++ )
                            if (DateTime.Now > _reportParkingOccupied[i]) 
                            {
                                // A due report sends one event for the spot, with socket text "1"
                                // or "2". Setting _FarFuture then disarms it until the next
                                // change.
                                string soc = (i == 0 ? "1" : "2");
                                string message = String.Format("Parking #{0} {1}.", soc, (_isParkingOccupied[i] ? "occupied" : "free"));
                                EventType eventType = _isParkingOccupied[i] ?
                                    EventType.IOController_ChargingSpotOccupied :
                                    EventType.IOController_ChargingSpotFree;
                                MonitoringHelper.SendEvent(eventType, soc, message, null);    
                                _reportParkingOccupied[i] = _FarFuture;
                            }
                    
                    ////
                    //// Now let's check current
                    ////
                    try
                    {
                        // Each registered meter is handled in turn. An exception anywhere in this
                        // loop is caught below, so the IEC handling still runs.
                        _timerTickExecutionPhase = (int)ExecutionPhaseEnum.CheckingCurrent;
                        ChStatSettings chStatSettings = ChStatSettings.Current;
                        for (int i = 0; i < _meterMgrList.Length; i++)
                        {
                            bool shouldStartCurrentTimeoutWatch = true; // first reading is always NaN - to properly record duration, timeoutWatch will be set at the second one
                            MeterManagerData meterData = _meterMgrList[i];
                            if (meterData == null)
                                continue;

                            // DLMS meters are skipped here entirely; their current is not taken
                            // from this reply.
                            if (meterData.IsDlmsMeter == false)
                            {
                                ushort maxAllowedCurrent = meterData.MaximumAllowedCurrent;
                                pathInCode += " 1";
                                // Meters are not read while the socket's feedback state is
                                // FeedbackOperationMode.
                                bool shouldReadTheseMeters = (meterData.SocketControllerStates.FeedbackState != FeedbackStateEnum.FeedbackOperationMode);
                                pathInCode += " 2";
                                // Meter health counters for socket i are added to slot 3 + i.
                                ModbusReadingHealth meterHealth = new ModbusReadingHealth(retValues, this.MeterHealthRegister[meterData.SocketIdx]);
                                _readStats[3 + i].Errors += meterHealth.Errors;
                                _readStats[3 + i].Readings += meterHealth.Readings;
                                if (meterHealth.Errors > meterHealth.Readings)
                                    _log.Warn("Meter Errors: {0} > Meter Readings: {1}",
                                        meterHealth.Errors, meterHealth.Readings);
                                if (meterHealth.Errors > 0)
                                    _log.Warn("IO Controller reported error in reading meter {0}: {1} errors / {2} reads.",
                                        meterData.SocketCode, meterHealth.Errors, meterHealth.Readings);
                                // With reading off, the bad-reading timer is cleared and the state
                                // set to OK, so when reading resumes a fresh 5 s and 30 s count
                                // starts instead of counting the paused time. LastCurrent keeps
                                // its old value.
                                if (maxAllowedCurrent < 1 || !shouldReadTheseMeters)
                                {
                                    meterData.LastNonNullCurrent.Reset();
                                    meterData.ReadingState = MeterReadingState.OK;
                                }
                                else
                                {
                                    // Optical managers get the bytes in stored order, and other
                                    // managers get them reversed per float. The 12 bytes give
                                    // three floats.
                                    if (meterData.MeterReadingManager is OpticalMeterReadingManager)
                                        currentArray = BytesToSingles_OpticalReader(retValues, MeterCurrentIdx[meterData.SocketIdx], 12);
                                    else
                                        currentArray = BytesToSingles_ChineseMeters( retValues, MeterCurrentIdx[meterData.SocketIdx], 12);
                                    CarPhasesEnum oCarActualPhases = CarPhasesEnum.Unknown;
                                    float newCurrent = meterData.MeterReadingManager.ParseCurrent(currentArray, meterHealth, meterData.OwnUsageA, meterData.OwnUsagePhase, out oCarActualPhases);
                                    // A known phase value that differs from the last one queues
                                    // the socket's single-phase method with the new value. Unknown
                                    // is stored but triggers nothing.
                                    if (oCarActualPhases != CarPhasesEnum.Unknown && meterData.LastCarActualPhases != oCarActualPhases)
                                    {
                                        _log.Info("Car Actual Phases on soc{0} changed to {1}", meterData.SocketCode, oCarActualPhases);
                                        ThreadPool.QueueUserWorkItem(this._SetCurrentForSinglePhaseMethods[i], oCarActualPhases);
                                    }
                                    meterData.LastCarActualPhases = oCarActualPhases;
                                    // On the first read after a pause, the good-read timer starts
                                    // now, and this tick's bad-reading logs stay quiet.
                                    if (!meterData.LastNonNullCurrent.IsRunning)
                                    {
                                        meterData.LastNonNullCurrent.Reset();
                                        meterData.LastNonNullCurrent.Start();
                                        shouldStartCurrentTimeoutWatch = false;
                                    }
                                    if (!meterHealth.AtLeastOneSuccessfulReading || float.IsNaN(newCurrent))
                                    {
                                        // Once in LongTimeBadReadings, further bad readings skip
                                        // the rest of this meter's handling, including the
                                        // over-current check, until a good reading arrives.
                                        if (meterData.ReadingState == MeterReadingState.LongTimeBadReadings)
                                            continue;
                                        long lastNonNullCurrentMs = meterData.LastNonNullCurrent.ElapsedMilliseconds;
                                        if (shouldStartCurrentTimeoutWatch)
                                        {
                                            if (float.IsNaN(newCurrent))
                                                _log.Warn("Current on #{0} is NaN!", meterData.SocketCode);
                                            _log.Debug("No successful current readings (last good reading: {0} ms ago)", lastNonNullCurrentMs);
                                        }
                                        // For example, if the last good current was 31 s ago,
                                        // 31000 ms exceeds 30000, so the error callback is queued
                                        // once and the state becomes LongTimeBadReadings. At 6 s
                                        // in state OK, the MeterReadingProblem event is queued
                                        // instead.
                                        if (lastNonNullCurrentMs > BadCurrentReadingLongTimeLimit)
                                        {
                                            meterData.LastCurrent = null;
                                            _log.Error("Last non-null, non-NaN current was read {0} ms ago!", 
                                                meterData.LastNonNullCurrent.ElapsedMilliseconds);
                                            ThreadPool.QueueUserWorkItem(meterData.OnErrorMethod, null);
                                            meterData.ReadingState = MeterReadingState.LongTimeBadReadings;
                                        }
                                        else if (meterData.ReadingState == MeterReadingState.OK && meterData.LastNonNullCurrent.ElapsedMilliseconds > BadCurrentReadingShortTimeLimit)
                                        {
                                            MonitoringHelper.QueueEventWithoutSending(EventType.MeterReadingProblem, meterData.SocketCode, "Could not read meter for " + meterData.LastNonNullCurrent.ElapsedMilliseconds.ToString() + " ms", null);
                                            _log.Debug("Back in ModbusListener after sending event");
                                            meterData.ReadingState = MeterReadingState.ShortTimeBadReadings;
                                        }
                                    }
                                    else
                                    {
                                        if (shouldStartCurrentTimeoutWatch == false)
                                            _log.Debug("No successful current readings (first meter reading after a pause)");
                                        // A good current restarts the timer, sets the state back
                                        // to OK and replaces LastCurrent.
                                        meterData.LastNonNullCurrent.Reset();
                                        meterData.LastNonNullCurrent.Start();
                                        meterData.ReadingState = MeterReadingState.OK;
                                        meterData.LastCurrent = newCurrent; 
                                    }

                                    if (meterData.EnableMaxCurrentChecking == true)
                                    {
                                        if (meterData.ReadingState == MeterReadingState.LongTimeBadReadings)
                                        {
                                            // no current to check, so stop if already started, in order not to compare with the last value
                                            meterData.CurrentOver110PercentSince.Stop();
                                            meterData.CurrentOver120PercentSince.Stop();
                                        }
                                        else
                                        {
                                            // Null here only if no good current has arrived since
                                            // registration. It is treated as 0 A, so both watches
                                            // stop.
                                            if (meterData.LastCurrent == null)
                                            {
                                                _log.Warn("meterData.LastCurrent is NULL");
                                                meterData.LastCurrent = 0.0f;
                                            }
                                            // maxAllowedCurrent is at least 1 in this branch. For
                                            // example, 39 A on a 32 A limit gives 1.22, which is
                                            // over both thresholds, while 36 A gives 1.125, which
                                            // is over 110 % only.
                                            float lastCurrentToCheck = (float)meterData.LastCurrent / maxAllowedCurrent;
                                            string errorMessage = "";
                                            string errorMessageTemplate = "Current was more than {0} percent over the allowed maximum ({1}) for {2:0}s. Will stop charging.";
                                            bool shouldSendError = false;
                                            // Above 1.2, the first tick starts the watch and later
                                            // ticks compare its elapsed time against 8 s. Once the
                                            // ratio drops to 1.2 or below, the watch stops, and
                                            // the next exceedance counts from zero again.
                                            if (lastCurrentToCheck > 1.2)
                                            {
                                                if (meterData.CurrentOver120PercentSince.IsRunning)
                                                {
                                                    if (meterData.CurrentOver120PercentSince.ElapsedMilliseconds > MaximumTimeOver120Percent)
                                                    {
                                                        errorMessage = String.Format(errorMessageTemplate, "120", maxAllowedCurrent.ToString(),
                                                            meterData.CurrentOver120PercentSince.Elapsed.TotalSeconds.ToString());
                                                        shouldSendError = true;
                                                    }
                                                }
                                                else
                                                {
                                                    meterData.CurrentOver120PercentSince.Reset();
                                                    meterData.CurrentOver120PercentSince.Start();
                                                }
                                                _log.Info("Current on #" + meterData.SocketCode + " over 120 percent: " + meterData.LastCurrent.Value);
                                            }
                                            else
                                            {
                                                meterData.CurrentOver120PercentSince.Stop();
                                            }
                                            // Checked after the 120 % block, so when both limits
                                            // trip, the 110 % message is the one sent. For
                                            // example, 36 A on a 32 A limit held for more than 98
                                            // s stops charging.
                                            if (lastCurrentToCheck > 1.1)
                                            {
                                                if (meterData.CurrentOver110PercentSince.IsRunning)
                                                {
                                                    if (meterData.CurrentOver110PercentSince.ElapsedMilliseconds > MaximumTimeOver110Percent)
                                                    {
                                                        errorMessage = String.Format(errorMessageTemplate, "110", maxAllowedCurrent.ToString(),
                                                            meterData.CurrentOver110PercentSince.Elapsed.TotalSeconds.ToString());
                                                        shouldSendError = true;
                                                    }
                                                }
                                                else
                                                {
                                                    meterData.CurrentOver110PercentSince.Reset();
                                                    meterData.CurrentOver110PercentSince.Start();
                                                }
                                                _log.Info("Current on #" + meterData.SocketCode + " over 110 percent: " + meterData.LastCurrent.Value);
                                            }
                                            else
                                            {
                                                meterData.CurrentOver110PercentSince.Stop();
                                            }
                                            if (shouldSendError)
                                            {
                                                // Zeroing the limit turns off meter reading for this
                                                // socket until SetMaximumAllowedCurrent sets it
                                                // again, so the stop is requested only once.
                                                _timerTickExecutionPhase = (int)ExecutionPhaseEnum.CurrentTooHigh;
                                                _log.Warn(errorMessage);
                                                meterData.MaximumAllowedCurrent = 0;
                                                meterData.CurrentOver110PercentSince.Stop();
                                                meterData.CurrentOver120PercentSince.Stop();
                                                if (_myState != ModbusListenerStateEnum.Started)
                                                {
                                                    _log.Warn("Exiting Timer_Tick. _myState != Started");
                                                    return;
                                                }
                                                // The socket's callback gets the formatted message
                                                // as its state object.
                                                ThreadPool.QueueUserWorkItem(meterData.OnCurrentTooHighMethod, errorMessage);
                                            }
                                        }
                                    }
                                    // Checked after each meter, so a Stop or an out-of-order
                                    // station cuts the tick short before the IEC handling.
                                    if (_myState != ModbusListenerStateEnum.Started)
                                    {
                                        _log.Warn("Exiting Timer_Tick. _myState != Started");
                                        return;
                                    }
                                    else if (IsStationOutOfOrder)
                                    {
                                        _log.Warn("Exiting Timer_Tick. IsStationOutOfOrder=true");
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Caught here so that a failure in the current check still lets IEC flags
                        // be processed on this tick. pathInCode shows how far the loop got.
                        _log.ErrorException("Exception while checking current. test: " + pathInCode, ex);
                    }
                    ////
                    //// -- current check END
                    ////

                    _timerTickExecutionPhase = (int)ExecutionPhaseEnum.CheckingIEC;
                    pathInCode += "E";
                    if (_myState != ModbusListenerStateEnum.Started)
                    {
                        _log.Warn("Exiting Timer_Tick. _myState != Started");
                        return;
                    }

                    pathInCode += "F";
                    // The reply is unusable for IEC when the controller saw no good IEC read, its
                    // status byte was 2, or the IEC reset bit was set.
                    if (iecReadingHealth.NoSuccessfulReadings || isIoControllerError || iecControllerWasReset)
                    {
                        //////
                        // IEC reading error
                        //////
                        if (iecReadingHealth.Readings == 0)
                        {
                            // Zero reads counts as neither success nor failure, so the counters
                            // and the reconnection state stay as they are.
                            _log.Warn("IO Controller reported 0 readings of IEC. This could be due to many commands being sent to IO Controller in quick succession.");
                        }
                        else
                        {
                            // Puts the reconnection states back to BadReadings from any step, so
                            // the whole sequence restarts after the next good tick.
                            _timerTickExecutionPhase = (int)ExecutionPhaseEnum.IecFlagsError;
                            _lastFailedIECRead.Reset();
                            _lastFailedIECRead.Start();
                            _iecReadingStatus.FailedAttemptsAtReadingFlags++;
                            _iecReadingStatus.Status = IECReadingStatusEnum.BadReadings;
                            if (iecReadingHealth.NoSuccessfulReadings)
                            {
                                _log.Warn("IO Controller reported error in reading IEC: {0} errors / {1} reads.",
                                    iecReadingHealth.Errors, iecReadingHealth.Readings);
                            }
                            if (_iecReadingStatus.FailedAttemptsAtReadingFlags == MaxFailedAttemptsAtReadingIECFlags + 1)
                                OnIECError();
                        }
                    }
                    else
                    {
                        //////
                        // no IEC reading error 
                        //////
                        _timerTickExecutionPhase = (int)ExecutionPhaseEnum.IecFlagsProcessing;
                        // Restarted on every good IEC read, so LastSucessfulSocketControllerPoll
                        // reports this tick's time.
                        _lastSucessfulIECRead.Reset();
                        _lastSucessfulIECRead.Start();

                        // First, update _iecReadingStatus.Status
                        IECReadingStatusEnum oldStatus = _iecReadingStatus.Status;
                        // Advances the reconnection states by one step per good tick. For example,
                        // after failures the first good tick gives Reconnected, the second starts
                        // the 5 s watch, the first tick at 5000 ms or more gives
                        // ResumingPreviousState, and the next tick returns to NormalReading.
                        switch (_iecReadingStatus.Status)
                        {
                            case (IECReadingStatusEnum.BeforeReading):
                            case (IECReadingStatusEnum.NormalReading):
                                _iecReadingStatus.Status = IECReadingStatusEnum.NormalReading;
                                // Kept only during normal reading, so after a failure it holds the
                                // flags from before the failure for the reset callbacks.
                                if (_iecReadingStatus.OldReadingForIecReconnect != iecReading)
                                {
                                    _iecReadingStatus.OldReadingForIecReconnect = iecReading;
                                    _log.Debug("OldReadingForIecReconnect = " + Convert.ToString(_iecReadingStatus.OldReadingForIecReconnect, 2));
                                }
                                break;
                            case (IECReadingStatusEnum.BadReadings):
                                _iecReadingStatus.Status = IECReadingStatusEnum.Reconnected;
                                break;
                            case (IECReadingStatusEnum.Reconnected):
                                _iecReadingStatus.Status = IECReadingStatusEnum.Reconnected_FlagsStabilizing;
                                _iecFlagsStabilizingWatch.Reset();
                                _iecFlagsStabilizingWatch.Start();
                                break;
                            case (IECReadingStatusEnum.Reconnected_FlagsStabilizing):
                                if (_iecFlagsStabilizingWatch.ElapsedMilliseconds >= IecFlagsStabilizingTimeout)
                                    _iecReadingStatus.Status = IECReadingStatusEnum.ResumingPreviousState;
                                break;
                            case (IECReadingStatusEnum.ResumingPreviousState):
                                _iecFlagsStabilizingWatch.Reset();
                                _iecReadingStatus.Status = IECReadingStatusEnum.NormalReading;
                                break;
                            default:
                                _log.Error("Unexpected IEC Reading Status: " + _iecReadingStatus.Status.ToString());
                                break;
                        }
                        if (_iecReadingStatus.Status != oldStatus)
                            _log.Info("IecReadingStatus changed to " + _iecReadingStatus.Status.ToString());

                        // IEC successful read
                        if (_iecReadingStatus.FailedAttemptsAtReadingFlags > 0)
                        {
                            // The failure count resets only here, after a good IEC read, and not
                            // after a good IO read alone.
                            _log.Info("IEC Controller: successful read after " + _iecReadingStatus.FailedAttemptsAtReadingFlags + " failures");
                            _iecReadingStatus.FailedAttemptsAtReadingFlags = 0;
                        }
                        
                        //////
                        // Analyze what should be done now
                        //////
                        bool stateAllowsHandlingChanges = false;
                        // What each state permits. NormalReading handles changes and sends events,
                        // ResumingPreviousState updates internal state only, and both reconnected
                        // states ignore changes.
                        bool stateAllowsSendingEvents = false;
                        string reasonForStateBehaviour = "";
                        switch (_iecReadingStatus.Status)
                        {
                            case (IECReadingStatusEnum.NormalReading):
                                stateAllowsHandlingChanges = true;
                                stateAllowsSendingEvents = true;
                                break;
                            case (IECReadingStatusEnum.Reconnected):
                                stateAllowsHandlingChanges = false;
                                stateAllowsSendingEvents = false;
                                reasonForStateBehaviour = "(Ignoring these changes due to IECReadingStatusEnum.Reconnected)";
                                break;
                            case (IECReadingStatusEnum.Reconnected_FlagsStabilizing):
                                stateAllowsHandlingChanges = false;
                                stateAllowsSendingEvents = false;
                                reasonForStateBehaviour = "(Ignoring these changes due to IECReadingStatusEnum.Reconnected_FlagsStabilized)";
                                break;
                            case (IECReadingStatusEnum.ResumingPreviousState) :
                                stateAllowsHandlingChanges = true;
                                stateAllowsSendingEvents = false;
                                reasonForStateBehaviour = "(Will only update flags without sending flag events due to IECReadingStatusEnum.ResumingPreviousState)";
                                break;
                            default:
                                // Only BeforeReading and BadReadings could reach this point. Both
                                // leave changes unhandled.
                                _log.Error("Invalid status at this point in code: " + _iecReadingStatus.Status.ToString());
                                reasonForStateBehaviour = "(Ignoring these changes due to invalid IEC Reading Status)";
                                break;
                        }

                        //////
                        // State-agnostic processing of the flags
                        //////
                        if (iecReading != _iecReadingStatus.OldReading)
                        {
                            string iecFlagChange = "IEC Controller new val: "
                                + Convert.ToString(iecReading, 2)
                                + " (changed from "
                                + Convert.ToString(_iecReadingStatus.OldReading, 2)
                                + ") " + reasonForStateBehaviour;
                            Utils.Info(_log, iecFlagChange);

                            // remember charging cable plugged-in flag
                            _timerTickExecutionPhase = (int)ExecutionPhaseEnum.IecFlagsChanged;
                            // Bit 0 for socket 0 and bit 8 for socket 1.
                            _isCableInStation[0] = ((iecReading & 0x0001) > 0);
                            _isCableInStation[1] = (((iecReading >> 8) & 0x0001) > 0);

                            // When changes are not handled, OldReading stays as it was, so a
                            // change seen during reconnection is compared again and applied once
                            // the state allows it.
                            if (stateAllowsHandlingChanges)
                            {
                                WaitCallback[] toCall = new WaitCallback[IECNumberOfBits];
                                bool[] toCallArgs = new bool[IECNumberOfBits];
                                int toCallNum = 0;

                                // Each registered bit that differs from OldReading is collected
                                // with its new value. For example, going from OldReading 0x0001 to
                                // a reading of 0x0105 changes bit 2 (socket 0 CarReady, true) and
                                // bit 8 (socket 1 PluggedInStation, true).
                                for (int i = 0; i < IECNumberOfBits; i++)
                                {
                                    Int32 flag = 0x0001 << i;
                                    if (_IECFlagList[i] != null)
                                    {
                                        // With per-socket feedback bytes, the Feedback bit is
                                        // skipped, and feedback comes from the byte array further
                                        // down.
                                        if (this._isFeedbackRepresentedAsOneFlag == false &&
                                            _IECFlagList[i].FlagType == IECFlagType.Feedback)
                                            continue;
                                        // update states within this class only according to flags
                                        if ((_iecReadingStatus.OldReading & flag) == (iecReading & flag))
                                            continue;
                                        bool newValue = ((iecReading & flag) == flag);
                                        toCall[toCallNum] = _IECFlagList[i].MethodToCall;
                                        toCallArgs[toCallNum] = newValue;
                                        toCallNum++;
                                        
                                        // Bits 0 to 7 belong to socket 0 and bits 8 to 15 to
                                        // socket 1.
                                        int meterIndex = i / 8;
                                        if (_IECFlagList[i].FlagType == IECFlagType.CarReady)
                                        {
                                            _meterMgrList[meterIndex].IsCarReady = newValue;
                                            _log.Debug("ML Soc {0} CarReady = {1}", _meterMgrList[meterIndex].SocketCode, newValue);
                                        }
                                        else if (_IECFlagList[i].FlagType == IECFlagType.PluggedInCar)
                                        {
                                            _meterMgrList[meterIndex].IsCableInCar = newValue;
                                            _log.Debug("ML Soc {0} PluggedInCar = {1}", _meterMgrList[meterIndex].SocketCode, newValue);
                                        }
                                        else if (this._isFeedbackRepresentedAsOneFlag == true &&
                                            _IECFlagList[i].FlagType == IECFlagType.Feedback)
                                        {
                                            _meterMgrList[meterIndex].SocketControllerStates.SetFeedbackState(newValue, IOReadingWatch);
                                            _log.Debug("ML Soc {0} HasFeedback = {1}", _meterMgrList[meterIndex].SocketCode, newValue);
                                        }
                                    }
                                }

                                // then, update old value
                                _iecReadingStatus.OldReading = iecReading;

                                // abort here if state changed
                                if ( _myState != ModbusListenerStateEnum.Started)
                                    {
                                        _log.Warn("Exiting Timer_Tick. _myState != Started");
                                        return;
                                    }

                                // send events according to the state
                                if (stateAllowsSendingEvents)
                                {
                                    // Callbacks are queued only after internal state is updated,
                                    // with the flag's new bool as the state object. A failure to
                                    // queue one callback does not stop the rest.
                                    _timerTickExecutionPhase = (int)ExecutionPhaseEnum.SendingIecFlagEvents;
                                    for (int i = 0; i < toCallNum; i++)
                                    {
                                        try
                                        {
                                            // In this case, StateObject is set to true/false of the flag
                                            ThreadPool.QueueUserWorkItem(toCall[i], toCallArgs[i]);
                                        }
                                        catch (Exception ex)
                                        {
                                            _log.ErrorException("Could not queue flag event", ex);
                                        }
                                    }
                                }
                                
                            }
                        }
                        
                        pathInCode += "G";

                        //
                        // feedback array processing
                        //
                        if (this._isFeedbackRepresentedAsOneFlag == false)
                        {
                            // Used only when the firmware sends a feedback byte per socket.
                            _timerTickExecutionPhase = (int)ExecutionPhaseEnum.IecFeedbackFlagsProcessing;
                            if (iecFeedbackArray == null)
                                _log.Error("iecFeedbackArray == null");
                            if (_iecReadingStatus.OldFeedbackArray == null)
                                _log.Error("_iecReadingStatus.OldFeedbackArray == null");
                            WaitCallback[] toCall = new WaitCallback[2];
                            byte[] toCallArgs = new byte[2];
                            int toCallNum = 0;
                            
                            for (int i = 0; i < 2; i++)
                            {
                                // Whole bytes are compared, but only a change in bits 0 to 2 is
                                // acted on and stored in OldFeedbackArray.
                                if (iecFeedbackArray[i] == _iecReadingStatus.OldFeedbackArray[i])
                                    continue;
                                Utils.Info(_log, "SocketIdx {0} IEC Feedback Array new val: {1} (changed from {2}) {3}",
                                    i, Convert.ToString(iecFeedbackArray[i], 2),
                                    Convert.ToString(_iecReadingStatus.OldFeedbackArray[i], 2), reasonForStateBehaviour);
                                if (stateAllowsHandlingChanges)
                                {
                                    int newFeedbackBits = iecFeedbackArray[i] & 0x7;
                                    int oldFeedbackBits = _iecReadingStatus.OldFeedbackArray[i] & 0x7;
                                    MeterManagerData meterData = this._meterMgrList[i];
                                    if (meterData == null)
                                        _log.Error("meterData for chargingSpotIndex {0} is null!", i);
                                    if (newFeedbackBits != oldFeedbackBits)
                                    {
                                        meterData.SocketControllerStates.SetFeedbackState((byte)newFeedbackBits, IOReadingWatch);
                                        pathInCode += "H" + i;
                                        try
                                        {
                                            // Feedback's registration slot is 3 for socket 0 and
                                            // 11 for socket 1. For example, a byte of 0x0B gives
                                            // feedback bits 3; its bit 3 is the self-test marker
                                            // handled earlier.
                                            int methodIndex = (int)IECFlagType.Feedback + (i * 8);
                                            if (methodIndex >= this._IECFlagList.Length)
                                                _log.Error("methodIndex >= _IECFlagList.Length (methodIndex={0}, _IECFlagList.Length={1}", methodIndex, _IECFlagList.Length);
                                            else
                                            {
                                                if (this._IECFlagList[methodIndex].MethodToCall != null)
                                                {
                                                    pathInCode += "i";
                                                    toCall[toCallNum] = this._IECFlagList[methodIndex].MethodToCall;
                                                    toCallArgs[toCallNum] = (byte)newFeedbackBits;
                                                    toCallNum++;
                                                    pathInCode += "I";
                                                }
                                            }
                                            pathInCode += "j";
                                        }
                                        catch (Exception ex)
                                        {
                                            _log.ErrorException("Error in preparing a callback as a result of feedback array change on chargingSpotIndex " + i, ex);
                                        }
                                        // Stored only after a handled change, so during
                                        // reconnection the old byte is kept and compared again
                                        // later.
                                        _iecReadingStatus.OldFeedbackArray[i] = iecFeedbackArray[i];
                                        pathInCode += "J";
                                    }

                                    if (_myState != ModbusListenerStateEnum.Started)
                                    {
                                        _log.Warn("Exiting Timer_Tick. _myState != Started");
                                        return;
                                    }

                                }
                            }
                            // Each callback gets the three feedback bits as a byte, and is queued
                            // only in NormalReading.
                            if (stateAllowsSendingEvents)
                            {
                                _timerTickExecutionPhase = (int)ExecutionPhaseEnum.IecFeedbackFlagsSending;
                                for (int i = 0; i < toCallNum; i++)
                                {
                                    pathInCode += "K" + i;
                                    try
                                    {
                                        // In this case, StateObject is set to the feedback bits
                                        ThreadPool.QueueUserWorkItem(toCall[i], toCallArgs[i]);
                                    }
                                    catch (Exception ex)
                                    {
                                        _log.ErrorException("Could not queue feedback changed event", ex);
                                    }
                                }
                            }
                        }

                        ////
                        //// Call IEC reset methods if necessary
                        ////
                        if (_iecReadingStatus.Status == IECReadingStatusEnum.ResumingPreviousState)
                        {
                            // Runs on the single tick spent in ResumingPreviousState. Each
                            // socket's callback gets its eight bits from before the failure and
                            // from now. For example, OldReadingForIecReconnect 0x0307 and a
                            // reading of 0x0105 give socket 1 00000111 to 00000101 and socket 2
                            // 00000011 to 00000001.
                            _timerTickExecutionPhase = (int)ExecutionPhaseEnum.IecResumingPreviousState;
                            for (int i = 0; i < this._IECResetMethods.Length; i++)
                            {
                                _timerTickExecutionPhase = (int)ExecutionPhaseEnum.IecResumingPreviousState;
                                WaitCallback resetCallback = _IECResetMethods[i];
                                if (resetCallback != null)
                                {
                                    long localNewReading = 0, localOldReading = 0;
                                    if (i == 0)
                                    {
                                        localNewReading = iecReading & 0xffL;
                                        localOldReading = this._iecReadingStatus.OldReadingForIecReconnect & 0xffL;
                                    }
                                    else
                                    {
                                        localNewReading = iecReading >> 8;
                                        localOldReading = this._iecReadingStatus.OldReadingForIecReconnect >> 8;
                                    }
                                    string beforeReset = Convert.ToString(localOldReading, 2).PadLeft(8, '0');
                                    string afterReset = Convert.ToString(localNewReading, 2).PadLeft(8, '0');
                                    _log.Debug(
                                        "Soc {0} beforeReset: {1} afterReset: {2}",
                                        i + 1, beforeReset, afterReset);
                                    IecResetParameters pars = new IecResetParameters();
                                    pars.FlagsBeforeReset = (byte)localOldReading;
                                    pars.FlagsAfterReset = (byte)localNewReading;
                                    _timerTickExecutionPhase = (int)ExecutionPhaseEnum.CallingIecResetMethod;
                                    ThreadPool.QueueUserWorkItem(resetCallback, pars);
                                }
                            }
                            // The station-wide method is queued after the per-socket ones, with a
                            // null state object.
                            if (_IECResetStationMethod != null)
                                ThreadPool.QueueUserWorkItem(_IECResetStationMethod, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the tick here, and the finally still rearms the timer.
                _log.ErrorException("Path: " + pathInCode, ex);
            }
            finally
            {
                // Cleanup retries the timer lock up to 10 times
                // (MaxFailedAttemptsAtReadingIECFlags), sleeping about 2.3 s between tries. If
                // every try fails, an alert is sent and the reentry flag stays set, so later
                // callbacks from the 10 s period leave at once.
                long execMs = 0;
                _timerTickExecutionPhase = (int)ExecutionPhaseEnum.Finally;
                bool hadLock = false;
                for (int i = 0; i < MaxFailedAttemptsAtReadingIECFlags; i++)
                {
                    try
                    {
                        _lockTimer.AcquireWriterLock(Const.DefaultLockingWait, "Timer_Tick clean-up");
                        hadLock = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Could not perform Timer_Tick cleanup!", ex);
                        Thread.Sleep(2345);
                    }
                }
                if (hadLock == false)
                {
                    Alerter.Instance.SendAlert(Alerter.AlertEnum.TimerTickCleanUp, "Possible deadlock: could not perform Timer_Tick cleanup!", _log);
                }
                else
                {
                    try
                    {
                        _executionWatch.Stop();
                        execMs = _executionWatch.ElapsedMilliseconds;
                        _allModbusListenerExecutions++;
                        _executionWatch.Reset();
                        // Rearmed 900 ms after completion, with the 10 s period as a backstop.
                        // Outside Started the timer is disabled, matching Stop.
                        if (_myState == ModbusListenerStateEnum.Started)
                            _listenerTimer.Change(TimerInterval, MaximumTimerDelay);
                        else
                            _listenerTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _timerTickExecutionPhase = (int)ExecutionPhaseEnum.NotStarted;
                        _isTimerTickExecuting = false;
                    }
                    finally
                    {
                        _lockTimer.ReleaseWriterLock();
                    }
                    
                    // For example, a 700 ms tick logs a warning, while one of 6000 ms or more logs
                    // an error and queues an IOController event.
                    if ( execMs > NormalExecutionLimit )
                    {
                        _tooLongModbusListenerExecutions++;
                        string msg = "ModbusListener took more than " + NormalExecutionLimit + " ms. "
                            + "Total time: " + execMs + " ms; reading IO: " + modbusReadMs + " ms";
                        if (execMs < NormalExecutionLimit * 10)
                        {
                            _log.Warn(msg);
                        }
                        else
                        {
                            _log.Error(msg);
                            MonitoringHelper.QueueEventWithoutSending(EventType.IOController, "", msg, null);
                        }
                    }
                    // Per-period totals that WriteStatistics reads and resets, kept under the same
                    // lock that it takes.
                    _lockModbusListenerExecutionsSinceLastReport.AcquireWriterLock(Const.LongLockingWait, "WriteStatistics");
                    try
                    {
                        _modbusListenerExecutionsSinceLastReport++;
                        _totalMsOfModbusListenerExecutionsSinceLastReport += execMs;
                    }
                    finally
                    {
                        _lockModbusListenerExecutionsSinceLastReport.ReleaseWriterLock();
                    }
                }
            }
        }
        /// <summary>
        /// Decodes rawLength bytes from startIdx into rawLength/4 floats, reversing each group of
        /// four before BitConverter, which uses the machine's byte order. Returns null for a null
        /// array, a non-positive length, a negative start or a range past the end. For example, 12
        /// bytes at offset 12 use bytes 12 to 23 and give three floats.
        /// </summary>
        private static float[] BytesToSingles_ChineseMeters(byte[] values, int startIdx, int rawLength)
        {
            if (values != null && rawLength > 0 && startIdx >= 0 && startIdx + rawLength <= values.Length)
            {
                float[] retValue = new float[rawLength / 4];
                for (int i = 0; i < rawLength; i += 4)
                {
                    int j = startIdx + i;
                    byte[] crtBytes = new byte[] { values[j + 3], values[j + 2], values[j + 1], values[j] };
                    retValue[i / 4] = BitConverter.ToSingle(crtBytes, 0);
                }
                return retValue;
            }
            else
                return null;
        }
        /// <summary>
        /// Same range checks and float count as the method above, but each group of four bytes is
        /// passed to BitConverter in stored order.
        /// </summary>
        private static float[] BytesToSingles_OpticalReader(byte[] values, int startIdx, int rawLength)
        {
            if (values != null && rawLength > 0 && startIdx >= 0 && startIdx + rawLength <= values.Length)
            {
                float[] retValue = new float[rawLength / 4];
                for (int i = 0; i < rawLength; i += 4)
                {
                    int j = startIdx + i;
                    byte[] crtBytes = new byte[] { values[j + 0], values[j + 1], values[j + 2], values[j + 3]};
                    retValue[i / 4] = BitConverter.ToSingle(crtBytes, 0);
                }
                return retValue;
            }
            else
                return null;
        }


    }
}
