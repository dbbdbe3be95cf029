/*
 * Verifies the memory behind _1636RR6 against a generated pattern, implementing ITest directly
 * instead of through BaseTest. The constructor builds its own Programmator1636RR6 and _1636RR6
 * objects and writes the pattern to test_pp6.bin. RunToEnd opens the device and, if it is
 * recognised, reads the ALL area and compares bytes up to the first mismatch.
 */
using ProgMemory.ELLEZA.Model.Hardware;
using ProgMemory.ELLEZA.Model.IC;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ProgMemory.ProgrammatorTest.Model.Tests
{
    class rr6_verify_test : ITest
    {
        /// <summary>
        /// 8 × 1024 × 1024 bytes; used only for the pattern file, while the comparison length comes
        /// from what is read.
        /// </summary>
        private const int mem_size = 8388608;

        private Programmator1636RR6 programmator;
        private _1636RR6 ic;
        protected CancellationTokenSource cts;

        public rr6_verify_test() {
            programmator = new Programmator1636RR6(null);
            // The 8388608-byte pattern is built and written here, so each construction pays that
            // cost before any device work.
            File.WriteAllBytes("test_pp6.bin", genSample(mem_size));
            ic = new _1636RR6(programmator, null);
        }

        public void Break()
        {
            cts?.Cancel();
        }

        private byte[] genSample(int memsize)
        {
            var test = new byte[memsize];
            for (int i = 0; i < memsize; i++)
            {
                var v0 = (byte)(i & 0x00FF);
                var v1 = (byte)((i & 0xFF00) >> 8);
                var v2 = (byte)((i & 0xFF0000) >> 16);
                var v3 = (byte)(v0 + v1 + v2);
                // Same pattern as the RR4 test, e.g. i = 0x7FFFFF gives 0xFF + 0xFF + 0x7F = 637,
                // which wraps to 125.
                test[i] = v3;
            }
            return test;
        }

        public async Task<bool> RunToEnd()
        {
            cts = new CancellationTokenSource();
            var res = false;
            // With an async lambda, Task.Run waits for the inner task, so res is final before the
            // outer await completes.
            await Task.Run(async () => {
                try
                {
                    programmator.Open();
                    // Only this flag from Open decides whether the read runs; when it is false the
                    // result stays false.
                    res = programmator.ISpp6Programmator;
                    if (res)
                    {
                        var actual = await ic.read(_1636RR6.MemoryArea.ALL, 256);
                        // The expected pattern is generated to the length actually read, so a
                        // shorter read is compared only over its own length.
                        var expected = genSample(actual.Length);

                        for (int i = 0; i < actual.Length; i++)
                        {
                            if (actual[i] != expected[i])
                            {
                                res = false;
                                break;
                            }
                        }
                    }
                }
                catch (OperationCanceledException e)
                {
                    System.Console.WriteLine("Тест завершен");
                }
            });
            // False when the device is not recognised, on a mismatch or on cancellation; other
            // exceptions propagate to the caller.
            return res;
        }
    }
}
