/*
 * Contract for a card reader that raises swipe and error events while listening. Listening is
 * toggled with a reason string, and the reader also offers direct card reads and key writes.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid
{
    public interface IRfidReader
    {
        event EventHandler<CardSwipedArgs> CardSwiped;
        event EventHandler<ErrorEventArgs> ErrorOccurred;

        void CleanError();
        Boolean IsListening { get; }
        String ReadPetrolCardNumber();
        Boolean StartListening(String reason);
        void StopListening(String reason);
        Boolean WriteKeyToEprom(Byte sector, Boolean isTypeA, Byte[] key);
        void TestOnErrorOccurred();
    }
}
