/*
 * Adapts the base Programmator1636PP5 class to the I1636RRxProgrammator interface, so testVM can
 * hand it to oscillo_test like any other programmator. Connecting, closing and power switching map
 * onto base-class calls. Every block-level operation throws NotSupportedException: reply checking,
 * erasing, access, reading, writing and verifying.
 */
using lib1636_series_usb_programmator;
using Fenbevel;
using System;

namespace ProgMemory.ProgrammatorTest.Model.Hardware
{
    public class _1636RR52ProgLayer: Fenbevel.Programmator1636PP5, I1636RRxProgrammator
    {
        /// <summary>
        /// Part of the interface contract; no code in this class raises it, so subscribers here get
        /// no error callbacks.
        /// </summary>
        public event Action<object, object> onError;

        public bool IsConnected { get; set; }

        public bool checkReplyIsOk()
        {
            throw new NotSupportedException();
        }

        public void close()
        {
            Close();
        }

        public bool EraseBlock(int block)
        {
            throw new NotSupportedException();
        }

        public void open()
        {
            Detect();
            // IsConnected is copied from the base flag ISpp52Programmator right after Detect,
            // which lets callers such as oscillo_test test it straight after open().
            IsConnected = ISpp52Programmator;
        }

        public bool OpenAccess(int block)
        {
            throw new NotSupportedException();
        }

        public byte[] ReadN512BytesFromBlock(int pointer, int n)
        {
            throw new NotSupportedException();
        }

        public bool TogglePower(bool state, bool nosafe)
        {
            // A true state powers on and false powers off. nosafe is ignored, and the base call's
            // boolean result is returned unchanged.
            if (state) return Power_ON();
            else return Power_OFF();
        }

        public VerifyResult Verify(byte[] actual, byte[] expected)
        {
            throw new NotSupportedException();
        }

        public void WriteN512BytesToBlock(byte[] data, int pointer, int n)
        {
            throw new NotSupportedException();
        }
    }
}
