/*
 * Contract for a register offering a status byte plus AllowReset and Reset calls.
 */
namespace lib1636_series_usb_programmator._1636RR5x
{
    public interface IReg
    {
        byte GetStatus();

        void AllowReset();

        void Reset();
    }
}
