using System;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE.ChStatSettings;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
	/// <summary>
	/// Meter access through an optical module. One read returns a short set of values (three phase
	/// currents and the meter total) or a long set that adds quarter-hour active energy and present
	/// power. A long read also serves requests for short values taken within five seconds of it.
	/// </summary>
	public class OpticalMeterReadingManager : IMeterReadingManager
	{
		public DateTime EnergyActiveTimestamp { get; private set; }

		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Cache window used by ReadAndCache: a request within 5 s of the last read is served from
        /// the cached array instead of the meter.
        /// </summary>
        private static TimeSpan _minimumTimeBetweenReadings = new TimeSpan(0, 0, 0, 5);

		private OpticalMeterReader _meter = null;

		public bool IsInWorkingOrder
		{
			get { return this._meter.IsInWorkingOrder; }
		}

		private float? _lastEnergyActiveValue = null;

        private TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);

		/// <summary>
		/// Positions in the array returned by TryReadingValues. Indices below _shortReadingLength
		/// (0..3) come with a short read, and 4 and 5 need a long read.
		/// </summary>
		private int _current1Idx = 0;
		private int _current2Idx = 1;
		private int _current3Idx = 2;
		private int _meterValueIdx = 3;
		private int _energyActiveIdx = 4;
		private int _currentPowerIdx = 5;
		private int _shortReadingLength = 4;
		private int _longReadingLength = 6;


		private float?[] _cachedValues = null;
		private Stopwatch _cacheWatch = new Stopwatch();
		private object _lockCache = new object();

        private Stopwatch _lastSuccessfulMeterRead = new Stopwatch();

        private Stopwatch _lastFailedMeterRead = new Stopwatch();

		private Stopwatch _lastMeterValueWatch = new Stopwatch();
        private float? _lastMeterValue = null;
		private float _lastNonNullMeterValue = 0f;

        public DateTime LastMeterValueTimestamp { get; private set; }


        public OpticalMeterReadingManager(ChSpotSettings settings, Modbus modbus)
        {
            this._meter = new OpticalMeterReader(settings, modbus);
            // The order of the arguments is long length first, then short length.
            this._meter.ConfigureReading(this._longReadingLength, this._shortReadingLength);

            // DateTime(1,1,1) marks "never read". ReadEnergyActive compares its timestamp against
            // interval starts, so this value forces the first read.
            this.EnergyActiveTimestamp = new DateTime(1,1,1);

            this.LastMeterValueTimestamp = new DateTime(1, 1, 1);

			this.LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);
        }


		public OpticalMeterReader.ReadingInstanceId GetReadingInstanceId(string attribute)
		{
			// Only the text after the last '-' is parsed. A trailing '-' leaves an empty string,
			// which splits into one empty field and so fails byte conversion.
			int idx = attribute.LastIndexOf('-');
			string instanceString = attribute;
			if (idx > -1)
			{
				if (idx + 1 < attribute.Length)
					instanceString = attribute.Substring(idx + 1);
				else
					instanceString = "";
			}
			OpticalMeterReader.ReadingInstanceId id;
			id.Numbers = new byte[4];

			// '.' and ':' both separate fields. "1.8.0:255" gives four bytes 1, 8, 0, 255. Fewer
			// than four fields fills the leading bytes and leaves the rest 0.
			string[] splits = instanceString.Split('.', ':');
			if (splits.Length > 4)
			{
				_log.Error("InstanceId " + attribute + " has too many fields after '-' (number of fields: " + splits.Length + ")");
			}
			else
			{
				if (splits.Length < 4)
				{
					_log.Warn("InstanceId " + attribute + " could have missing fields after '-' (number of fields: " + splits.Length + ")");
				}

				bool success = true;
				for (int i = 0; i < splits.Length; i++)
				{
					byte convToByte = 0;
					try
					{
						convToByte = Convert.ToByte(splits[i]);
					}
					catch (Exception ex)
					{
						_log.ErrorException("Tried to convert '" + splits[i] + "' to byte", ex);
						success = false;
						break;
					}
					id.Numbers[i] = convToByte;
				}

				// On any field that is not a byte (above 255, negative, non-numeric) the whole id
				// falls back to four zero bytes instead of a partial id.
				if (!success)
					id.Numbers = new byte[4];
			}

			return id;
		}



		/// <summary>
		/// Forces a long read (onlyShort false) so that every index is cached. The cache window
		/// restarts only when values came back, so after a failure the next ReadAndCache goes to
		/// the meter.
		/// </summary>
		public bool ReadValuesIntoCache()
		{
			lock (this._lockCache)
			{
				this._cacheWatch.Stop();
				this._cacheWatch.Reset();
				this._cachedValues = this._meter.TryReadingValues(3, false);

				if (this._cachedValues != null &&
					this._cachedValues.Length > 0)
				{
					this._cacheWatch.Start();

                    this._lastSuccessfulMeterRead.Reset();
                    this._lastSuccessfulMeterRead.Start();

					return true;
				}

                this._lastFailedMeterRead.Reset();
                this._lastFailedMeterRead.Start();

				return false;
			} //lock cache
		}

		/// <summary>
		/// Serves valueIdx from the cache while it is younger than 5 s and long enough to hold that
		/// index. A cached short read therefore never answers for energy or power. result stays
		/// null when the meter read fails or returns too few values.
		/// </summary>
		private void ReadAndCache(int valueIdx, out float? result, out bool usedCachedValue)
		{
			lock (this._lockCache)
			{
                result = null;
				if (this._cacheWatch.Elapsed < _minimumTimeBetweenReadings &&
					this._cachedValues != null &&
					this._cachedValues.Length > valueIdx)
				{
					result = this._cachedValues[valueIdx];
					usedCachedValue = true;
				}
				else
				{
					// Requests only the short set when the index lies in it, which keeps the read
					// smaller.
					bool onlyShort = false;
					if(valueIdx < _shortReadingLength)
						onlyShort = true;

					this._cachedValues = this._meter.TryReadingValues(3, onlyShort);

					// Reset cache time
					this._cacheWatch.Reset();
					this._cacheWatch.Start();

					if (this._cachedValues != null &&
						this._cachedValues.Length > valueIdx)
					{
						this._lastSuccessfulMeterRead.Reset();
						this._lastSuccessfulMeterRead.Start();
						result = this._cachedValues[valueIdx];
					}
                    else
                    {
                        this._lastFailedMeterRead.Reset();
                        this._lastFailedMeterRead.Start();
					}
					usedCachedValue = false;
				} 
			} //lock cache
		}


		/// <summary>
		/// This meter path returns a fixed 230 per phase and does not read voltage.
		/// </summary>
		public float?[] ReadVoltageThreePhase(TaskPriority priority)
		{
			return
				new float?[3]
				{
					230,
					230,
					230
				};
		}

		/// <summary>
		/// forceNewRead reads the meter directly and bypasses the cache. Without it the phases come
		/// from ReadAndCache; both paths return the max of the phases. ownUsage and ownUsagePhase
		/// are not applied on either path.
		/// </summary>
		public float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase)
		{
			if (forceNewRead)
			{
				float?[] result = null;

				result = this._meter.TryReadingValues(3, true);

				// The check needs index 2 to exist, so at least three values are required.
				if (result != null && result.Length > this._current3Idx)
				{
					this._lastSuccessfulMeterRead.Reset();
					this._lastSuccessfulMeterRead.Start();
					// A missing phase becomes -1. The max over phases ignores it unless all three
					// are missing, and in that case the code below returns null.
					float c1 = result[this._current1Idx].HasValue ? result[this._current1Idx].Value : -1f;
					float c2 = result[this._current2Idx].HasValue ? result[this._current2Idx].Value : -1f;
					float c3 = result[this._current3Idx].HasValue ? result[this._current3Idx].Value : -1f;

					// EVSE-459 
					// Earlier we returned a sum of currents for all phases, which
					// lead to a problem and making a application change in Optical module was impossible.
					// The problem is that the model numbers (A3C, A3A, A3F) did not enable charging at
					// max current when all phases are used. By returning the max value 
					// of the phases, we don't get that problem.
					float? maxCurrent = c1;
					if (c2 > maxCurrent)
						maxCurrent = c2;
					if (c3 > maxCurrent)
						maxCurrent = c3;

					/*
					EVSE-459 Bug with Spot charging from Solar panel

					In some cases we return -1 as current and thats enough to know
					that we have a problem with the data. We return null in that case.
					All other cases, for example one value is ok all other are not
					a delt with in earlier code.

					Now we return just the max current of all phases. 
					*/
					if (maxCurrent < 0)
						return null; //Something went wrong


					return maxCurrent;
				}

				this._lastFailedMeterRead.Reset();
				this._lastFailedMeterRead.Start();
				
				return null;
			}
			else //if(forceNewRead)
			{
				float? toReturn = null, current2, current3;
				bool usedcachedValue = false;
				this.ReadAndCache(this._current1Idx, out toReturn, out usedcachedValue);
				this.ReadAndCache(this._current2Idx, out current2, out usedcachedValue);
				this.ReadAndCache(this._current3Idx, out current3, out usedcachedValue);
				if (current2 != null && !(toReturn >= current2))
					toReturn = current2;
				if (current3 != null && !(toReturn >= current3))
					toReturn = current3;
				return toReturn;
			}
		}

		/// <summary>
		/// Up to three attempts, stopping at the first non-null non-NaN value. Within the 5 s
		/// window the retries return the same cached value, so only the first attempt may reach the
		/// meter.
		/// </summary>
		public float? ReadMeterValue(TaskPriority priority)
		{
            Utils.Debug(_log, "ReadMeterValue");
            // Every try there's a constant 10 seconds delay on timeout, so retry maximum of 3 times.
			float? result = null;
            bool usedcachedValue = false;
            for (int i = 0; i < 3; i++)
            {
                this.ReadAndCache(this._meterValueIdx, out result, out usedcachedValue);
                //every value != NaN is a success
                if ( result != null && !float.IsNaN(result.Value))
                {
                    break;
                }
            }

            // The last value and its timestamp are updated even when the read failed, so
            // LastMeterValue can hold null for up to _maxValueAge.
            this._lastMeterValue = result;
            this._lastMeterValueWatch.Reset();
            this._lastMeterValueWatch.Start();
            this.LastMeterValueTimestamp = DateTime.Now;

            // LastNonNullMeterValue only takes valid readings. It starts at 0 until the first one.
            if(result != null && !float.IsNaN(result.Value))
			    this._lastNonNullMeterValue = result.Value;

			return result;
		}

        public float? LastMeterValue
        {
            get
            {
                Utils.Debug(_log, "LastMeterValue");
                // Reads again when nothing has been read yet or the stored value is older than 30
                // s. Otherwise it returns the stored value, which may be null.
                if (!this._lastMeterValueWatch.IsRunning ||
                    this._lastMeterValueWatch.Elapsed > this._maxValueAge)
                {
                    this.ReadMeterValue(TaskPriority.Low);
                }

                return this._lastMeterValue;
            }
        }

		public float LastNonNullMeterValue
		{
			get { return this._lastNonNullMeterValue; }
		}

		// ReadEnergyActive called in:
		// -	MeterReadingsSnapshotController.EnergyActive_DataRead - Called every 5 seconds
		// -	WBTasksController.SendEnergyActive - Aways called when there's internet in 15 seconds,
		//		with sacrification to MeterReadingsSnapshotController.


        // EVSE-766 Lock meter read
        private object _readEnergyActiveLock = new object();

		public float? ReadEnergyActive(TaskPriority priority)
		{
			Utils.Debug(_log, "ReadEnergyActive");

			// EVSE-766 Lock this used to be not locking
			lock (this._readEnergyActiveLock)
			{
				// Don't read the energy active value all the time
				bool needToRead = false;

				// The energy value is read at most once per quarter-hour interval. A null result
				// leaves HasValue false, so the next call tries again.
				if (!this._lastEnergyActiveValue.HasValue)
				{
					needToRead = true;
				}
				else
				{
					if (this.EnergyActiveTimestamp != GetStartOfLastInterval())
					{
						needToRead = true;
					}
				}

				if (needToRead)
				{
					float? result = null;
					bool usedCached = false;
					this.ReadAndCache(this._energyActiveIdx, out result, out usedCached);
					this._lastEnergyActiveValue = result;
					// The interval is taken again after the read. A read that crosses a
					// quarter-hour boundary stores the new interval start.
					this.EnergyActiveTimestamp = GetStartOfLastInterval();
				}
				else
				{
					_log.Debug("No need to read ReadEnergyActive. Returning old value: " + this._lastEnergyActiveValue.ToString());
				}
			}

			return this._lastEnergyActiveValue;
		}

		/// <summary>
		/// Returns the current time moved back to the latest quarter hour. 10:37:42.5 gives
		/// 10:30:00, so two calls in the same interval are equal and ReadEnergyActive reads once
		/// per interval.
		/// </summary>
		private static DateTime GetStartOfLastInterval()
		{
			DateTime now = DateTime.Now;
			int min = now.Minute;
			int remainder = min % 15;
			TimeSpan amountToSubtract = new TimeSpan(0, remainder, now.Second).Add(new TimeSpan(now.Ticks % TimeSpan.TicksPerSecond));
			return now.Subtract(amountToSubtract);
		}

		// ReadCurrentPower called in:
		// -	WBTasksController.SendCurrentPower - no reason execpt for debug
		// -	ThreadTasksController.ThreadCheckEnergyPowerLimitCommands
		// -	ThreadTasksController.ThreadUpdateMeterOutputEnergy - Called every 15 minutes for database log
		// -	MeterReadingsSnapshotController.CurrentPower_DataRead - Called every minute, Charging Status requires this
		// -	Dashboard.SendMeterOutputEnergy - Called every 15 minutes for webboard log
		// -	Program - Initialize Input/Output values from settings
		// -	EvseActivity.Start - log start
		// -	EvseActivity.Stop - log stop

		// So for charging status and for system we need one read at a minute, everything else
		// should read cached values.

		public float? ReadCurrentPower(TaskPriority priority)
		{
			Utils.Debug(_log, "ReadCurrentPower");

			float? result = null;
			bool usedcachedValue = false;
			this.ReadAndCache(this._currentPowerIdx, out result, out usedcachedValue);
			// Every call records the time, whether or not the value came from the cache.
			this._lastCurrentPowerValue = result;
            this._lastCurrentPowerWatch.Reset();
            this._lastCurrentPowerWatch.Start();
			this.LastCurrentPowerValueTimestamp = DateTime.Now;

			return result;
		}

		public DateTime LastCurrentPowerValueTimestamp { get; private set; }

		private float? _lastCurrentPowerValue = null;
		private Stopwatch _lastCurrentPowerWatch = new Stopwatch();
		public float? LastCurrentPowerValue
		{
			get
			{
				// Only update the value if older then maximum allowed age.
                if (!this._lastCurrentPowerWatch.IsRunning ||
                    this._lastCurrentPowerWatch.Elapsed > this._maxValueAge)
                {
                    this.ReadCurrentPower(TaskPriority.Low);
                }

				return this._lastCurrentPowerValue;
			}
		}

        /// <summary>
        /// The last success time is derived from now minus the stopwatch elapsed time. It returns
        /// null until the first success.
        /// </summary>
        public DateTime? LastSucessfulMeterRead()
        {
            if (this._lastSuccessfulMeterRead.IsRunning)
            {
                //StopWatch is (or at least should be :D) monotonic.
                //To know the time of last succesfull read we have to subtract the elapsed measured time
                //from current time.
                return DateTime.Now.Subtract(this._lastSuccessfulMeterRead.Elapsed); 
            }

            return null;
        }


        public DateTime? LastFailedMeterRead()
        {
            if (this._lastFailedMeterRead.IsRunning)
            {
                return DateTime.Now.Subtract(this._lastFailedMeterRead.Elapsed);
            }

            return null;
        }


        /// <summary>
        /// Subtracts own usage from its phase (1-based; values outside 1..3 are ignored) and clamps
        /// at 0. It returns the largest phase current. All NaN gives NaN. No successful reading
        /// gives 0. Phases counts only values above 0: fewer than three means One, and three means
        /// Three.
        /// </summary>
        public float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out CarPhasesEnum carPhasesUsage)
        {
            float current = 0;
            carPhasesUsage = CarPhasesEnum.Unknown;
            if (health.AtLeastOneSuccessfulReading)
            {
                bool allInvalid = true;
                for (int i = 0; i < data.Length; i++)
                {
                    if (!float.IsNaN(data[i]))
                        allInvalid = false;
                }

                //if data is invalid, set invalid marker
                if (allInvalid)
                {
                    current = float.NaN;
                }
                else
                {
                    int phaseIndexForOwnUsage = ownUsagePhase - 1;
                    if (ownUsagePhase < 1 || ownUsagePhase > 3)
                    {
                        // Do nothing
                    }
                    else //(usagePhaseIndex >= 1 && usagePhaseIndex <= 3)
                    {
                        // This writes into the caller's array.
                        if (data[phaseIndexForOwnUsage] >= ownUsage)
                            data[phaseIndexForOwnUsage] = data[phaseIndexForOwnUsage] - ownUsage;
                        else
                            data[phaseIndexForOwnUsage] = 0f;
                    }

                    float dataMaxValue = 0f;
                    int phases = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (data[i] > dataMaxValue)
                            dataMaxValue = data[i];
                        if (data[i] > 0f)
                            phases++;
                    }

                    if (phases < 3)
                        carPhasesUsage = CarPhasesEnum.One;
                    else
                        carPhasesUsage = CarPhasesEnum.Three;

                    this._lastSuccessfulMeterRead.Reset();
                    this._lastSuccessfulMeterRead.Start();

                    if (dataMaxValue < 0f)
                        current = 0f;
                    else
                        current = dataMaxValue;
                }
            }

            if (health.Errors > 0)
            {
                this._lastFailedMeterRead.Reset();
                this._lastFailedMeterRead.Start();
            }


            // A zero or NaN result means the phase count is not known.
            if (current == 0f || float.IsNaN(current))
                carPhasesUsage = CarPhasesEnum.Unknown;

            return current;
        }



	}
}
