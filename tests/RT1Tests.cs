/*
 * Tests the SOLDAREN _5576RT1 chip object over Programmator5576RT1 on the kernel32 bench.
 * Programming uses numbered attempt slots, and the tests read their control bytes back through
 * row. A completed or stopped attempt is marked, and a later write resumes in the next slot until
 * all 32 are used. FENBEVEL_5576RT1 sets the bench chip size, which checkRevision compares with
 * ic.MemorySize. The last test repeats the loop bodies of the test screen directly on the
 * programmator.
 */
using lib_logger;
using ProgMemory.SOLDAREN.Model.Hardware;
using ProgMemory.SOLDAREN.Model.IC;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ProgMemory.Tests
{
    // 5576RT1: _5576RT1 -> Programmator5576RT1 -> Ralrono.Sector -> стенд kernel32, как их соединяет SOLDAREN mainVM
    public class RT1Tests
    {
        readonly Programmator5576RT1 programmator;
        readonly _5576RT1 ic;

        public RT1Tests()
        {
            Board.Reset();
            programmator = new Programmator5576RT1(null);
            programmator.Open();
            ic = new _5576RT1(programmator, Logger.getInstance(new LogPrinter()));
        }

        static byte[] data(int size, int seed)
        {
            var d = new byte[size];
            // The first 16 bytes are 0 because i >> 4 is 0 there. With seed 3, byte 0x123 is 0x5B2
            // & 0x12 = 0x12.
            for (int i = 0; i < d.Length; i++) d[i] = (byte)((i * 5 + seed) & (i >> 4));
            return d;
        }

        /// <summary>
        /// Gives the row of an attempt slot. Attempt 0 at offset 0 is 0xA00 &gt;&gt; 7 = 20, offset
        /// 0x100 gives 0xB00 &gt;&gt; 7 = 22, and attempt 1 gives 0xD00 &gt;&gt; 7 = 26.
        /// </summary>
        static int row(int attempt, int offset) => (0xA00 + attempt * 0x300 + offset) >> 7;

        [Fact]
        public void Check_revision_for_the_right_and_the_wrong_memory_size()
        {
            Assert.Equal((true, true), ic.checkRevision());
            ic.MemorySize = MemorySize._1М;
            Assert.Equal((true, false), ic.checkRevision());
            // Reset clears the flags and the chip folder before the size flag is set to 1M.
            Board.Reset();
            Board.Set("FENBEVEL_5576RT1", "1M");
            Assert.Equal((true, true), ic.checkRevision());
            ic.MemorySize = MemorySize._768K;
            Assert.Equal((true, false), ic.checkRevision());
        }

        [Fact]
        public async Task Programs_reads_and_verifies_marking_the_attempt_finished()
        {
            Assert.Equal((false, false, false), ic.checkStatusBytes());
            // A fresh chip reads as 98304 zero bytes.
            Assert.Equal(new byte[98304], await ic.read());
            var d = data(98304, 1);
            int bar = 0;                             // полоса SOLDAREN идёт за ic.Progress
            ic.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(ic.Progress)) bar = ic.Progress; };
            await ic.write(d, 20, 18);
            Assert.InRange(bar, 90, 100);
            Assert.Equal(d, await ic.read());
            Assert.Equal(d, await ic.verify());
            Assert.Equal((true, true, false), ic.checkStatusBytes());
            ((IProgrammator)programmator).Power_ON();
            // The board is powered again for the raw reads. Slot 0 must read 0x0F at both of its
            // rows, and slot 1 must still read 0.
            Assert.Equal(0x0F, programmator.ReadControlByte(row(0, 0)));
            Assert.Equal(0x0F, programmator.ReadControlByte(row(0, 0x100)));
            Assert.Equal(0, programmator.ReadControlByte(row(1, 0)));
        }

        [Fact]
        public async Task Stop_marks_the_attempt_and_programming_resumes_in_the_next_slot()
        {
            Board.Set("FENBEVEL_5576RT1", "1M");
            ic.MemorySize = MemorySize._1М;
            var d = data(131072, 7);
            bool stop = true;
            programmator.ProgressEvent += p => { if (stop && p > 20) ic.stop(); };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ic.write(d, 20, 18));
            // The stopped attempt leaves the chip only partly written and gives a different status
            // triple from a finished write.
            Assert.Equal((true, false, true), ic.checkStatusBytes());
            Assert.NotEqual(d, await ic.read());
            stop = false;
            await ic.write(d, 20, 18);
            Assert.Equal(d, await ic.read());
            Assert.Equal((true, true, false), ic.checkStatusBytes());
            ((IProgrammator)programmator).Power_ON();
            // The completed write used slot 1 because the stopped attempt took slot 0.
            Assert.Equal(0x0F, programmator.ReadControlByte(row(1, 0)));
        }

        [Fact]
        public async Task Programming_refuses_a_bit_that_is_already_set()
        {
            var d = data(98304, 3);
            await ic.write(d, 20, 18);
            Assert.NotEqual(0, d[0x123]);
            // With seed 3, d[0x123] was 0x12, so the second write differs from the chip there and
            // is refused with that address.
            d[0x123] = 0;                                 // запрограммированный бит должен стать 0
            var e = await Assert.ThrowsAsync<Exception>(() => ic.write(d, 20, 18));
            Assert.StartsWith("Микросхема перезаписана адрес: 0x", e.Message);
        }

        [Fact]
        public async Task Programming_stops_when_all_32_attempts_are_used()
        {
            ((IProgrammator)programmator).Power_ON();
            // Marks all 32 slots as used, so write refuses before programming anything.
            for (int i = 0; i < 32; i++) programmator.WriteControlByte(row(i, 0), 0x0F);
            var e = await Assert.ThrowsAsync<Exception>(() => ic.write(data(98304, 2), 20, 18));
            Assert.Equal("Исчерпано количество попыток программирования (32)", e.Message);
        }

        [Fact]
        public void A_board_reply_with_an_error_bit_throws_CheckReplyException()
        {
            IProgrammator p = programmator;
            p.Power_ON();
            var e = Assert.Throws<CheckReplyException>(() => p.ReadTest(0x200));
            Assert.Equal("Команда не выполнена.", e.Message);
            Board.Set("FENBEVEL_NO_3V3", "1");
            // Without 3.3 V, even the revision check gets an error reply.
            Assert.Throws<CheckReplyException>(() => ic.checkRevision());
        }

        // тело циклов testVM (сам testVM здесь не построить: он показывает MessageBox)
        [Fact]
        public void Test_screen_loops_power_on_and_read_memory_and_test_rows()
        {
            IProgrammator p = programmator;
            // The token cancels itself after 300 ms, which bounds the loop; n > 0 shows that at
            // least one full pass completed.
            var cts = new CancellationTokenSource(300);
            int n = 0;
            while (!cts.IsCancellationRequested)
            {
                p.Power_ON();
                Assert.Equal(0x18000, p.ReadMemory(0x18000).Length);
                Assert.Equal(0, p.ReadTest(0)[0]);
                Assert.Equal(9, p.ReadTestString(0x12)[1]);
                n++;
            }
            p.Power_OFF();
            Assert.True(n > 0);
        }
    }
}
