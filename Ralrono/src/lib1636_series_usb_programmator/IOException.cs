/*
 * Message-only exception thrown by the programmator classes when storage transfers fail.
 */
using System;

namespace lib1636_series_usb_programmator
{
    public class IOException : Exception
    {
        public IOException(string msg) : base(msg)
        {

        }
    }
}
