// Stand-in for FTDI's managed wrapper FTD2XX_NET together with the board it drives: one FT232H board
// ("JTAG/SPI programmator v01") in MPSSE mode with a NORRORIO2306FI 64 Mbit SPI flash on ADBUS0-3 (ADBUS3 = chip select).
// It is not FTDI's library: it holds only the members Ft232DeviceModel calls, written from that class.
// Settings (environment variables, read at every call):
//   FT232H_DIR       folder of the flash content norrorio2306fi.bin (absent = erased, all FFh) and its registers
//                    norrorio2306fi.reg (default: the current folder)
//   FT232H_ABSENT    "1" = the board is unplugged
//   FT232H_BUSY      "1" = another program holds the board open (OpenByIndex: FT_DEVICE_NOT_OPENED)
//   FT232H_NO_3V3    "1" = the 3.3 V input is gone (ACBUS2 UCC_INP_ERR = 1)
//   FT232H_SHORT_5V  "1" = the 5 V output is shorted (ACBUS5 UCC_OUT_ERR = 0)
using System;
using System.Collections.Generic;
using System.IO;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_UNKNOWN = 3,
            FT_DEVICE_232H = 8,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint ID;
            public string SerialNumber;
            public string Description;
        }

        public class FT232H_EEPROM_STRUCTURE
        {
            public string Manufacturer = "";
            public string Description = "";
            public string SerialNumber = "";
        }

        private bool opened;

        private static bool setting(string name) => Environment.GetEnvironmentVariable(name) == "1";
        private static bool present => !setting("FT232H_ABSENT");

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            count = present ? 1u : 0u;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list)
        {
            if (!present || list.Length == 0) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            list[0] = new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_232H, ID = 0x04036014, SerialNumber = Board.Serial, Description = Board.Description };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (present && setting("FT232H_BUSY")) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            opened = present && index == 0;
            return opened ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            opened = false;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS ok => opened && present ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;

        /// <summary>
        /// Fills in fixed strings rather than reading the EEPROM of a real chip.
        /// </summary>
        public FT_STATUS ReadFT232HEEPROM(FT232H_EEPROM_STRUCTURE eeprom)
        {
            if (ok != FT_STATUS.FT_OK) return ok;
            eeprom.Manufacturer = "FTDI";
            eeprom.Description = Board.Description;
            eeprom.SerialNumber = Board.Serial;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ResetDevice() => ok;
        /// <summary>
        /// Timeouts and latency are accepted and ignored here.
        /// </summary>
        public FT_STATUS SetTimeouts(uint read, uint write) => ok;
        public FT_STATUS SetLatency(byte latency) => ok;

        /// <summary>
        /// The mask is ignored and only the receive queue is emptied, whereas FTDI's Purge clears
        /// whichever of the receive and transmit buffers the mask selects.
        /// </summary>
        public FT_STATUS Purge(uint mask)
        {
            if (ok == FT_STATUS.FT_OK) lock (Board.Rx) Board.Rx.Clear();
            return ok;
        }

        /// <summary>
        /// The pin mask is ignored and only mode 0x02 (MPSSE) is recorded; in any other mode Write
        /// counts its bytes as written but drops them, where a real chip would drive its pins in
        /// that mode.
        /// </summary>
        public FT_STATUS SetBitMode(byte mask, byte mode)
        {
            if (ok == FT_STATUS.FT_OK) Board.Mpsse = mode == 0x02;
            return ok;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint count)
        {
            lock (Board.Rx) count = (uint)Board.Rx.Count;
            return ok;
        }

        public FT_STATUS Write(byte[] data, int length, ref uint written)
        {
            written = 0;
            if (ok != FT_STATUS.FT_OK) return ok;
            if (Board.Mpsse) Board.Execute(data, length);
            written = (uint)length;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Returns at once with whatever is queued, even if that is fewer bytes than asked, while
        /// FTDI's Read waits up to the read timeout for the full count.
        /// </summary>
        public FT_STATUS Read(byte[] data, uint length, ref uint read)
        {
            read = 0;
            if (ok != FT_STATUS.FT_OK) return ok;
            lock (Board.Rx)
                while (read < length && Board.Rx.Count > 0) data[read++] = Board.Rx.Dequeue();
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// The FT232H board: MPSSE command stream, ACBUS power pins, the flash on the SPI pins.
        /// </summary>
        private static class Board
        {
            public const string Description = "JTAG/SPI programmator v01";
            public const string Serial = "FT232H01";
            public static readonly Queue<byte> Rx = new Queue<byte>();
            public static bool Mpsse;
            private static byte adbus = 0xFF, acbus = 0x40;

            // ACBUS6 = 0: +5 V output on (as PowerOn sets it); ACBUS1: OE_SPI
            private static bool flashPowered => (acbus & 0x40) == 0 && (acbus & 0x02) != 0 && !setting("FT232H_SHORT_5V");

            private static byte acbusInputs()
            {
                byte v = (byte)(acbus & 0xDB);
                if (setting("FT232H_NO_3V3")) v |= 0x04;
                if ((acbus & 0x40) == 0 && !setting("FT232H_SHORT_5V")) v |= 0x20;
                return v;
            }

            private static void setAdbus(byte value)
            {
                bool wasSelected = (adbus & 0x08) == 0;
                adbus = value;
                bool selected = (adbus & 0x08) == 0;
                if (selected && !wasSelected) Flash.Select();
                if (!selected && wasSelected) Flash.Deselect(flashPowered);
            }

            public static void Execute(byte[] data, int length)
            {
                lock (Rx)
                {
                    int i = 0;
                    while (i < length)
                    {
                        byte op = data[i++];
                        switch (op)
                        {
                            // The direction byte of 0x80 and 0x82 is skipped, so pins act as
                            // written whatever their direction, and 0x81 echoes the last value
                            // written rather than sampling the pins.
                            case 0x80: setAdbus(data[i]); i += 2; break;
                            case 0x81: Rx.Enqueue(adbus); break;
                            case 0x82: acbus = data[i]; i += 2; break;
                            case 0x83: Rx.Enqueue(acbusInputs()); break;
                            case 0x85: case 0x8A: break;
                            // The 0x86 clock divisor, like 0x85 and 0x8A, is accepted and ignored,
                            // so the clock settings have no effect here.
                            case 0x86: i += 2; break;
                            case 0x31:
                                int n = (data[i] | (data[i + 1] << 8)) + 1;
                                i += 2;
                                byte[] mosi = new byte[n];
                                Array.Copy(data, i, mosi, 0, n);
                                i += n;
                                byte[] miso = (adbus & 0x08) == 0 && flashPowered ? Flash.Transfer(mosi) : null;
                                for (int k = 0; k < n; k++) Rx.Enqueue(miso != null ? miso[k] : (byte)0xFF);
                                break;
                            default: // неизвестная команда MPSSE
                                Rx.Enqueue(0xFA);
                                Rx.Enqueue(op);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// NORRORIO2306FI: 8 MiB, SR1 (WIP, WEL, Q), SR2 (P_ERR, E_ERR), protection register, AUTOBOOT register.
        /// </summary>
        private static class Flash
        {
            public const int SIZE = 8 * 1024 * 1024;
            private static readonly List<byte> txn = new List<byte>();
            private static bool wel, perr, eerr;
            private static int busyReads;
            // protection register, Q bit of SR1, AUTOBOOT register (3 bytes)
            private static byte[] regs = new byte[5];

            private static string path(string ext) =>
                Path.Combine(Environment.GetEnvironmentVariable("FT232H_DIR") ?? ".", "norrorio2306fi." + ext);

            public static void Select()
            {
                txn.Clear();
                regs = File.Exists(path("reg")) ? File.ReadAllBytes(path("reg")) : new byte[5];
            }

            private static byte sr1 => (byte)((busyReads > 0 ? 0x01 : 0) | (wel ? 0x02 : 0) | (regs[1] & 0x40));
            private static byte sr2 => (byte)((perr ? 0x20 : 0) | (eerr ? 0x40 : 0));

            public static byte[] Transfer(byte[] mosi)
            {
                int start = txn.Count;
                txn.AddRange(mosi);
                byte[] miso = new byte[mosi.Length];
                byte[] content = null;
                int first = 0;
                for (int k = 0; k < miso.Length; k++)
                {
                    int p = start + k;
                    byte v = 0xFF;
                    switch (txn[0])
                    {
                        case 0x9F: v = p == 1 ? (byte)0x01 : p == 2 ? (byte)0xDC : p == 0 ? (byte)0xFF : (byte)0x00; break;
                        case 0x05: if (p >= 1) v = sr1; break;
                        case 0x07: if (p >= 1) v = sr2; break;
                        case 0xE0: if (p >= 1) v = regs[0]; break;
                        case 0x14: if (p >= 1 && p <= 3) v = regs[1 + p]; break;
                        case 0x0B:
                            if (p >= 5)
                            {
                                if (content == null) { content = read(address + p - 5, mosi.Length - k); first = k; }
                                v = content[k - first];
                            }
                            break;
                    }
                    miso[k] = v;
                }
                if (txn[0] == 0x05 && busyReads > 0) busyReads--;
                return miso;
            }

            private static int address => (txn[1] << 16) | (txn[2] << 8) | txn[3];

            private static byte[] read(int addr, int length)
            {
                byte[] buf = new byte[length];
                Array.Fill(buf, (byte)0xFF);
                if (File.Exists(path("bin")))
                    using (var f = File.OpenRead(path("bin")))
                    {
                        f.Seek(addr % SIZE, SeekOrigin.Begin);
                        f.ReadExactly(buf, 0, Math.Min(length, SIZE - addr % SIZE));
                    }
                return buf;
            }

            private static void program(int addr, byte[] data)
            {
                byte[] page = read(addr, data.Length);
                for (int i = 0; i < data.Length; i++) page[i] &= data[i];
                if (!File.Exists(path("bin"))) File.WriteAllBytes(path("bin"), read(0, SIZE));
                using (var f = File.OpenWrite(path("bin")))
                {
                    f.Seek(addr, SeekOrigin.Begin);
                    f.Write(page, 0, Math.Min(page.Length, SIZE - addr));
                }
            }

            // команды записи выполняются по снятию выбора микросхемы
            public static void Deselect(bool powered)
            {
                if (!powered || txn.Count == 0) return;
                bool protectedChip = (regs[0] & 0x0F) != 0;
                switch (txn[0])
                {
                    case 0x06: wel = true; return;
                    case 0x04: wel = false; return;
                    case 0x02:
                        if (!wel || txn.Count < 5) break;
                        perr = protectedChip;
                        if (!perr) program(address, txn.GetRange(4, txn.Count - 4).ToArray());
                        busyReads = 1;
                        break;
                    case 0x60:
                        if (!wel) break;
                        eerr = protectedChip;
                        if (!eerr) File.Delete(path("bin"));
                        busyReads = 2;
                        break;
                    case 0x01: if (wel && txn.Count > 1) saveRegs(1, (byte)(txn[1] & 0x40)); break;
                    case 0xE1: if (wel && txn.Count > 1) saveRegs(0, txn[1]); break;
                    case 0xE2: if (wel) saveRegs(0, 0); break;
                    case 0x15:
                        if (wel && txn.Count > 3) { regs[3] = txn[2]; regs[4] = txn[3]; saveRegs(2, txn[1]); }
                        break;
                    default: return;
                }
                wel = false;
            }

            private static void saveRegs(int index, byte value)
            {
                regs[index] = value;
                File.WriteAllBytes(path("reg"), regs);
            }
        }
    }
}
