// Stand-in for the station's RFID reader, an SM130-style Mifare module on COM2 (19200 8N1).
// It holds one end of a pseudo-terminal pair (socat) whose other end the station opens as COM2,
// and answers the frames FF 00 LEN CMD DATA.. CSUM from its own state: reset/firmware, seek for tag
// (the tag frame follows when a card is on the reader), authenticate with a key from its EEPROM,
// read block, write key to EEPROM (kept, printed and, with --eeprom, saved).
// The card on the reader: "UID [NUMBER [KEY]]" (UID in hex, NUMBER the ASCII held in blocks 1-2,
// KEY the card's sector key in hex, default 000000000000), read from --card-file on every seek,
// or set in process through Card. An empty or missing file means no card.
// Usage: Devices.exe rfid PTY [--card-file FILE] [--eeprom FILE]
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Devices
{
    public class RfidReaderDevice : IDisposable
    {
        private const string Firmware = "UM13";
        private static readonly byte[] TransportKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        private readonly object _lock = new object();
        private readonly string _cardFile, _eepromFile;
        private FileStream _in, _out;
        private Thread _reader;
        private Timer _seekTimer;
        private volatile bool _disposed;
        private string _card;
        private string _authCard;          // the card that authenticated _authSector
        private int _authSector = -1;
        private readonly byte[][] _keysA = new byte[16][], _keysB = new byte[16][];

        public RfidReaderDevice(string pty, string cardFile, string eepromFile)
        {
            _cardFile = cardFile;
            _eepromFile = eepromFile;
            for (int i = 0; i < 16; i++) { _keysA[i] = (byte[])TransportKey.Clone(); _keysB[i] = (byte[])TransportKey.Clone(); }
            if (eepromFile != null && File.Exists(eepromFile))
            {
                string[] lines = File.ReadAllLines(eepromFile);
                for (int i = 0; i < 16 && i < lines.Length; i++)
                {
                    string[] ab = lines[i].Split(' ');
                    _keysA[i] = Hex(ab[0]);
                    _keysB[i] = Hex(ab[1]);
                }
            }
            _in = new FileStream(pty, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _out = new FileStream(pty, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            _reader = new Thread(ReadFrames) { IsBackground = true };
            _reader.Start();
        }

        /// <summary>The card on the reader ("UID [NUMBER [KEY]]"), or null for none.</summary>
        public string Card
        {
            get { lock (_lock) return _card; }
            set { lock (_lock) _card = value; }
        }

        /// <summary>Key A (isTypeA) or B the EEPROM holds for a sector.</summary>
        public byte[] EepromKey(int sector, bool isTypeA)
        {
            lock (_lock) return (byte[])(isTypeA ? _keysA : _keysB)[sector].Clone();
        }

        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Devices.exe rfid PTY [--card-file FILE] [--eeprom FILE]");
                return 2;
            }
            string cardFile = null, eeprom = null;
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--card-file") cardFile = args[i + 1];
                else if (args[i] == "--eeprom") eeprom = args[i + 1];
            }
            RfidReaderDevice device = new RfidReaderDevice(args[0], cardFile, eeprom);
            Console.WriteLine("RFID reader on " + args[0] + (cardFile != null ? ", card from " + cardFile : ""));
            device._reader.Join();
            return 0;
        }

        private void ReadFrames()
        {
            try
            {
                while (!_disposed)
                {
                    if (ReadByte() != 0xFF || ReadByte() != 0x00) continue;
                    int len = ReadByte();
                    byte[] frame = new byte[len + 4];
                    frame[0] = 0xFF;
                    frame[2] = (byte)len;
                    for (int i = 3; i < frame.Length; i++) frame[i] = (byte)ReadByte();
                    if (Sum(frame) != frame[frame.Length - 1] || len == 0)
                    {
                        Console.WriteLine("RFID: bad frame " + BitConverter.ToString(frame));
                        continue;
                    }
                    lock (_lock) Answer(frame);
                }
            }
            catch (Exception ex)
            {
                if (!_disposed) Console.WriteLine("RFID: port closed: " + ex.Message);
            }
        }

        private int ReadByte()
        {
            int b = _in.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return b;
        }

        /// <summary>Answers one request; any command ends a seek still waiting for a card.</summary>
        private void Answer(byte[] req)
        {
            byte cmd = req[3];
            if (_seekTimer != null) { _seekTimer.Dispose(); _seekTimer = null; }
            string[] card = CardFields();
            switch (cmd)
            {
                case 0x80: // reset: the reader restarts and tells its firmware
                case 0x81: // firmware
                    _authSector = -1;
                    Send(cmd, Encoding.ASCII.GetBytes(Firmware));
                    break;
                case 0x82: // seek for tag: "command in progress", then the tag frame once a card is there
                    Send(cmd, 0x4C);
                    _seekTimer = new Timer(SeekTick, null, 50, 100);
                    break;
                case 0x85: // authenticate: block, key type (AA/BB transport key, 10+n/20+n EEPROM key A/B n)
                    {
                        byte kt = req[5];
                        byte[] key = kt == 0xAA || kt == 0xBB ? TransportKey
                            : kt >= 0x10 && kt <= 0x1F ? _keysA[kt - 0x10]
                            : kt >= 0x20 && kt <= 0x2F ? _keysB[kt - 0x20] : null;
                        byte status;
                        if (card == null) status = 0x4E;           // no tag
                        else if (key == null) status = 0x45;        // invalid key format
                        else if (!Same(key, CardKey(card))) status = 0x55; // login failed
                        else status = 0x4C;
                        _authSector = status == 0x4C ? req[4] / 4 : -1;
                        _authCard = card == null ? null : card[0];
                        Send(cmd, status);
                        break;
                    }
                case 0x86: // read block
                    {
                        byte block = req[4];
                        if (card == null) Send(cmd, 0x4E);
                        else if (_authSector != block / 4 || _authCard != card[0]) Send(cmd, 0x46);
                        else
                        {
                            byte[] data = new byte[17];
                            data[0] = block;
                            byte[] number = Encoding.ASCII.GetBytes(card.Length > 1 ? card[1] : "");
                            // blocks 1 and 2 hold the number, zero padded
                            if (block == 1 || block == 2)
                                Array.Copy(number, (block - 1) * 16, data, 1, Math.Max(0, Math.Min(16, number.Length - (block - 1) * 16)));
                            Send(cmd, data);
                        }
                        break;
                    }
                case 0x8C: // write key to EEPROM: sector, AA (key A) or BB (key B), 6 key bytes
                    {
                        byte sector = req[4];
                        if (req.Length != 13 || sector > 15 || (req[5] != 0xAA && req[5] != 0xBB))
                        {
                            Send(cmd, 0x4E);
                            break;
                        }
                        byte[] key = new byte[6];
                        Array.Copy(req, 6, key, 0, 6);
                        (req[5] == 0xAA ? _keysA : _keysB)[sector] = key;
                        Console.WriteLine("RFID: EEPROM key " + (req[5] == 0xAA ? "A" : "B") + " of sector " + sector + " = " + BitConverter.ToString(key));
                        if (_eepromFile != null)
                        {
                            string[] lines = new string[16];
                            for (int i = 0; i < 16; i++) lines[i] = BitConverter.ToString(_keysA[i]) + " " + BitConverter.ToString(_keysB[i]);
                            File.WriteAllLines(_eepromFile, lines);
                        }
                        Send(cmd, 0x4C);
                        break;
                    }
                default:
                    Console.WriteLine("RFID: unknown command " + BitConverter.ToString(req));
                    break;
            }
        }

        /// <summary>While a seek waits: when a card is on the reader, send its tag frame and end the seek.</summary>
        private void SeekTick(object state)
        {
            lock (_lock)
            {
                if (_seekTimer == null || _disposed) return;
                string[] card = CardFields();
                if (card == null) return;
                _seekTimer.Dispose();
                _seekTimer = null;
                _authSector = -1;
                byte[] uid = Hex(card[0]);
                byte[] data = new byte[uid.Length + 1];
                data[0] = 0x02; // Mifare Classic 1K
                uid.CopyTo(data, 1);
                Console.WriteLine("RFID: card " + card[0]);
                Send(0x82, data);
            }
        }

        /// <summary>The card now on the reader, split into UID, number, key; null for none.</summary>
        private string[] CardFields()
        {
            string card = _card;
            if (_cardFile != null)
                card = File.Exists(_cardFile) ? File.ReadAllText(_cardFile) : null;
            if (card == null || card.Trim().Length == 0) return null;
            return card.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static byte[] CardKey(string[] card)
        {
            return card.Length > 2 ? Hex(card[2]) : new byte[6];
        }

        private void Send(byte cmd, params byte[] data)
        {
            byte[] frame = new byte[data.Length + 5];
            frame[0] = 0xFF;
            frame[2] = (byte)(data.Length + 1);
            frame[3] = cmd;
            data.CopyTo(frame, 4);
            frame[frame.Length - 1] = Sum(frame);
            _out.Write(frame, 0, frame.Length);
            _out.Flush();
        }

        private static byte Sum(byte[] frame)
        {
            int sum = 0;
            for (int i = 1; i < frame.Length - 1; i++) sum += frame[i];
            return (byte)sum;
        }

        private static byte[] Hex(string s)
        {
            s = s.Replace("-", "").Replace(":", "");
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return b;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                if (_seekTimer != null) _seekTimer.Dispose();
                _seekTimer = null;
            }
            _out.Dispose();
            _in.Dispose();
        }
    }
}
