/*
 * Tests the ELLEZA _1636RR6 chip object over Programmator1636RR6 on the kernel32 bench, whose chip
 * content is 1636rr6.bin in the per-test folder. Every operation takes a MemoryArea and a page
 * argument. PAGES_PER_SECTOR means the whole area, and a smaller number means that one page within
 * it, as the slicing asserts show. Results come back both as return values and as lines on the
 * captured LogPrinter, which the tests search. The last three tests run the power-off trials of
 * Test1636PP6 through TestProgrammator and stop them from their callbacks.
 */
using lib_logger;
using ProgMemory.Common.Exceptions;
using ProgMemory.ELLEZA.Model.Hardware;
using ProgMemory.ELLEZA.Model.Hardware.testing.Hardware;
using ProgMemory.ELLEZA.Model.IC;
using ProgMemory.ELLEZA.Model.IC.testing;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static ProgMemory.ELLEZA.Model.IC._1636RR6;

namespace ProgMemory.Tests
{
    // 1636RR6: _1636RR6 -> Programmator1636RR6 -> Ralrono.Sector -> стенд kernel32, как их соединяет ELLEZA mainVM
    public class RR6Tests
    {
        const int SIZE = TOTAL_MEMORY_SIZE;
        const int SECTOR = MEMORY_SECTOR_SIZE;
        const int PAGE = MEMORY_PAGE_SIZE;
        readonly LogPrinter printer = new LogPrinter();
        readonly ILog log;
        readonly _1636RR6 ic;

        public RR6Tests()
        {
            Board.Reset();
            log = Logger.getInstance(printer);
            var programmator = new Programmator1636RR6(log);
            programmator.Open();
            ic = new _1636RR6(programmator, log);
        }

        static readonly byte[] sample = makeSample();
        static byte[] makeSample()
        {
            var d = new byte[SIZE];
            // The i >> 11 term shifts the pattern every 2048 bytes. For example, byte 0x100 is
            // (byte)0x300 = 0x00 and byte 0x800 is (byte)0x1801 = 0x01.
            for (int i = 0; i < d.Length; i++) d[i] = (byte)(i * 3 + (i >> 11));
            return d;
        }

        static byte[] filled(byte v)
        {
            var d = new byte[SIZE];
            Array.Fill(d, v);
            return d;
        }

        string chip => Board.File("1636rr6.bin");

        [Fact]
        public async Task Reads_all_memory_one_sector_and_one_page()
        {
            File.WriteAllBytes(chip, sample);
            Assert.Equal(sample, await ic.read(MemoryArea.ALL, PAGES_PER_SECTOR, null));
            Assert.Equal(sample[(3 * SECTOR)..(4 * SECTOR)], await ic.read(MemoryArea.SA3, PAGES_PER_SECTOR, null));
            // Page 255 of sector 15 starts 15 sectors plus 255 pages in, and passing 255 reads
            // only that page.
            int page = 15 * SECTOR + 255 * PAGE;
            Assert.Equal(sample[page..(page + PAGE)], await ic.read(MemoryArea.SA15, 255, null));
        }

        [Fact]
        public async Task Erases_writes_verifies_and_blank_checks_all_memory()
        {
            File.WriteAllBytes(chip, sample);
            // The sample content is not all 0xFF, so the blank comparison fails before the erase.
            Assert.False(await ic.verify(MemoryArea.ALL, PAGES_PER_SECTOR, filled(0xFF), null, false));
            await ic.erase(MemoryArea.ALL, PAGES_PER_SECTOR, null);
            Assert.True(await ic.verify(MemoryArea.ALL, PAGES_PER_SECTOR, filled(0xFF), null, false));
            await ic.write(MemoryArea.ALL, PAGES_PER_SECTOR, sample, null);
            Assert.Equal(sample, File.ReadAllBytes(chip));
            Assert.True(await ic.verify(MemoryArea.ALL, PAGES_PER_SECTOR, sample, null, true));
            Assert.True(printer.Has(type.ok, "Верификация прошла успешно"));
        }

        [Fact]
        public async Task Erases_writes_and_verifies_one_sector_and_one_page()
        {
            await ic.write(MemoryArea.SA2, PAGES_PER_SECTOR, sample, null);
            var content = File.ReadAllBytes(chip);
            Assert.Equal(sample[(2 * SECTOR)..(3 * SECTOR)], content[(2 * SECTOR)..(3 * SECTOR)]);
            // Writing only SA2 into a fresh folder leaves the sectors below it at 0xFF.
            Assert.All(content[..(2 * SECTOR)], b => Assert.Equal(0xFF, b));
            Assert.True(await ic.verify(MemoryArea.SA2, PAGES_PER_SECTOR, sample, null, true));

            int page = 2 * SECTOR + 5 * PAGE;
            // Erases only page 5 of SA2: that page becomes 0xFF while the rest of the sector keeps
            // the sample.
            await ic.erase(MemoryArea.SA2, 5, null);
            content = File.ReadAllBytes(chip);
            Assert.All(content[page..(page + PAGE)], b => Assert.Equal(0xFF, b));
            Assert.Equal(sample[(page + PAGE)..(3 * SECTOR)], content[(page + PAGE)..(3 * SECTOR)]);
            Assert.True(await ic.verify(MemoryArea.SA2, 5, filled(0xFF), null, false));

            await ic.write(MemoryArea.SA2, 5, sample, null);
            Assert.True(await ic.verify(MemoryArea.SA2, 5, sample, null, true));
            await ic.erase(MemoryArea.SA2, PAGES_PER_SECTOR, null);
            Assert.True(await ic.verify(MemoryArea.SA2, PAGES_PER_SECTOR, filled(0xFF), null, false));
        }

        [Fact]
        public async Task Verify_mismatch_returns_false_and_logs_the_errors()
        {
            File.WriteAllBytes(chip, sample);
            var expected = (byte[])sample.Clone();
            // Flips byte 0x100, so the error line must name address 0x000100 with both the
            // expected and the read value.
            expected[0x100] ^= 0xFF;
            Assert.False(await ic.verify(MemoryArea.ALL, PAGES_PER_SECTOR, expected, null, true));
            Assert.True(printer.Has(type.err, $"Ошибка верификации по адресу 0x000100: 0x{expected[0x100]:X2} вместо 0x{sample[0x100]:X2}"));
            Assert.True(printer.Has(type.err, "Верификация не пройдена"));
        }

        [Fact]
        public async Task Write_is_refused_where_the_memory_is_not_erased()
        {
            File.WriteAllBytes(chip, sample);
            // The chip already holds sample, so both a page write and a sector write into SA1 are
            // refused, and the content stays unchanged.
            var e = await Assert.ThrowsAsync<WriteException>(() => ic.write(MemoryArea.SA1, 7, sample, null));
            Assert.Equal("Выбранная страница не была стерта", e.Message);
            e = await Assert.ThrowsAsync<WriteException>(() => ic.write(MemoryArea.SA1, PAGES_PER_SECTOR, sample, null));
            Assert.Equal("Выбранный сектор не был стерт", e.Message);
            Assert.Equal(sample, File.ReadAllBytes(chip));
        }

        [Fact]
        public async Task A_second_operation_is_refused_while_running_and_stop_cancels()
        {
            Task second = null;
            var read = ic.read(MemoryArea.ALL, PAGES_PER_SECTOR, new SyncProgress<object>(p =>
            {
                // Progress arrives boxed as a float. The guard starts the erase only once, while
                // the read is still running, so the erase must fail with IsRunningException; stop
                // then cancels the read.
                if ((float)p > 10 && second == null) { second = ic.erase(MemoryArea.ALL, PAGES_PER_SECTOR, null); ic.stop(); }
            }));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => read);
            await Assert.ThrowsAsync<IsRunningException>(() => second);
            Assert.False(ic.IsRunning);
        }

        [Fact]
        public async Task A_chip_with_a_wrong_id_is_not_read_and_not_verified()
        {
            // FENBEVEL_EMPTY makes chip identification fail, so read throws ReadException and logs
            // that the chip is not identified.
            Board.Set("FENBEVEL_EMPTY", "1");
            await Assert.ThrowsAsync<ReadException>(() => ic.read(MemoryArea.ALL, PAGES_PER_SECTOR, null));
            Assert.True(printer.Has(type.err, "Микросхема не определена"));
            // проверка на чистоту ELLEZA: пустая панель не «чиста»
            Assert.False(await ic.verify(MemoryArea.SA0, PAGES_PER_SECTOR, filled(0xFF), null, false));
        }

        // --- испытания с отключением питания, как их запускает icTestVM ---

        Test1636PP6 testIc()
        {
            // The power-off trials run on TestProgrammator and Test1636PP6, which share this
            // test's log and chip file.
            var programmator = new TestProgrammator(log);
            programmator.Open();
            return new Test1636PP6(programmator, log);
        }

        [Fact]
        public async Task Erase_poff_erases_page_by_page_until_stop()
        {
            var t = testIc();
            // Stopping from the callback where n == 2 must leave exactly pages 0 to 2 erased to
            // 0xFF and the rest of the chip at 0.
            await t.erase_poff(0, n => { if (n == 2) t.stop(); });
            var content = File.ReadAllBytes(chip);
            Assert.All(content[..(3 * PAGE)], b => Assert.Equal(0xFF, b));
            Assert.All(content[(3 * PAGE)..], b => Assert.Equal(0, b));
            Assert.False(t.IsRunning);

            // с задержкой 255 проход один, и испытание кончается само
            int pages = 0;
            // The counter would stop a second pass on its first callback. The asserts require
            // exactly one callback per page and a fully erased chip.
            await t.erase_poff(255, n => { if (++pages > SECTORS_NUMBER * PAGES_PER_SECTOR) t.stop(); });
            Assert.Equal(SECTORS_NUMBER * PAGES_PER_SECTOR, pages);
            Assert.All(File.ReadAllBytes(chip), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public async Task Write_by_buff_poff_programs_buffers_down_from_the_top_until_stop()
        {
            var t = testIc();
            var buff = new ushort[SIZE / 2];
            for (int i = 0; i < buff.Length; i++) buff[i] = (ushort)(i * 5 + 0x1234);
            // Stopping at buffer 2 must end the trial. A later callback throws, and the assert
            // below checks that no such error reached the log.
            await t.write_by_buff_poff(0, buff, 0, false, n => { if (n == 2) t.stop(); else if (n > 2) throw new Exception("не остановлен"); });
            var content = File.ReadAllBytes(chip);
            // Words are stored high byte first. Only the top 256 words, which are 512 bytes, are
            // programmed, and everything below them stays 0xFF.
            for (int a = SIZE / 2 - 256; a < SIZE / 2; a++)
                Assert.Equal(buff[a], content[2 * a] << 8 | content[2 * a + 1]);
            Assert.All(content[..(SIZE - 512)], b => Assert.Equal(0xFF, b));
            Assert.False(printer.Has(type.err, "не остановлен"));
            Assert.False(t.IsRunning);
        }

        [Fact]
        public async Task Write_by_word_poff_programs_words_down_from_the_top_until_stop()
        {
            var t = testIc();
            // Uses 0x400000 zero words, so top is 0x3FFFFF and the stop falls at address 0x3FFFFD.
            var pattern = new ushort[0x400000];      // как его задаёт icTestVM
            uint top = (uint)pattern.Length - 1;
            await t.write_by_word_poff(pattern, 0, 0, false, a => { if (a == top - 2) t.stop(); else if (a < top - 2) throw new Exception("не остановлен"); });
            Assert.False(printer.Has(type.err, "не остановлен"));
            Assert.False(t.IsRunning);
            var content = File.ReadAllBytes(chip);
            // The pattern is all zeros, so any programmed word leaves bytes that are not 0xFF.
            Assert.Contains(content, b => b != 0xFF);
        }
    }
}
