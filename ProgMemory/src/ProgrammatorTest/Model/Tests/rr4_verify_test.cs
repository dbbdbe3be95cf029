/*
 * Checks that the whole memory read from the programmator matches a generated byte pattern. The
 * constructor writes the same pattern to test_pp4.bin. readAllBytes gathers 16 blocks of 256
 * sectors of 512 bytes, and testBody compares byte by byte, stopping at the first mismatch.
 */
using lib1636_series_usb_programmator;
using System;
using System.IO;

namespace ProgMemory.ProgrammatorTest.Model.Tests
{
    class rr4_verify_test : BaseTest
    {
        protected const int sector_size = 512;
        protected const int sectors_per_block = 256;
        /// <summary>
        /// 512 × 256 = 131072 bytes per block.
        /// </summary>
        protected const int block_size = sector_size * sectors_per_block;
        protected const int block_number = 16;
        /// <summary>
        /// 16 × 131072 = 2097152 bytes in total.
        /// </summary>
        protected const int mem_size = block_number * block_size;

        public rr4_verify_test(I1636RRxProgrammator programmator): base(programmator) {
            // Written to the current working directory on each construction, overwriting any
            // earlier file.
            File.WriteAllBytes("test_pp4.bin",genSample(mem_size));
        }

        private byte[] readAllBytes() {
            var res = new byte[mem_size];
            for (int i = 0; i < block_number; i++)
            {
                programmator.OpenAccess(i);
                // Reads all 256 sectors from the start of the opened block and copies them to
                // offset i × 131072, e.g. block 3 lands at 393216. Array.Copy throws if the
                // returned array is shorter than block_size.
                Array.Copy(programmator.ReadN512BytesFromBlock(0, sectors_per_block), 0, res, i * block_size, block_size);
            }
            return res;
        }

        private byte[] genSample(int memsize) {
            var test = new byte[memsize];
            for (int i = 0; i < memsize; i++)
            {
                var v0 = (byte)(i & 0x00FF);
                var v1 = (byte)((i & 0xFF00) >> 8);
                var v2 = (byte)((i & 0xFF0000) >> 16);
                // Each byte is the low 8 bits of the sum of the three low address bytes. For
                // example, i = 300 (0x012C) gives 0x2C + 0x01 + 0 = 45, and i = 0xFFFF gives 255 +
                // 255 = 510, which wraps to 254.
                var v3 = (byte)(v0+v1+v2);
                test[i] = v3;
            }
            return test;
        }

        public override bool testBody()
        {
            var res = false;
            programmator.open();
            programmator.TogglePower(true, false);
            // The pass flag starts from the connection state after power-on; the TogglePower
            // result itself is not used.
            res = programmator.IsConnected;
            if (res)
            {
                var actual = readAllBytes();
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

            // Power is switched off whether or not the comparison ran.
            programmator.TogglePower(false, false);

            return res;
        }
    }
}
