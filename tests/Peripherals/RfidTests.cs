/*
 * Tests the RfidReader singleton and an EventDrivenRfidReader against a reader device on the other
 * end of a COM2 pseudo-terminal. Com2Reader, shared through the "COM2" collection, creates the
 * COM2 link in the working folder and the device, and a test drives the device by setting
 * Device.Card. Each test subscribes OnCard, which queues the reported identifiers in _cards. Swipe
 * presents a card, waits for its report and removes the card again.
 */
namespace Zenvibex.ObraNia.ChargingStation.Tests.Peripherals
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Threading;
    using Devices;
    using Xunit;
    using Zenvibex.ObraNia.ChargingStation.Common.BE;
    using Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid;

    /// <summary>COM2 in the working folder, with the RFID reader stand-in on the pseudo-terminal's other end.</summary>
    public sealed class Com2Reader : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the pseudo-terminal exists
        /// when the device opens its end.
        /// </summary>
        private readonly PtyPair _pty = new PtyPair("COM2");
        public readonly RfidReaderDevice Device;

        public Com2Reader()
        {
            Device = new RfidReaderDevice(_pty.DeviceEnd, null, null);
        }

        public void Dispose()
        {
            // The device is closed before socat is stopped.
            Device.Dispose();
            _pty.Dispose();
        }
    }

    [CollectionDefinition("COM2")]
    public class Com2Collection : ICollectionFixture<Com2Reader> { }

    [Collection("COM2")]
    public class RfidTests : IDisposable
    {
        private static readonly byte[] PetrolKey = { 1, 2, 3, 4, 5, 6 };
        private readonly Com2Reader _com2;
        private readonly BlockingCollection<string> _cards = new BlockingCollection<string>();

        public RfidTests(Com2Reader com2)
        {
            _com2 = com2;
            // The reader is a process-wide singleton, so the handler added here is removed again
            // in Dispose.
            RfidReader.Instance.CardSwiped += OnCard;
        }

        public void Dispose()
        {
            RfidReader.Instance.CardSwiped -= OnCard;
            RfidReader.Instance.StopListening("test end");
            // Clearing the card leaves no card presented for the next test.
            _com2.Device.Card = null;
        }

        private void OnCard(object sender, CardSwipedArgs e)
        {
            _cards.Add(e.CardIdentifier);
        }

        /// <summary>Presents the card until a swipe is reported, then takes it away.</summary>
        private string Swipe(string card)
        {
            string id;
            while (_cards.TryTake(out id)) { } // a late report of the card before
            _com2.Device.Card = card;
            // Waits up to 8 s for the swipe to be reported.
            bool got = _cards.TryTake(out id, 8000);
            _com2.Device.Card = null; // before the reader's next seek, 1 s after a card
            Assert.True(got, "no CardSwiped for " + card);
            return id;
        }

        [Fact]
        public void RfidReader_reports_the_card_writes_the_key_and_listens_again_after_a_stop()
        {
            RfidReader reader = RfidReader.Instance;
            Assert.True(reader.StartListening("test"));
            // The reported identifier is the card's hex bytes joined with hyphens, so "04A1B2C3"
            // gives 04-A1-B2-C3.
            Assert.Equal("04-A1-B2-C3", Swipe("04A1B2C3"));

            // Stops listening for the key write and listens again afterwards.
            Assert.True(reader.WriteKeyToEprom(2, true, PetrolKey));
            // The device's EEPROM slot 2 must now hold the key that was written.
            Assert.Equal(PetrolKey, _com2.Device.EepromKey(2, true));
            Assert.True(reader.IsListening);
            Assert.Equal("11-22-33-44-55-66-77", Swipe("11223344556677"));

            reader.StopListening("test");
            Assert.False(reader.IsListening);
            Assert.True(reader.StartListening("test again"));
            Assert.Equal("04-A1-B2-C3", Swipe("04A1B2C3"));
        }

        [Fact]
        public void RfidReader_StartListening_is_false_when_COM2_does_not_open()
        {
            // Moving the COM2 link away makes the port fail to open. The finally block moves it
            // back for the other tests in the collection.
            File.Move("COM2", "COM2-away");
            try
            {
                Assert.False(RfidReader.Instance.StartListening("test"));
                Assert.False(RfidReader.Instance.IsListening);
            }
            finally
            {
                File.Move("COM2-away", "COM2");
            }
        }

        [Fact]
        public void EventDrivenRfidReader_reads_the_petrol_number_with_the_key_it_wrote_and_listens_again()
        {
            EventDrivenRfidReader reader = new EventDrivenRfidReader(RfidCardType.Petrol);
            // This reader is not the singleton, so OnCard is subscribed to it directly.
            reader.CardSwiped += OnCard;
            try
            {
                Assert.True(reader.StartListening("test"));
                // The key write stops listening; it must listen again afterwards.
                Assert.True(reader.WriteKeyToEprom(0, true, PetrolKey));
                Assert.True(reader.IsListening);
                // The card data has three space-separated parts, and the reported identifier is
                // the middle one.
                Assert.Equal("7083000012345678901", Swipe("0A0B0C0D 7083000012345678901 010203040506"));

                reader.StopListening("test");
                Assert.True(reader.StartListening("test again"));
                Assert.Equal("7083999988887777666", Swipe("0A0B0C0E 7083999988887777666 010203040506"));
            }
            finally
            {
                reader.StopListening("test end");
            }
        }
    }
}
