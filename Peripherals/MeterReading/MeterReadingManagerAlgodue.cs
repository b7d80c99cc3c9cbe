using System;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE.ChStatSettings;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
	/// <summary>
	/// Meter access over a Modbus three-phase meter. Every read goes to the meter, with no cache
	/// window. Active energy comes from LoadProfileWorker, which must be set before
	/// EnergyActiveTimestamp or ReadEnergyActive is used.
	/// </summary>
	public class MeterReadingManagerAlgodue : IMeterReadingManager
	{


		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

		private MeterReaderAlgodue _meter = null;

		public LoadProfileWorker LoadProfileWorker { get; set; }

		public bool IsInWorkingOrder
		{
			get { return this._meter.IsInWorkingOrder; }
		}

		private TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);

		#region private lastSuccessfulMeterRead failedMeterRead
		private Stopwatch _lastSuccessfulMeterRead = new Stopwatch();
		private Stopwatch _lastFailedMeterRead = new Stopwatch();
		#endregion


		private Stopwatch _lastMeterValueWatch = new Stopwatch();
		private float? _lastMeterValue = null;
		private float _lastNonNullMeterValue = 0f;
		public DateTime LastMeterValueTimestamp { get; private set; }
		public DateTime EnergyActiveTimestamp 
		{ 
			get
			{
				// With no timestamp from the worker this returns DateTime(1,1,1), the same "never
				// read" marker used elsewhere.
				DateTime? ets = LoadProfileWorker.EnergyActiveTimestamp;
				if (ets != null)
				{
					DateTime ts = (DateTime)ets;
					//convert to Local time if worker returns UTC
					if (ets.Value.Kind == DateTimeKind.Utc)
						ts = ets.Value.ToLocalTime();

					return ts;
				}
				else
					return new DateTime(1, 1, 1);
			}
		}
		public DateTime LastCurrentPowerValueTimestamp { get; private set; }

		private float? _lastCurrentPowerValue = null;
		private Stopwatch _lastCurrentPowerWatch = new Stopwatch();

		public MeterReadingManagerAlgodue(ChSpotSettings settings, Modbus modbus)
		{
			this._meter = new MeterReaderAlgodue(settings, modbus);
			_log.Info("Socket " + settings.SocketCode + " is configured as Three-Phase Socket");
			this.LastMeterValueTimestamp = new DateTime(1, 1, 1);
			this.LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);
		}


		public float?[] ReadVoltageThreePhase(TaskPriority priority)
		{
			float?[] toReturn = this._meter.TryReadingValues(3, MeterReadTaskType.ReadVoltageThreePhase);
			// Exactly three values count as a success. Anything else returns three nulls, not
			// null, so callers can always index 0..2.
			if (toReturn != null && toReturn.Length == 3)
			{
				this._lastSuccessfulMeterRead.Reset();
				this._lastSuccessfulMeterRead.Start();
				return new float?[3]
                        {
                            toReturn[0],
                            toReturn[1],
                            toReturn[2]
                        };
			}
			
			this._lastFailedMeterRead.Reset();
			this._lastFailedMeterRead.Start();
			return new float?[3]{ null, null, null};
		}

		public float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase)
		{
			// Every call reads the meter, whatever forceNewRead is.
			float?[] toReturn = this._meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentThreePhases);
			
			if (toReturn != null &&
				toReturn.Length == 3)
			{

				// Filter out own use before sum
				if (ownUsage != null &&
					ownUsagePhase != null)
				{
					// Own usage is taken off its phase before the max, clamped at 0. Example:
					// phase 2 at 10 A with 3 A own usage gives 7 A. With 2 A and 3 A own usage it
					// gives 0.
					int phaseIndex = ownUsagePhase.Value - 1;

					if (ownUsagePhase >= 1 &&
						ownUsagePhase <= 3)
					{
						if (toReturn[phaseIndex] != null)
						{
							if (toReturn[phaseIndex] >= ownUsage)
								toReturn[phaseIndex] = toReturn[phaseIndex] - ownUsage.Value;
							else
								toReturn[phaseIndex] = 0f;
						}
					}
				}



				// EVSE-459 
				// Earlier we returned a sum of currents for all phases, which
				// lead to a problem and making a application change in Optical module was impossible.
				// The problem is that the model numbers (A3C, A3A, A3F) did not enable charging at
				// max current when all phases are used. By returning the max value 
				// of the phases, we don't get that problem.
				float c1 = toReturn[0].HasValue ? toReturn[0].Value : -1f;
				float c2 = toReturn[1].HasValue ? toReturn[1].Value : -1f;
				float c3 = toReturn[2].HasValue ? toReturn[2].Value : -1f;

				float? maxCurrent = c1;
				if (c2 > maxCurrent)
					maxCurrent = c2;
				if (c3 > maxCurrent)
					maxCurrent = c3;


				/*
				EVSE-459 Bug with Spot charging from Solar panel
				EVSE-525 - ERROR with reading NaN from modules

				In some cases we return -1 as current and thats enough to know
				that we have a problem with the data. We return null in that case.
				All other cases, for example one value is ok all other are not
				a delt with in earlier code.

				Now we return just the max current of all phases. 
				*/

				this._lastSuccessfulMeterRead.Reset();
				// A success is recorded even when all phases are missing and null is returned
				// below.
				this._lastSuccessfulMeterRead.Start();

				if (maxCurrent < 0)
					return null; //something went wrong

				return maxCurrent;

			}

			this._lastFailedMeterRead.Reset();
			this._lastFailedMeterRead.Start();
			return null;
		}

		/// <summary>
		/// Parse ReadCurrent
		/// </summary>
		/// <param name="rawValues">Raw bytes from the reading</param>
		/// <param name="startIndex">Should be 4th byte for readings 117-119</param>
		/// <param name="count">Should be 12 for readings 117-119</param>
		/// <param name="health">Hold measurement errors</param>
		/// <param name="ownUsage">Own usage of the spot</param>
		/// <param name="ownUsagePhase">Which is the own usage phase, needed for spot and prevention of infinite spot growth</param>
		/// <param name="carPhasesUsage">On which phases is car connected</param>
		/// <returns>Reading</returns>
		public float ParseCurrent(byte[] rawValues, int startIndex, int count, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out CarPhasesEnum carPhasesUsage)
		{
			
			// For 118 i.e. for ReadCurrent all vaulues are always 4.
			float[] data = this._meter.BytesToSingles(rawValues, startIndex, 12);

			return this.ParseCurrent(data, health, ownUsage, ownUsagePhase, out carPhasesUsage);
		}

		/// <summary>
		/// Parse ReadCurrent
		/// </summary>
		/// <param name="data">The data Parsed</param>
		/// <param name="health">Hold measurement errors</param>
		/// <param name="ownUsage">Own usage of the spot</param>
		/// <param name="ownUsagePhase">Which is the own usage phase, needed for spot and prevention of infinite spot growth</param>
		/// <param name="carPhasesUsage">On which phases is car connected</param>
		/// <returns>Reading</returns>
		public float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out CarPhasesEnum carPhasesUsage)
		{
			float current = 0;
			carPhasesUsage = CarPhasesEnum.Unknown;
			if (health.AtLeastOneSuccessfulReading)
			{
				

				// Unlike the optical version, there is no all-NaN check. NaN phases never win the
				// comparisons, so all NaN gives 0 and Unknown.
				int phaseIndexForOwnUsage = ownUsagePhase - 1;
				if (ownUsagePhase < 1 || ownUsagePhase > 3)
				{
					// Do nothing
				}
				else //(ownUsagePhase >= 1 && ownUsagePhase <= 3)
				{
					if (data[phaseIndexForOwnUsage] >= ownUsage)
						data[phaseIndexForOwnUsage] = data[phaseIndexForOwnUsage] - ownUsage;
					else
						data[phaseIndexForOwnUsage] = 0f;
				}

				// Get the max value out of the 3 phases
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

				// Reading wasn't OK, but never return negative readings
				if (dataMaxValue < 0f)
					current = 0f;
				else
					current = dataMaxValue;
			}

			if (health.Errors > 0)
			{
				this._lastFailedMeterRead.Reset();
				this._lastFailedMeterRead.Start();
			}

			//we didn't get a good reading, so unknown phases
			if (current == 0f)
				carPhasesUsage = CarPhasesEnum.Unknown;

			return current;
		}


		public float? ReadMeterValue(TaskPriority priority)
		{
			float? toReturn = null;
			float?[] values = this._meter.TryReadingValues(3, MeterReadTaskType.ReadMeterValue);
			if (values != null && values.Length > 0)
			{
				// Only first value is relevant
				toReturn = values[0];
			}

			//always divide by 1000 for kW resolution
			if (toReturn != null)
			{
				// The raw value is divided by 1000. Example: 1234567 becomes 1234.567.
				toReturn = toReturn / 1000f;

				// LastNonNullMeterValue never decreases. A lower reading is logged and still
				// returned and stored as the last value.
				if (toReturn.Value >= this._lastNonNullMeterValue)
					this._lastNonNullMeterValue = toReturn.Value;
				else
                    _log.Warn("Current meter value({0}) is lower then previous ({1}) ", toReturn.Value, this._lastNonNullMeterValue);

                this._lastSuccessfulMeterRead.Reset();
				this._lastSuccessfulMeterRead.Start();
			}
			else
			{
				this._lastFailedMeterRead.Reset();
				this._lastFailedMeterRead.Start();
			}

  
			this._lastMeterValue = toReturn;
			this._lastMeterValueWatch.Reset();
			this._lastMeterValueWatch.Start();
			this.LastMeterValueTimestamp = DateTime.Now;

			return toReturn;
		}

		public float? LastMeterValue
		{
			get
			{
				// Only update the value if older then maximum allowed age.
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


		public float? ReadEnergyActive(TaskPriority priority)
		{
			return LoadProfileWorker.EnergyActive;
		}


		public float? ReadCurrentPower(TaskPriority priority)
		{
			float? toReturn = null;
			float?[] values = this._meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentPower);


			// A non-empty array counts as a success even when its first value is null. In that
			// case null is returned, and the stored power and its timestamp stay unchanged.
			if (values != null && values.Length > 0)
			{
				// Only first value is relevant
				toReturn = values[0];
				// At this point the value is in W not kW
				if (toReturn != null)
				{
					// Watts to kW. For example, 7400 becomes 7.4.
					toReturn = toReturn / 1000f;

					this._lastCurrentPowerValue = toReturn;
					this._lastCurrentPowerWatch.Reset();
					this._lastCurrentPowerWatch.Start();
					this.LastCurrentPowerValueTimestamp = DateTime.Now;
				}

				this._lastSuccessfulMeterRead.Reset();
				this._lastSuccessfulMeterRead.Start();

				return toReturn;
			}

			this._lastFailedMeterRead.Reset();
			this._lastFailedMeterRead.Start();
			return null;

		}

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



	}
}
