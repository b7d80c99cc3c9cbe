/*
 * Tests the PinListener singleton and SoundHelper's buzzer through files in the gpio folder of the
 * working directory. SetPin writes a pin's value into its file. PinListener.Instance is given pins
 * with AddPin and then started. Dispose stops the listener after each test, so the next test
 * begins with it stopped. Tones deletes the buzzer log, runs a sound call, and turns the logged on
 * and off times into tone lengths.
 */
namespace Zenvibex.ObraNia.ChargingStation.Tests.Peripherals
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Xunit;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.Pins;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.Sound;
    using Zenvibex.WinCE.GPIO;

    /// <summary>PinListener and the buzzer against the GPIO stand-in's pin files (gpio/ in the working folder).</summary>
    [Collection("GPIO")]
    public class PinsAndSoundTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so the singleton
        /// is stopped after every test.
        /// </summary>
        public void Dispose()
        {
            PinListener.Instance.Stop();
        }

        private static void SetPin(string name, int value)
        {
            Directory.CreateDirectory("gpio");
            File.WriteAllText(Path.Combine("gpio", name), value.ToString());
        }

        [Fact]
        public void A_flipped_input_reaches_the_callback_only_after_its_holding_time()
        {
            ManualResetEvent called = new ManualResetEvent(false);
            object seen = null;
            // B1 starts low and must stay high for 900 ms before the callback gets the new value.
            // The last argument is that holding time, and false leaves B1 a normal pin, unlike the
            // shutdown pin in the next test.
            PinListener.Instance.AddPin(new PinName(Port.B, 1), PinValue.Low, v => { seen = v; called.Set(); }, false, 900);
            SetPin("B1", 0);
            PinListener.Instance.Start();

            SetPin("B1", 1); // a blip shorter than the 900 ms hold
            Thread.Sleep(350);
            SetPin("B1", 0);
            Assert.False(called.WaitOne(1000));

            Stopwatch held = Stopwatch.StartNew();
            SetPin("B1", 1);
            Assert.True(called.WaitOne(3000));
            // The callback must come no sooner than 550 ms and no later than 2 s after B1 went
            // high, and it must carry High.
            Assert.InRange(held.ElapsedMilliseconds, 550, 2000);
            Assert.Equal(PinValue.High, seen);
        }

        [Fact]
        public void A_shutdown_pin_stops_the_polling()
        {
            ManualResetEvent shutdown = new ManualResetEvent(false), other = new ManualResetEvent(false);
            SetPin("B2", 0);
            SetPin("B3", 0);
            // B3 comes first, so the pass that runs the shutdown handler has read B3 before it is set.
            PinListener.Instance.AddPin(new PinName(Port.B, 3), PinValue.Low, v => other.Set(), false, 1);
            PinListener.Instance.AddPin(new PinName(Port.B, 2), PinValue.Low, v => shutdown.Set(), true, 1);
            PinListener.Instance.Start();

            SetPin("B2", 1);
            Assert.True(shutdown.WaitOne(2000));
            SetPin("B3", 1);
            // After the shutdown handler ran, the listener polls no more, so B3's change is never
            // reported.
            Assert.False(other.WaitOne(1200));
        }

        /// <summary>The lengths (ms) of the tones the buzzer stand-in recorded while the action ran.</summary>
        private static List<long> Tones(Action action)
        {
            string log = Path.Combine("gpio", "buzzer.log");
            if (File.Exists(log)) File.Delete(log);
            action();
            List<long> tones = new List<long>();
            long on = -1;
            // Each log line starts with a time in ms, and a line ending in " 1" turns the buzzer
            // on; the next other line closes the tone. For example, "1000 1" followed by "1120 0"
            // gives a tone of 120 ms. An off line with no open tone is skipped.
            foreach (string line in File.ReadAllLines(log))
            {
                long ms = long.Parse(line.Split(' ')[0]);
                if (line.EndsWith(" 1")) on = ms;
                else if (on >= 0) { tones.Add(ms - on); on = -1; }
            }
            return tones;
        }

        [Fact]
        public void ShortBeep_sounds_the_buzzer_that_many_times()
        {
            List<long> tones = Tones(() => SoundHelper.ShortBeep(3));
            Assert.Equal(3, tones.Count);
            // Each of the three beeps must last between 60 and 200 ms.
            Assert.All(tones, t => Assert.InRange(t, 60, 200));
        }

        [Fact]
        public void Morse_sounds_a_dash_three_times_as_long_as_a_dot()
        {
            List<long> tones = Tones(() => SoundHelper.Morse("-. x."));
            // The dash and the two dots give three tones; the space and the x add none.
            Assert.Equal(3, tones.Count);
            Assert.InRange(tones[0], 200, 330);
            Assert.InRange(tones[1], 50, 140);
            Assert.InRange(tones[2], 50, 140);
        }
    }
}
