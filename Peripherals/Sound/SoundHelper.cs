/*
 * Sounds the buzzer by writing GPIO outputs through ZenvibexGpioDriverV1: each beep or Morse mark
 * writes Ao5, holds for the mark's length, then writes Ao4. Both methods block the calling thread
 * for the whole pattern. They log any exception instead of throwing it, so a failure can stop a
 * pattern partway.
 */
using System;
using Zenvibex.WinCE.ZenvibexGpio;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Sound
{
    public static class SoundHelper
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Test clasic sound generator via BZ1(+)/BZ2(-), pin12/pin11
        /// </summary>
        /// <param name="numberOfTimes"></param>
        public static void ShortBeep(int numberOfTimes)
        {
            try
            {
                // A numberOfTimes of 0 or less makes no sound. Each beep holds for 100 ms and is
                // followed by a 20 ms pause, so 3 beeps take about 360 ms.
                for (int i = 0; i < numberOfTimes; i++)
                {
                    ZenvibexGpioDriverV1.WriteOutputValueToDevice(ZenvibexGpioPinEnum.Ao5);
                    Thread.Sleep(100);
                    ZenvibexGpioDriverV1.WriteOutputValueToDevice(ZenvibexGpioPinEnum.Ao4);
                    if (numberOfTimes != i)
                        Thread.Sleep(20);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        ///  Dispose used buzzer resources
        /// </summary>
        public static void DisposeResources()
        {
        }

       public static void Morse(string s)
        {
            // Timing unit in milliseconds: a dot holds 80 and a dash 240, each followed by an 80
            // ms gap, and a space adds a 160 ms pause.
            int unitTime = 80;

            try
            {
                // A null s throws inside the try and is only logged.
                char[] chars = s.ToCharArray();
                foreach (char c in chars)
                {
                    switch (c)
                    {
                        case ' ':
                            Thread.Sleep(unitTime * 2);
                            break;
                        case '.':
                            ZenvibexGpioDriverV1.WriteOutputValueToDevice(ZenvibexGpioPinEnum.Ao5);
                            Thread.Sleep(unitTime);
                            ZenvibexGpioDriverV1.WriteOutputValueToDevice(ZenvibexGpioPinEnum.Ao4);
                            Thread.Sleep(unitTime );
                            break;
                        case '-':
                            ZenvibexGpioDriverV1.WriteOutputValueToDevice(ZenvibexGpioPinEnum.Ao5);
                            Thread.Sleep(unitTime * 3);
                            ZenvibexGpioDriverV1.WriteOutputValueToDevice(ZenvibexGpioPinEnum.Ao4);
                            Thread.Sleep(unitTime);
                            break;
                        // Any other character is skipped with no pause.
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }
        
    }
}
