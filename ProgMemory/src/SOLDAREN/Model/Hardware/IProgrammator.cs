/*
 * Synchronous programmer-device contract for SOLDAREN chips. It covers power, a tuning-register
 * setter, reading memory and test data, and control-byte access. Writing memory takes a
 * CancellationTokenSource, and ProgressEvent carries int values.
 */
using System;
using System.Threading;

namespace ProgMemory.SOLDAREN.Model.Hardware
{
    public interface IProgrammator
    {
        void Open();
        void Power_ON();
        void Power_OFF();

        void SetTuneReg(byte tune_time, byte tune_reg);

        byte[] ReadMemory(int length);

        byte[] ReadTest(int addr);
        byte[] ReadTestString(int addr);


        void WriteMemory(byte[] data, CancellationTokenSource cts);

        void WriteControlByte(int addr, byte t1);
        byte ReadControlByte(int addr);
        


        event Action<int> ProgressEvent;
    }

    public enum StorageArea
    {
        basic = 0,
        test = 1,
    }
}
