/*
 * Base class for the 1636RR command programmators. A command travels as a 512-byte packet written
 * to the device's tag sector, and its reply is read back from that sector. Subclasses supply
 * setCommand, which clears txBuf and fills the header; callers then add arguments, and writeSector
 * sends the packet, advances cmdCounter and checks the reply. Block data moves separately through
 * whole-sector reads and writes starting at sector 0x800. Connection state follows the Sector's
 * DeviceDetected event, and failures are reported through onError or thrown as IOException.
 */
using Fenbevel;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace lib1636_series_usb_programmator
{
    public abstract class _1636RRxProgrammator : I1636RRxProgrammator, INotifyPropertyChanged
    {
        protected enum Commands : byte
        {
            power_on_nosafe = 0x02,
            power_on = 0x03,
            power_off = 0x04,
            erase = 6,
            access = 7
        };
        private const int block_size = 131072;

        /// <summary>
        /// Subscribed in the constructor before any detection, so DeviceDetected has a handler
        /// whenever Sector raises it.
        /// </summary>
        internal Sector sector;
        protected byte[] rxBuf;
        protected byte[] txBuf;
        /// <summary>
        /// Incremented after each successful packet write and placed by setCommand in bytes 32–33.
        /// It is a ushort, so it wraps from 65535 to 0.
        /// </summary>
        protected ushort cmdCounter;
        
        public bool IsConnected { 
            get { 
                return connected; 
            } 
            set { 
                connected = value; notify(); 
            } 
        }

        public _1636RRxProgrammator()
        {
            sector = new Sector("Fenbevel USB Programmator 1636RR*");
            sector.DeviceDetected += this.deviceDetected;
            // Sized from sector.Size so that a packet or reply is exactly one sector.
            rxBuf = new byte[sector.Size];
            txBuf = new byte[sector.Size];
        }

        /// <summary>
        /// A failed write raises usb_write and leaves cmdCounter unchanged; otherwise the counter
        /// advances before the reply is checked. sector.WriteSector also stamps the ID into the
        /// start of txBuf.
        /// </summary>
        private bool writeSector()
        {
            if (!sector.WriteSector(txBuf))
            {
                onError?.Invoke(this, Errors.usb_write);
                return false;
            }
            cmdCounter++;
            if (!checkReplyIsOk())
                return false;
            return true;
        }

        private void deviceDetected(bool e)
        {
            IsConnected = e;
        }

        /// <summary>
        /// Runs every check instead of stopping at the first, so one reply can raise several
        /// onError events. Bit 0 of byte 48 must be set, and byte 49 must have bits 7 and 6 clear
        /// and bit 0 set.
        /// </summary>
        public bool checkReplyIsOk()
        {
            bool ok = true;
            Array.Clear(rxBuf, 0, rxBuf.Length);
            if (!sector.ReadSector(ref rxBuf))
            {
                onError?.Invoke(this, Errors.usb_read);
                ok = false;
            }
            if (ok)
            {
                if ((rxBuf[48] & 1) == 0)
                {
                    onError?.Invoke(this, Errors.usb_fail);
                    ok = false;
                }
                byte reply = rxBuf[49];
                if ((reply & 128) != 0)
                {
                    onError?.Invoke(this, Errors.last_cmd);
                    ok = false;
                }
                if ((reply & 64) != 0)
                {
                    onError?.Invoke(this, Errors.ic_interchange);
                    ok = false;
                }
                if ((reply & 1) == 0)
                {
                    onError?.Invoke(this, Errors.no_ucc);
                    ok = false;
                }
            }
            return ok;
        }

        private bool eraseBlock(byte block)
        {
            // setCommand clears txBuf, so the block argument must be written after it.
            setCommand(Commands.erase);
            txBuf[36] = block;
            return writeSector();
        }

        protected abstract void setCommand(Commands cmd);

        private int getErrBitsNumber(byte actual, byte expected)
        {
            int err = 0;
            if (actual != expected)
            {
                byte xor = (byte)(actual ^ expected);
                for (int i = 0; i < 8; i++)
                    if ((xor & (1 << i)) > 0)
                        err++;
            }
            return err;
        }


        /// <summary>
        /// state false always sends power_off; state true sends power_on_nosafe or power_on
        /// depending on nosafe.
        /// </summary>
        public bool TogglePower(bool state, bool nosafe)
        {
            Commands cmd = nosafe ? Commands.power_on_nosafe : Commands.power_on;
            Commands comm = state ? cmd : Commands.power_off;
            setCommand(comm);
            return writeSector();
        }

        public bool EraseBlock(int block)
        {
            // Block numbers are cut down to a byte, so block 256 is sent as 0.
            return eraseBlock((byte)block);
        }

        public bool OpenAccess(int block)
        {
            setCommand(Commands.access);
            txBuf[36] = (byte)block;
            return writeSector();
        }
        public byte[] ReadN512BytesFromBlock(int pointer, int n)
        {
            byte[] data = new byte[sector.Size * n];
            // Data sectors start at 2048 (0x800). For example, pointer 5 and n 2 read sectors
            // 2053–2054, from byte offset 2053 × 512 = 1,051,136.
            uint physsector = (uint)(2048 + pointer);
            if (!sector.ReadSectors(out data, physsector, n))
            {
                throw new IOException($"Не удалось прочитать накопитель (адрес 0x{physsector:X}).");
            }
            return data;
        }
        public void WriteN512BytesToBlock(byte[] data, int pointer, int n)
        {
            uint physsector = (uint)(0x800 + pointer);
            if (!sector.WriteSectors(data, physsector, n))
            {
                throw new IOException($"Не удалось записать данные в накопитель (адрес 0x{physsector:X}).");
            }
        }
        public VerifyResult Verify(byte[] rd, byte[] data)
        {
            int minLength = data.Length <= rd.Length ? data.Length : rd.Length;
            int err = 0;
            for (int i = 0; i < minLength; i++)
                if (rd[i] != data[i])
                    err += getErrBitsNumber(rd[i], data[i]);
            return new VerifyResult(err, rd);
        }

        public void open()
        {
            // The result is ignored; the connection is reported through DeviceDetected, which
            // updates IsConnected.
            sector.Detect();
        }
        public void close()
        {
            // Closing only powers the device off; the drive handle stays open.
            TogglePower(false, false);
        }

        public event Action<object, object> onError;
        public event PropertyChangedEventHandler PropertyChanged;
        private bool connected;

        protected void notify([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
