/*
 * Test-side POF chip operations: erasing a page of a MemoryArea, and writing ushort data by word
 * with a delay or as a buffer at an address.
 */
using static ProgMemory.ELLEZA.Model.IC._1636RR6;
using System.Threading.Tasks;

namespace ProgMemory.ELLEZA.Model.IC.testing
{
    public interface ITestIC
    {
        Task erase_poff(MemoryArea area, int page, byte delay);
        Task write_by_word_poff(ushort[] buffer, byte delay);
        Task write_by_buff_poff(uint addr, ushort[] buff);
    }
}
