// Stand-in for the station's Modbus RTU bus (RS-485 on COM1): the IO controller, the IEC 61851
// socket controller, the meters and the light driver, each a slave with its own register table.
// It holds one end of a pseudo-terminal pair (socat) whose other end the station opens as COM1,
// and answers FC 3 and FC 4 (read registers; both read the same table) and FC 6 (write one
// register, echoed) from its tables; a slave it does not have stays silent, as on a real bus.
// Each write is printed. The IO controller (slave 10 unless io=N is given) also reflects the
// writes of station type, meter types and expected IEC version (registers 30, 31, 32, 34) in its
// configuration block (registers 36-39), keeps its input bits when register 2 (RCD outputs) is
// written, and starts as a healthy controller (status 4, 23 °C, IEC and meters read without error,
// hardware and software 1.0).
// Usage: Devices.exe modbus PTY [io=N] [SLAVE:REGISTER=VALUE ...]
//   VALUE: a number (0x.. for hex), fX (float X big-endian in two registers, as the DRS202M,
//   DRT301C-II and Algodue meters send it) or lX (float X in little-endian byte order, as the optical
//   meter head sends it).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Devices
{
    public class ModbusBus : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<byte, Dictionary<ushort, ushort>> _slaves = new Dictionary<byte, Dictionary<ushort, ushort>>();
        private readonly byte _ioController;
        private readonly FileStream _in, _out;
        private readonly Thread _reader;
        private volatile bool _disposed;
        private int _skipReplies, _corruptReplies;

        /// <summary>Where each write is printed.</summary>
        public TextWriter Log = Console.Out;

        /// <summary>Opens the pseudo-terminal end and starts answering.</summary>
        public ModbusBus(string pty, byte ioControllerSlave)
        {
            _ioController = ioControllerSlave;
            SetRegister(_ioController, 1, 0x0400 | (23 + 127));
            SetRegister(_ioController, 4, 0x0100);
            SetRegister(_ioController, 13, 0x0100);
            SetRegister(_ioController, 20, 0x0100);
            SetRegister(_ioController, 38, 0x0A0A);
            _in = new FileStream(pty, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _out = new FileStream(pty, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            _reader = new Thread(ReadRequests) { IsBackground = true };
            _reader.Start();
        }

        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Devices.exe modbus PTY [io=N] [SLAVE:REGISTER=VALUE ...]");
                return 2;
            }
            byte io = 10;
            foreach (string arg in args)
                if (arg.StartsWith("io="))
                    io = byte.Parse(arg.Substring(3));
            ModbusBus bus = new ModbusBus(args[0], io);
            for (int i = 1; i < args.Length; i++)
                if (!args[i].StartsWith("io="))
                    bus.Set(args[i]);
            Console.WriteLine("Modbus bus on " + args[0] + ", IO controller is slave " + io);
            bus._reader.Join();
            return 0;
        }

        #region Register tables
        public void SetRegister(byte slave, ushort register, ushort value)
        {
            lock (_lock)
            {
                if (!_slaves.ContainsKey(slave))
                    _slaves[slave] = new Dictionary<ushort, ushort>();
                _slaves[slave][register] = value;
            }
        }

        /// <summary>A float in two registers: big-endian, or in little-endian byte order.</summary>
        public void SetFloat(byte slave, ushort register, float value, bool littleEndian)
        {
            byte[] b = BitConverter.GetBytes(value);
            if (!littleEndian)
                Array.Reverse(b);
            SetRegister(slave, register, (ushort)(b[0] << 8 | b[1]));
            SetRegister(slave, (ushort)(register + 1), (ushort)(b[2] << 8 | b[3]));
        }

        /// <summary>A register's value; 0 when never set.</summary>
        public ushort GetRegister(byte slave, ushort register)
        {
            lock (_lock)
            {
                Dictionary<ushort, ushort> table;
                ushort value;
                return _slaves.TryGetValue(slave, out table) && table.TryGetValue(register, out value) ? value : (ushort)0;
            }
        }

        /// <summary>Sets a register from "SLAVE:REGISTER=VALUE" (see the file's top).</summary>
        public void Set(string assignment)
        {
            string[] parts = assignment.Split(':', '=');
            byte slave = byte.Parse(parts[0]);
            ushort register = ushort.Parse(parts[1]);
            string value = parts[2];
            if (value.StartsWith("f") || value.StartsWith("l"))
                SetFloat(slave, register, float.Parse(value.Substring(1), CultureInfo.InvariantCulture), value[0] == 'l');
            else if (value.StartsWith("0x"))
                SetRegister(slave, register, ushort.Parse(value.Substring(2), NumberStyles.HexNumber));
            else
                SetRegister(slave, register, ushort.Parse(value));
        }
        #endregion

        #region Line faults
        /// <summary>The next requests that get no reply at all (a timeout for the master).</summary>
        public int SkipReplies
        {
            get { lock (_lock) return _skipReplies; }
            set { lock (_lock) _skipReplies = value; }
        }

        /// <summary>The next replies sent with a wrong CRC.</summary>
        public int CorruptReplies
        {
            get { lock (_lock) return _corruptReplies; }
            set { lock (_lock) _corruptReplies = value; }
        }
        #endregion

        /// <summary>
        /// Every request of this master is 8 bytes; the window slides byte by byte until it holds a
        /// frame with a valid CRC.
        /// </summary>
        private void ReadRequests()
        {
            byte[] frame = new byte[8];
            int count = 0;
            try
            {
                while (!_disposed)
                {
                    int b = _in.ReadByte();
                    if (b < 0)
                        throw new EndOfStreamException();
                    frame[count++] = (byte)b;
                    if (count < frame.Length)
                        continue;
                    if (Crc(frame, 6) == (frame[6] | frame[7] << 8))
                    {
                        count = 0;
                        byte[] reply;
                        lock (_lock)
                            reply = Answer(frame);
                        if (reply != null)
                        {
                            _out.Write(reply, 0, reply.Length);
                            _out.Flush();
                        }
                    }
                    else
                    {
                        Array.Copy(frame, 1, frame, 0, frame.Length - 1);
                        count--;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_disposed)
                    Console.WriteLine("Modbus bus: port closed: " + ex.Message);
            }
        }

        /// <summary>The reply to one request, or null for none. Called under _lock.</summary>
        private byte[] Answer(byte[] req)
        {
            byte slave = req[0], function = req[1];
            ushort start = (ushort)(req[2] << 8 | req[3]), countOrValue = (ushort)(req[4] << 8 | req[5]);
            if (!_slaves.ContainsKey(slave) || (function != 3 && function != 4 && function != 6))
                return null;
            if (_skipReplies > 0)
            {
                _skipReplies--;
                return null;
            }
            byte[] reply;
            if (function == 6)
            {
                Write(slave, start, countOrValue);
                reply = (byte[])req.Clone();
            }
            else
            {
                reply = new byte[5 + 2 * countOrValue];
                reply[0] = slave;
                reply[1] = function;
                reply[2] = (byte)(2 * countOrValue);
                for (int i = 0; i < countOrValue; i++)
                {
                    ushort value = GetRegister(slave, (ushort)(start + i));
                    reply[3 + 2 * i] = (byte)(value >> 8);
                    reply[4 + 2 * i] = (byte)value;
                }
            }
            int crc = Crc(reply, reply.Length - 2);
            if (_corruptReplies > 0)
            {
                _corruptReplies--;
                crc ^= 0xFFFF;
            }
            reply[reply.Length - 2] = (byte)crc;
            reply[reply.Length - 1] = (byte)(crc >> 8);
            return reply;
        }

        private void Write(byte slave, ushort register, ushort value)
        {
            Log.WriteLine("Modbus bus: slave {0} register {1} written {2}", slave, register, value);
            if (slave == _ioController && register == 2)
                value = (ushort)((GetRegister(slave, 2) & ~0x0C) | (value & 0x0C));
            SetRegister(slave, register, value);
            if (slave != _ioController)
                return;
            // configuration block: 36 = station type, meter 1 type; 37 = meter 2 type, PLC slave;
            // 38 = hardware, software version x10; 39 = expected IEC hardware version, unused
            ushort configRegister = register == 30 || register == 31 ? (ushort)36 : register == 32 ? (ushort)37 : register == 34 ? (ushort)39 : (ushort)0;
            if (configRegister == 0)
                return;
            ushort old = GetRegister(slave, configRegister);
            SetRegister(slave, configRegister, register == 31
                ? (ushort)((old & 0xFF00) | (value & 0xFF))
                : (ushort)((old & 0x00FF) | (value & 0xFF) << 8));
        }

        /// <summary>Modbus CRC-16 (0xA001, from 0xFFFF) over the first count bytes.</summary>
        public static int Crc(byte[] data, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        public void Dispose()
        {
            _disposed = true;
            _out.Dispose();
            _in.Dispose();
        }
    }
}
