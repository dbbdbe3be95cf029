/*
 * Contract for a SOLDAREN chip. It offers whole-memory asynchronous read, write with tuning values
 * and verify. Revision and status-byte checks return named tuples.
 */
using System;
using System.Threading.Tasks;

namespace ProgMemory.SOLDAREN.Model.IC
{
    public interface IC
    {
        int Progress { get; set; }
        MemorySize MemorySize { get; set; }
        bool IsRunning { get; }
        Task<byte[]> read();
        Task write(byte[] data, byte tune_time, byte tune_reg);
        Task<byte[]> verify();
        (bool isCorrectRevision, bool isActiveProgramState) checkRevision();
        (bool WE, bool RPE, bool RRE) checkStatusBytes();
        void stop();
    }

    public enum MemorySize
    {
        /// <summary>
        /// The two values equal 128 × 1024 and 96 × 1024.
        /// </summary>
        _1М = 131072,
        _768K = 98304
    }
}
