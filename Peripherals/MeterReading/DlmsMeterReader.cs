using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using MeterCommon;
using MeterCommon.Connection;
using MeterCommon.Dlms.States.Requests.Attributes;
using MeterCommon.Output;
using MeterCommon.Settings;
using MeterCommon.Tcp;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading

{
	public class DlmsMeterReader
	{
		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

		public const int MeterValueClassId = 3;

		public const string
			MeterValueInstanceId = "1-1:1.8.0"; // "D" - TotalEnergyImport; use in request for "ActualSocketAxisEnergy"

		public const int MeterValueAttributeId = 2;

		public const int EnergyActiveClassId = 5;
		public const string EnergyActiveInstanceId = "1-1:1.4.0";
		public const int EnergyActiveAttributeId = 3; // 3 - scaler

		public const int CurrentPowerClassId = 3;

		// "A" - Total instant power delivery
		public const string CurrentPowerInstanceId = "1-0:16.7.0";

		public const int CurrentPowerAttributeId = 2;
		
		public const int Current1ClassId = 3;
		public const string Current1InstanceId = "1-0:31.7.0";
		public const int Current1AttributeId = 2;
		                         
		public const int Current2ClassId = 3;
		public const string Current2InstanceId = "1-0:51.7.0";
		public const int Current2AttributeId = 2;
		                         
		public const int Current3ClassId = 3;
		public const string Current3InstanceId = "1-0:71.7.0";
		public const int Current3AttributeId = 2;

		MeterCommon.Meter _meter;
		string _socketCode;
		string _ip;

		public bool IsInWorkingOrder { get; private set; }

		object _lockTryReadingValue = new object();
		Stopwatch _lastReadingWatch = new Stopwatch();
		static TimeSpan _minimumTimeBetweenReadings = new TimeSpan(0, 0, 2);

		/// <summary>
		/// Initialize protocol settings, create connection with socket.
		/// </summary>
		/// <param name="ip">Ip address of socket</param>
		/// <param name="port">Port on socket machine for meter</param>
		public
			DlmsMeterReader(string socketCode, string ip, int port, string serial,
				bool useDetailedLogging)
		{
			try
			{
				IsInWorkingOrder = true;

				_socketCode = socketCode;
				_ip = ip;
				// build meter object
				_meter = GetMeter(ip, port, serial, true, useDetailedLogging);

				// test bootup reading - allows catalog loading
				TryReadingValue(new[] {MeterValueClassId},
					new[] {MeterValueInstanceId},
					new[] {MeterValueAttributeId}, 3);

				// The first meter, built with catalog loading enabled, is used only for this boot
				// read; it is then replaced by one built without catalog loading for all later
				// reads.
				_meter = GetMeter(ip, port, serial, false, useDetailedLogging);
			}
			catch
			{
				// already logged in GetMeter
			}
			finally
			{
				// GetMeter returns null on failure instead of throwing, so a null meter is the
				// only sign that initialization failed; IsInWorkingOrder then stays false and
				// ReadValues returns null.
				if (_meter == null)
				{
					IsInWorkingOrder = false;
				}
			}
		}

		MeterCommon.Meter GetMeter(string ip, int port, string serial, bool readCatalog, bool useDetailedLogging)
		{
			try
			{
				IConnection conncection = new TcpConnection(port, ip, 4096, 2000, 2000);

				GeneralMeterSettings generalSettings = new GeneralMeterSettings();
				generalSettings.SetXmlPathsIfEmpty("\\My Documents\\MeterTalkSettings");

				// initial settings
				generalSettings.i().u(true);
				// Catalog loading switches the first setting off and the second on; normal meters
				// keep only the first setting.
				if (readCatalog)
				{
					generalSettings.i().u(false);
					generalSettings.i().q(true);
				}
				generalSettings.s(serial);
				generalSettings.b(5000);
				generalSettings.a(3);
				generalSettings.c(4000);
				generalSettings.i().k().h(1);
				generalSettings.i().k().g(16);
				generalSettings.i().b(0);
				generalSettings.i().k().f(true);
				generalSettings.i().k().i(1);

                OutputSingleton.i().d(useDetailedLogging);
				OutputSingleton.i().r(@"NANDFlash\Zenvibex\Landis\logs");
				OutputSingleton.i().e(false);

				return new MeterCommon.Meter(conncection, generalSettings);
			}
			catch (Exception ex)
			{
				// The error is logged and a MeterOFF event is sent here, so the constructor's
				// empty catch does not log again.
				_log.ErrorException("", ex);
				MonitoringHelper.SendEvent(EventType.MeterOFF, _socketCode, "Napaka inicializacije števca na vtičnici", (ChargingStatusEnum?)null);
				return null;
			}
		}

        /// <summary>
		/// Try reading from meter server maximum of 3 times a value specified by parameter.
		/// </summary>
		/// <param name="classId">Class Id in meter catalog</param>		
		public
			float?[] TryReadingValue(int[] classId, string[] instanceId, int[] attributeId, int maxReadings)
		{
			if (classId == null)
			{
				throw new ArgumentNullException("classId");
			}
			if (instanceId == null)
			{
				throw new ArgumentNullException("instanceId");
			}
			if (attributeId == null)
			{
				throw new ArgumentNullException("attributeId");
			}
			if (classId.Length != instanceId.Length || instanceId.Length != attributeId.Length)
			{
				throw new ArgumentException("Arrays classId, instanceId, attributeId were not of the same length");
			}

			float?[] result = null;

			lock (_lockTryReadingValue)
			{
				// Reads are spaced at least 2 seconds apart across all callers; with 0.5 s elapsed
				// since the last read, the thread sleeps about 1500 ms.
				if (_lastReadingWatch.Elapsed < _minimumTimeBetweenReadings)
				{
					int waitMs =
						(int)
							(_minimumTimeBetweenReadings.Subtract(_lastReadingWatch.Elapsed).TotalMilliseconds);
					Thread.Sleep(waitMs);
				}

				bool success = false;
				for (int i = 0; i < maxReadings; i++)
				{
					try
					{
						_log.Info("Try {0}" , i);
						result = ReadValues(classId, instanceId, attributeId);
						// One non-null element counts as success; the remaining elements may still
						// be null.
						if (result != null)
						{
							for (int j = 0; j < result.Length; j++)
							{
								if (result[j].HasValue)
								{
									success = true;
									break;
								}
							}

							if (success)
							{
								break;
							}
						}
					}
                    catch (Exception ex)
                    {
                        _log.ErrorException("Swallowing exception",ex);
                    }
                    finally
					{
						// instead of Sleep(as this will always wait for 1500) and
						// wasting time when confirmed = true
						if (!success && i + 1 < maxReadings)
							Thread.Sleep(1500);
					}

				}
				// The spacing watch restarts after every call, including calls where every attempt
				// failed.
				_lastReadingWatch.Reset();
				_lastReadingWatch.Start();
			}

			// Callers always get an array of classId.Length elements; when every attempt threw or
			// the meter was unusable, all elements are null.
			if (result == null)
			{
				result = new float?[classId.Length];
				for (int i = 0; i < result.Length; i++)
				{
					result[i] = null;
				}
			}

			return result;
		} // method TryReadingValue

		/// <summary>
		/// Read from meter server a value specified by parameter.
		/// No retrying - that should be done by calling method.
		/// </summary>
		/// <param name="classId">Class Id from meter catalog</param>
		/// <param name="instanceId">Instance Id from meter catalog</param>
		/// <returns>Value from meter, or null on any error</returns>
		public
			float?[] ReadValues(int[] classId, string[] instanceId, int[] attributeId)
		{
			float?[] result = new float?[classId.Length];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = null;
			}

			// request will be built from the "request catalog" and the "data catalog" from total meter catalog
			ArrayList readedValues = null;

			// Returning null here lets TryReadingValue treat a meter that is out of order the same
			// as a failed attempt.
			if (!IsInWorkingOrder) return null;

			List<AttributeParams> reqestCatalog = new List<AttributeParams>();

			for (int i = 0; i < classId.Length; i++)
			{
				reqestCatalog.Add(new AttributeParams(classId[i], instanceId[i], attributeId[i]));
			}

			// read values
			if (_meter.ReadReadout(reqestCatalog, ref readedValues))
			{
				for (int i = 0; i < result.Length; i++)
				{
					long? temp;
					try
					{
						// Raw values are parsed as integers; a null, non-numeric or fractional
						// readout becomes null in the result instead of failing the whole read.
						temp = long.Parse(readedValues[i].ToString());
					}
					catch
					{
						temp = null;
					}

					string tempStr = readedValues[i] == null ? "null" : readedValues[i].ToString();
					_log.Info("readout {0} rawValue: {1}" , i.ToString(), tempStr);
					if (! temp.HasValue)
						result[i] = null;
					else
						result[i] = temp.Value;
				}
			}

			return result;
		} // method ReadValues

    } // class DlmsMeterReader
} // namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
