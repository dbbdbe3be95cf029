/*
 * Saves a byte array somewhere; DialogFileSaver asks the user where.
 */
namespace ProgMemory.Common.Files
{
    public interface IFileSaver
    {
        void Save(byte[] data);
    }
}
