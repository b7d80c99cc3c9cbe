using System;
using Zenvibex.ObraNia.ChargingStation.Common.BE;


namespace Zenvibex.ObraNia.ChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// The numeric values differ from the phase counts: Three is stored as 2.
    /// </summary>
    public enum CarPhasesEnum
    {
        Unknown = 0,
        One = 1,
        Three = 2
    }

    /// <summary>
    /// Two of each status kind, one bit per outlet or side; the values combine with bitwise OR.
    /// </summary>
    [Flags] // Specifies that this enum is a collection. Allows a variable of this type to hold any combination of the defined values.
    public enum SlaveStatus
    {
        Pripravljen1 = 0x0001, //0000 0001
        Pripravljen2 = 0x0002, //0000 0010
        Feedback1 = 0x0004,    //0000 0100
        Feedback2 = 0x0008,    //0000 1000
        Error1 = 0x0010,	   //0001 0000
        Error2 = 0x0020,	   //0010 0000
        PluggedIn1 = 0x0040,   //0100 0000
        PluggedIn2 = 0x0080    //1000 0000
    }
}
