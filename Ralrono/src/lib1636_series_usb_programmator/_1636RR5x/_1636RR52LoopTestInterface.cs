/*
 * Adapts a Programmator1636PP5 to the I1636RRxProgrammator interface, so code written for the
 * 1636RR command programmators can drive it. Erase, unprotect and status requests go through an
 * IC1636PP5_for_test bound to this instance. Connection, power and memory transfers map onto
 * inherited calls, and block transfers always go to address 0x840 with count 2. Only selected
 * error codes from the inherited message stream reach onError, and changes to IsConnected raise
 * PropertyChanged.
 */
using Fenbevel;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace lib1636_series_usb_programmator._1636RR5x
{
    /// <summary>
    /// Thrown by WriteN512BytesToBlock when WriteMemory returns false.
    /// </summary>
    public class NeedResetException : Exception
    {
        public NeedResetException(string msg): base(msg)
        { }
    }

    public class _1636RR52LoopTestInterface : Programmator1636PP5, I1636RRxProgrammator, IReg, INotifyPropertyChanged 
    {

        protected IC1636PP5_for_test Ic;

        /// <summary>
        /// The setter raises PropertyChanged with the name IsConnected, which CallerMemberName
        /// supplies to notify.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return connected;
            }
            set
            {
                connected = value;
                notify();
            }
        }

        public _1636RR52LoopTestInterface()
        {
            Ic = new IC1636PP5_for_test(this);
        }

        /// <summary>
        /// Detecting the drive is not enough: IsConnected becomes true only if detectProgrammator
        /// also succeeds, and losing the drive clears it.
        /// </summary>
        protected override void sector_DeviceDetected(bool detected)
        {
            if (detected)
            {
                IsConnected = detectProgrammator();
            }
            else
            {
                IsConnected = false;
            }
        }

        /// <summary>
        /// Forwards only the listed error codes to onError; every other message is dropped.
        /// </summary>
        protected override void makeMessageEvent(MessageEventParams param)
        {
            if (param.Code == MessageEventParams.Codes.ERR_1_BIT_ERASE_MEMORY ||
                param.Code == MessageEventParams.Codes.ERR_BYTE_RES ||
                param.Code == MessageEventParams.Codes.ERR_DFT0 ||
                param.Code == MessageEventParams.Codes.ERR_HALT_PROC ||
                param.Code == MessageEventParams.Codes.ERR_NOT_WAIT_ERASE_FINISH ||
                param.Code == MessageEventParams.Codes.ERR_OPEN_FOR_BYTE_RES ||
                param.Code == MessageEventParams.Codes.ERR_WR_DENIED
                )
            {
                onError?.Invoke(this, param.Code);
            }
        }

        /// <summary>
        /// Counts differing bits by testing each of the 8 bits of the XOR. For example, 0xA0
        /// against 0x01 gives XOR 0xA1, which is 3 bits.
        /// </summary>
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

        public void open()
        {
            Detect();
        }

        public bool checkReplyIsOk() => checkDeviceReplyIsOK();

        public void close()
        {
            Power_OFF();
        }

        public bool EraseBlock(int block)
        {
            return Ic.eraseICMemory(Fenbevel.IC1636PP5.MemoryArea.SECTOR1);
        }

        public bool OpenAccess(int block)
        {
            return OpenAccessToMemory();
        }

        /// <summary>
        /// Power-on also unprotects SECTOR1 without checking whether that worked; the returned
        /// value reflects only Power_ON or Power_OFF.
        /// </summary>
        public bool TogglePower(bool state, bool nosafe)
        {
            bool res = false;
            if (state)
            {
                res = Power_ON();
                if(res)
                {
                    Ic.unprotectSector();
                }
            }
            else
            {
                res = Power_OFF();
            }
            return res;
        }

        /// <summary>
        /// Compares only the overlapping prefix, so extra bytes in the longer array are not
        /// counted. For example, rd {0xFF, 0x00} against data {0x0F} gives 0xF0 differences, 4
        /// errors.
        /// </summary>
        public VerifyResult Verify(byte[] rd, byte[] data)
        {
            int minLength = data.Length <= rd.Length ? data.Length : rd.Length;
            int err = 0;
            for (int i = 0; i < minLength; i++)
                if (rd[i] != data[i])
                    err += getErrBitsNumber(rd[i], data[i]);
            return new VerifyResult(err, rd);
        }
        /// <summary>
        /// Reads from address 0x840 with count 2 whatever the arguments, and converts any exception
        /// into this namespace's IOException, keeping only the message.
        /// </summary>
        public byte[] ReadN512BytesFromBlock(int pointer, int n)
        {
            byte[] data = null;
            try
            {
                data = ReadMemory(0x840, 2);
            }
            catch(Exception e)
            {
                throw new IOException(e.Message);
            }
            return data;
        }
        /// <summary>
        /// Writes to address 0x840 with count 2; a false result throws NeedResetException.
        /// </summary>
        public void WriteN512BytesToBlock(byte[] data, int pointer, int n)
        {
            if (!WriteMemory(data, 0x840, 2))
            {
                throw new NeedResetException("Не удалось записать данные в накопитель (адрес 0x800).");
            }
        }

        public event Action<object, object> onError;
        public event PropertyChangedEventHandler PropertyChanged;
        private bool connected;

        protected void notify([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Exceptions from Ic reach the caller as the same object; the catch blocks here and in
        /// Reset and AllowReset add no handling.
        /// </summary>
        public byte GetStatus()
        {
            byte status = 0;
            try
            {
                status = Ic.GetStatusReg();
            }
            catch (Exception e)
            {
                throw e;
            }
            return status;
        }
        public void Reset()
        {
            try
            {
                Ic.Reset();
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void AllowReset()
        {
            try
            {
                Ic.AllowReset();
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
