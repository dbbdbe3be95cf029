/*
 * Asynchronous contract for the VELLARA chip. It covers whole-memory read, write, erase, verify
 * and blank check, each taking an int progress reporter and a CancellationToken. Protection,
 * quad-enable and autoboot settings are also cancellable. Warnings reach subscribers as plain
 * strings through onWarning, separately from progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ProgMemory.VELLARA.Model.IC
{
    /// <summary>
    /// Интерфейс микросхемы 1636РР15
    /// </summary>
    public interface IC
    {
        bool IsRunning { get; }
        int MemorySize { get; }

        event Action<string> onWarning;

        Task<byte[]> Read(IProgress<int> progress, CancellationToken ct);
        Task Write(byte[] data, IProgress<int> progress, CancellationToken ct);
        Task Erase(IProgress<int> progress, CancellationToken ct);
        Task<bool> Verify(byte[] data, IProgress<int> progress, CancellationToken ct);
        Task<bool> BlankCheck(IProgress<int> progress, CancellationToken ct);

        Task SetProtect(byte protectCode, CancellationToken ct);
        Task Unprotect(CancellationToken ct);

        Task SetQuadEnable(bool enable, CancellationToken ct);
        Task SetAutoboot(bool enable, CancellationToken ct);
    }
}
