/*
 * Asynchronous contract for an ELLEZA chip. It reads, writes, erases and verifies one page of a
 * memory area while reporting progress. It also gives size and start-address queries and a way to
 * stop a running operation. MemoryArea is reached through the static import of _1636RR6.
 */
using static ProgMemory.ELLEZA.Model.IC._1636RR6;
using System;
using System.Threading.Tasks;

namespace ProgMemory.ELLEZA.Model.IC
{
    /// <summary>
    /// Интерфейс микрухи
    /// </summary>
    public interface IC
    {
        bool IsRunning { get; }
        Task<byte[]> read(MemoryArea area, int page, IProgress<object> progress);
        Task write(MemoryArea area, int page, byte[] data , IProgress<object> progress);
        Task erase(MemoryArea area, int page, IProgress<object> progress);
        Task<bool> verify(MemoryArea area, int page, byte[] data, IProgress<object> progress, bool needlog);
        int getMemorySize();
        int getPointerToStartAddress(MemoryArea area, int page);
        void stop();
    }
}
