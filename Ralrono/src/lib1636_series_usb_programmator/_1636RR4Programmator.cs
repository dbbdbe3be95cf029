/*
 * Uses the same packet layout as the 1636RR2 builder, with the counter little-endian at 32–33 and
 * the command at 34, but different fixed values in bytes 41 and 43.
 */
using System;

namespace lib1636_series_usb_programmator
{
    public class _1636RR4Programmator : _1636RRxProgrammator
    {
        protected override void setCommand(Commands cmd)
        {
            Array.Clear(txBuf, 0, txBuf.Length);
            txBuf[32] = (byte)cmdCounter;
            txBuf[33] = (byte)(cmdCounter >> 8);
            txBuf[34] = (byte)cmd;
            txBuf[35] = 0x01;
            txBuf[40] = 0;
            txBuf[41] = 0;
            txBuf[43] = 0x34;
        }
    }
}
