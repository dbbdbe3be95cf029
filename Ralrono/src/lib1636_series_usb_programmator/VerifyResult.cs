/*
 * Result of comparing read data with expected data: the mismatched-bit count, IsOK when that count
 * is zero, and a copy of the read bytes that later changes to the source cannot affect.
 */
using System;

namespace lib1636_series_usb_programmator
{
    public class VerifyResult : IResult
    {
        public string Name { get; } = "";
        public bool IsOK { get; }

        public byte[] Data { get; }

        public int ErrorsNumber { get; }

        public VerifyResult(int errors, byte[] data)
        {
            ErrorsNumber = errors;
            IsOK = errors == 0;
            Data = new byte[data.Length];
            Array.Copy(data, Data, data.Length);
        }

        public void Save(string folder)
        {
        }

    }
}
