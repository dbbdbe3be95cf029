/*
 * Declares the operations ELLEZA chip code needs from a programmer device. These are opening it,
 * switching power, SPI exchanges (plain, POF-variant and buffered at an address), and reading or
 * writing device memory by offset and count.
 */
namespace ProgMemory.ELLEZA.Model.Hardware
{
    public interface IProgrammator
    {
        int WINDOW_SIZE { get; }
        void Open();
        /// <summary>
        /// rxdata is passed by ref, so an implementation may replace the caller's array as well as
        /// fill it.
        /// </summary>
        bool sendSPI(byte[] txdata, byte pause, ref byte[] rxdata);
        bool sendSPI_POF(byte cmd, byte[] txdata, byte pause, ref byte[] rxdata);
        bool sendSPI_BUF_POF(uint addr, byte[] txdata, byte pause);
        bool sendSPI(byte[] txdata1, byte[] txdata2, byte pause, ref byte[] rxdata);
        bool Power_ON();
        bool Power_OFF();
        bool OpenAccessToMemory(byte n);
        byte[] ReadMemory(int offset, int number);
        bool WriteMemory(byte[] data, int offset, int number);
        byte[] ReadBytes(int pntr, int length);
        bool ISpp6Programmator { get; set; }
    }
}
