using System;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Takes one meter reading per socket at every 15-minute boundary and saves the last value in
    /// the station state file, so it can be restored after a power loss.
    /// </summary>
    public class LoadProfileWorker : IDisposable
    {
        #region Members

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Zadnja vrednost števca
        /// </summary>
        private float? _lastMeterValue = null;

        /// <summary>
        /// Čas ko je bila prebrana zadnja vrednost števca
        /// </summary>
        private Nullable<DateTime> _lastMeterValueTstampUTC = null;

        /// <summary>
        /// Energija prenešena po socketu v obdobju zadnje vrednosti števca in trenutne vrednosti števca
        /// </summary>
        private float? _lastEnergyActive = null;

        /// <summary>
        /// Energija prenešena po socketu v obdobju zadnje vrednosti števca in trenutne vrednosti števca
        /// </summary>
        public float? EnergyActive
        {
            get { return _lastEnergyActive; }
        }

        public DateTime? EnergyActiveTimestamp
        {
            get { return _lastMeterValueTstampUTC; }
        }

        /// <summary>
        /// Timer za posodabljanje v bazo
        /// </summary>
        private Timer _dbUpdateTimer = null;

        /// <summary>
        /// Za ključine sekcije pri branju in pisanju
        /// </summary>
        private object _updatingValues = new object();

        /// <summary>
        /// Razred za branje števca
        /// </summary>
        private IMeterReadingManager _meterReadingManager = null;

        private string _socketCode = "";
        private bool _timerStopped = false;
        private bool _disposed = false;
        #endregion
        /// <summary>
        /// The saved state is restored before the first update runs, so energy is measured against
        /// the value read before the restart.
        /// </summary>
        public LoadProfileWorker(IMeterReadingManager meterReadingManager, LoadProfileData loadProfileData, string socketCode)
        {

            _meterReadingManager = meterReadingManager;
            // The timer is created stopped; the first update runs at once, and its finally block
            // schedules each next run.
            _dbUpdateTimer = new Timer(AddOrUpdateLoadProfileData, null, Timeout.Infinite, Timeout.Infinite);
            _socketCode = socketCode;

            if(loadProfileData != null)
            {
                _lastMeterValue = loadProfileData.MeterValueForLoadProfile;
                _lastMeterValueTstampUTC = loadProfileData.MeterValueTimestampUTC;
            }

            // When true is passed, the first update places the reference interval from the saved
            // timestamp instead of from the present time.
            AddOrUpdateLoadProfileData(true);
        }

        /// <summary>
        /// Izračuna koliko ticov manjka do naslednjega intervala
        /// </summary>
        /// <returns></returns>
        private int GetNextTimerTick()
        {
            DateTime nextIntervalTimeUTC = GetStartOfLoadProfileIntervalUTC(DateTime.Now).AddMinutes(15);
            DateTime nowUTC = DateTime.Now.ToUniversalTime();

            int timeDifference;
            // Duration makes the value absolute, so if the boundary has already passed, the wait
            // is its distance away rather than a negative due time.
            timeDifference = (int)nextIntervalTimeUTC.Subtract(nowUTC).Duration().TotalSeconds;

            return timeDifference * 1000;
        }

        /// <summary>
        /// Ugasnemo Timer (pri prehodu v pasivni način)
        /// </summary>
        public void StopTimer()
        {
            // Taken so that a running update finishes first and does not arm the timer again.
            lock (_updatingValues)
            {
                _timerStopped = true;
                _dbUpdateTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Izračun začetka aktivnega obdobja glede na podan čas
        /// </summary>
        /// <param name="referenceTime"></param>
        /// <returns></returns>
        public DateTime GetStartOfLoadProfileIntervalUTC(DateTime referenceTime)
        {
            //Izračunam kolikšna je razlika med začetkom aktivnega obdobja in trenunkim časom
            int minut = referenceTime.Minute;
            // For example, 10:37:20 gives 7 minutes and 20 seconds, so the interval starts at
            // 10:30:00. Milliseconds are kept.
            int razlikaMinut = minut % 15;
            TimeSpan razlikaCasa = new TimeSpan(0, razlikaMinut, referenceTime.Second); //NB! Če sekundo odštejemo se za 1 drugo zgodi prehitro izveri, če tega ne storimo pa se ob konca ure zgodi prepozno
            return referenceTime.Subtract(razlikaCasa).ToUniversalTime();
        }

        /// <summary>
        /// Metoda za dodajanje/posodabljanje vrednosti LP v tabeli LoadProfiles
        /// </summary>
        private void AddOrUpdateLoadProfileData(object objFirstCall)
        {
            //Preprečim paralelno vstopanje
            lock (_updatingValues)
            {
                try
                {
                    Utils.Debug(_log, "AddOrUpdateLoadProfileData start");

                    DateTime referenceTime;

                    // Energy is worked out only once a previous value and its time are both known;
                    // otherwise this run only takes the starting reading.
                    if (_lastMeterValueTstampUTC.HasValue && _lastMeterValue.HasValue)
                    {
                        bool firstCall = false;
                        if (objFirstCall != null) firstCall = (bool)objFirstCall;

                        if (firstCall)
                        {
                            referenceTime = GetStartOfLoadProfileIntervalUTC(_lastMeterValueTstampUTC.Value);
                        }
                        else
                        {
                            referenceTime = GetStartOfLoadProfileIntervalUTC(DateTime.Now);
                        }

                        // Read meter value trikrat, da se potrudmo, da dobimo vrenost.
                        float? meterReading = null;
                        // Up to three tries are made; if all fail, EnergyActive becomes null for
                        // this interval.
                        for (int i = 0; i < 3; ++i)
                        {
                            meterReading = _meterReadingManager.ReadMeterValue(TaskPriority.High);

                            if (meterReading != null)
                            {
                                break;
                            }
                        }

                        if (meterReading == null)
                        {
                            _lastEnergyActive = null;
                        }
                        else
                        {
                            _lastEnergyActive = meterReading - _lastMeterValue;
                            // The stored value moves on only after a positive increase, so a zero
                            // reading or a reading that went backwards keeps the old baseline. The
                            // timestamp still moves on.
                            if (_lastEnergyActive > 0.000001)
                            {
                                _lastMeterValue = meterReading;
                            }
                            _lastMeterValueTstampUTC = GetStartOfLoadProfileIntervalUTC(DateTime.Now);
                        }
                    }
                    else
                    {

                        float? meterReading = null;
                        for(int i = 0; i < 3; ++i)
                        {
                            meterReading = _meterReadingManager.ReadMeterValue(TaskPriority.High);

                            if (meterReading != null)
                            {
                                break;
                            }
                        }

                        referenceTime = GetStartOfLoadProfileIntervalUTC(DateTime.Now);
                        if (meterReading != null)
                        {
                            _lastMeterValue = meterReading;
                            _lastMeterValueTstampUTC = referenceTime;
                        }

                    }

                    //Shranim trenutno stanje v datoteko
                    //... tako bom ob izpadu električne energije na hitro dobil potrebne podatke
                    LoadProfileData loadProfileData = StationState.Current.LoadProfileData.Find(lpd => lpd.SocketCode == _socketCode);
                    if (loadProfileData == null)
                    {
                        loadProfileData = new LoadProfileData();
                        loadProfileData.SocketCode = _socketCode;
                        StationState.Current.LoadProfileData.Add(loadProfileData);
                    }
                    loadProfileData.MeterValueForLoadProfile = _lastMeterValue;
                    loadProfileData.MeterValueTimestampUTC = _lastMeterValueTstampUTC;
                    // The file is written on every run, even when the reading failed, so the last
                    // good value stays on disk.
                    StationState.Current.WriteToFile(_log);
                   

                }
                catch (Exception e)
                {
                    _log.ErrorException("", e);
                }
                finally
                {
                    //Tole mora bit vedno klicano, razen po StopTimer ali Dispose
                    int next = GetNextTimerTick();
                    if (!_timerStopped && !_disposed)
                        _dbUpdateTimer.Change(next, System.Threading.Timeout.Infinite);
                }


            }

        }

        /// <summary>
        /// Due to the garbage cleanup we'll need to call Dispose manually
        /// </summary>
        public void Dispose()
        {
            // Class will be disposed when the application
            // exits. We don't wish to dispose the class
            // through the destructor, because this would
            // dispose class members that are perhaps
            // still being used in the main application
            Dispose(true);
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        ~LoadProfileWorker()
        {
            Dispose(false);
        }

        /// <summary>
        /// Free Resources
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Perform cleanup code:
                _log.Debug("Disposing LoadProfileWorker");
                // Taken so that a running update finishes first and then leaves the timer alone.
                lock (_updatingValues)
                {
                    try
                    {
                        // Exceptions from disposing the timer are swallowed, so disposing can never
                        // throw.
                        _dbUpdateTimer.Dispose();
                    }
                    catch { }

                    _disposed = true;
                }
            }

            // Preventing the dispose method from being called multiple times
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
