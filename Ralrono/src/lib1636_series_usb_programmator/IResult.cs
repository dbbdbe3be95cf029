/*
 * Contract for a named result with a pass status, an error count, raw data and a Save method
 * taking a folder.
 */
namespace lib1636_series_usb_programmator
{
    public interface IResult
    {
        string Name { get; }

        bool IsOK { get; }

        int ErrorsNumber { get; }

        byte[] Data { get; }

        void Save(string folder);
    }
}
