/*
 * Narrow SPI-only contract with the same sendSPI shape as the ELLEZA programmer.
 */
namespace ProgMemory.ELLEZA.Model.Hardware.testing.Hardware
{
    public interface ITestProgrammator
    {
        bool sendSPI(byte[] txdata, byte delay, ref byte[] rxdata);
    }
}
