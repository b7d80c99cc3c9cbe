/*
 * Holds settable charging limits and session values in one object. The constructor sets defaults
 * of 240 V maximum voltage, 120 A maximum current and 2 A minimum current, plus a new
 * MeterInfoType. The schedule list stays null and the stop flag stays false. Each property only
 * wraps a field with no checks, so a change made through one reference is seen by every holder of
 * the same instance.
 */
using Zenvibex.ObraNia.ChargingStation.IEC15118.Messages;

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    public class ServerState
    {
        public ServerState()
        {
            // Created here so that MeterInfo is not null right after construction.
            this.MeterInfo = new MeterInfoType();
            // The value is Value * 10^Multiplier, so Multiplier 0 gives 240 V.
            this.EvseMaxVoltage = new PhysicalValueType()
            {
                Multiplier = 0,
                Value = 240,
                Unit = unitSymbolType.V,
                UnitSpecified = true
            };
            // Same scaling: 120 with Multiplier 0 gives 120 A.
            this.EvseMaxCurrent = new PhysicalValueType()
            {
                Multiplier = 0,
                Value = 120,
                Unit = unitSymbolType.A,
                UnitSpecified = true
            };
            // Same scaling: 2 with Multiplier 0 gives 2 A.
            this.EvseMinCurrent = new PhysicalValueType()
            {
                Multiplier = 0,
                Value = 2,
                Unit = unitSymbolType.A,
                UnitSpecified = true
            };
        }
        /// <summary>
        /// This is null until a caller assigns it, so readers must allow for that.
        /// </summary>
        private SAScheduleListType saScheduleList;
        public SAScheduleListType SAScheduleList
        {
            get { return saScheduleList; }
            set { saScheduleList = value; }
        }

        private PhysicalValueType evseMaxVoltage;
        public PhysicalValueType EvseMaxVoltage
        {
            get { return evseMaxVoltage; }
            set { evseMaxVoltage = value; }
        }
        private PhysicalValueType evseMaxCurrent;
        public PhysicalValueType EvseMaxCurrent
        {
            get { return evseMaxCurrent; }
            set { evseMaxCurrent = value; }
        }
        private PhysicalValueType evseMinCurrent;
        public PhysicalValueType EvseMinCurrent
        {
            get { return evseMinCurrent; }
            set { evseMinCurrent = value; }
        }

        private MeterInfoType meterInfo;
        public MeterInfoType MeterInfo
        {
            get { return meterInfo; }
            set { meterInfo = value; }
        }

        private bool stopCharging;
        /// <summary>
        /// Backed by the field stopCharging; nothing here resets it, so once set to true it stays
        /// true until a caller sets it to false.
        /// </summary>
        public bool SignalStopCharging
        {
            get { return stopCharging; }
            set { stopCharging = value; }
        }
    }
}
