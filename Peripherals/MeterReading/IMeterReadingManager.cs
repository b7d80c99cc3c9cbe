/*
 * Interface for a meter source. Callers can read the meter value, active energy, power, current
 * and three-phase voltage on demand. It also exposes cached last values with their timestamps, and
 * the times of the latest successful and failed meter reads.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.MeterReading
{
    public interface IMeterReadingManager
    {
        Single? ReadMeterValue(TaskPriority priority);
        DateTime LastMeterValueTimestamp { get; }
        Single? LastMeterValue { get; }

        Single LastNonNullMeterValue { get; }
        Single? ReadEnergyActive(TaskPriority priority);
        Single? ReadCurrentPower(TaskPriority priority);
        Single?[] ReadVoltageThreePhase(TaskPriority priority);
        DateTime LastCurrentPowerValueTimestamp { get; }
        Single? LastCurrentPowerValue { get; }

        DateTime EnergyActiveTimestamp { get; }

        Single? ReadCurrent(TaskPriority priority, Boolean forceNewRead, Single? ownUsage, Int32? ownUsagePhase);
        /// <summary>
        /// Turns data that has already been read, plus its reading health, into a single current
        /// value. It reports the car's phase usage through the out parameter.
        /// </summary>
        Single ParseCurrent(Single[] data, ModbusReadingHealth health, Single ownUsage, Int32 ownUsagePhase, out CarPhasesEnum carPhasesUsage);
        DateTime? LastSucessfulMeterRead();
        DateTime? LastFailedMeterRead();
    }
}
