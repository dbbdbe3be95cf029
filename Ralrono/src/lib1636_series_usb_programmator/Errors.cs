/*
 * Numeric error codes grouped by hundreds: 100s for USB read and write, 200 for USB failure, and
 * 300s for the others.
 */
namespace lib1636_series_usb_programmator
{
    public enum Errors
    {
        usb_read = 100,
        usb_write = 101,
        usb_fail = 200,
        last_cmd = 300,
        ic_interchange = 301,
        no_ucc = 302
    }
}
