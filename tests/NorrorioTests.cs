/*
 * Exercises the _NORRORIO2306FI chip operations end to end, with the FTD2XX_NET bench keeping the
 * chip contents in norrorio2306fi.bin inside the per-test folder. The constructor gives each test
 * a new programmator and chip object. Tests write or read that file directly to set up or check
 * the chip, and use Board.Set flags to make the bench report faults. Operations take an optional
 * progress sink and a cancellation token, and failures arrive as InvalidOperationException whose
 * message the tests match. The last two tests run the board self-test, once through
 * programmatorTestVM and once through the test classes on a bare Ft232DeviceModel.
 */
using ProgMemory.VELLARA.Model;
using ProgMemory.VELLARA.Model.Hardware;
using ProgMemory.VELLARA.Model.IC;
using ProgMemory.VELLARA.Model.Tests;
using ProgMemory.VELLARA.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ProgMemory.Tests
{
    // NORRORIO2306FI: _NORRORIO2306FI -> ProgrammatorNORRORIO2306 -> Ft232DeviceModel -> стенд FTD2XX_NET
    public class NorrorioTests
    {
        const int SIZE = _NORRORIO2306FI.MEMORY_SIZE_BYTES;
        readonly ProgrammatorNORRORIO2306 programmator;
        readonly _NORRORIO2306FI ic;
        readonly List<string> warnings = new List<string>();

        public NorrorioTests()
        {
            Board.Reset();
            programmator = new ProgrammatorNORRORIO2306();
            ic = new _NORRORIO2306FI(programmator);
            // The autoboot test counts the warnings collected here, and the read test expects
            // none.
            ic.onWarning += warnings.Add;
        }

        static byte[] blank()
        {
            var d = new byte[SIZE];
            // 0xFF is the erased value, so this is the image of a blank chip.
            Array.Fill(d, (byte)0xFF);
            return d;
        }

        // несколько страниц с данными, остальное стёрто
        static byte[] image()
        {
            var d = blank();
            // Fills the first 2048 bytes and the 2048 bytes from 0x7FF000. 0xFF occurs 8 times in
            // each run (i = 255, 511, … in the first; i = 2040…2047 in the second), which leaves 2
            // × 2040 = 4080 bytes that differ from blank.
            for (int i = 0; i < 2048; i++) { d[i] = (byte)i; d[0x7FF000 + i] = (byte)(i >> 3); }
            return d;
        }

        string content => Board.File("norrorio2306fi.bin");

        [Fact]
        public async Task Reads_the_flash_content()
        {
            var d = image();
            File.WriteAllBytes(content, d);
            var progress = new List<int>();
            Assert.Equal(d, await ic.Read(new SyncProgress<int>(progress.Add), CancellationToken.None));
            // SyncProgress records reports in call order, so progress[^1] is the final report, and
            // it must be 100.
            Assert.Equal(100, progress[^1]);
            Assert.Empty(warnings);
        }

        [Fact]
        public async Task Programs_an_erased_chip_and_verifies_it()
        {
            var d = image();
            await ic.Write(d, null, CancellationToken.None);
            Assert.Equal(d, File.ReadAllBytes(content));
            Assert.True(await ic.Verify(d, null, CancellationToken.None));
        }

        [Fact]
        public async Task Erases_the_chip_and_blank_check_passes()
        {
            File.WriteAllBytes(content, image());
            await ic.Erase(null, CancellationToken.None);
            Assert.True(await ic.BlankCheck(null, CancellationToken.None));
            Assert.Equal(blank(), await ic.Read(null, CancellationToken.None));
        }

        [Fact]
        public async Task Verify_and_blank_check_report_the_mismatch_count()
        {
            var d = image();
            File.WriteAllBytes(content, d);
            var expected = (byte[])d.Clone();
            // Makes two differences: bit 0 of byte 3, and byte 0x400000, which image leaves at
            // 0xFF. The message must count both and list the second one.
            expected[3] ^= 1; expected[0x400000] = 0;
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => ic.Verify(expected, null, CancellationToken.None));
            Assert.Contains("Обнаружено ошибок: 2", e.Message);
            Assert.Contains("[0x400000]  ожидается 0x00,  прочитано 0xFF", e.Message);
            e = await Assert.ThrowsAsync<InvalidOperationException>(() => ic.BlankCheck(null, CancellationToken.None));
            // The blank check on image finds exactly the 4080 non-0xFF bytes traced in image.
            Assert.Contains("Обнаружено ошибок: 4080", e.Message);
        }

        [Fact]
        public async Task Protection_refuses_program_and_erase_naming_the_range_until_removed()
        {
            // The asserts expect 0x05 to protect 000000h–01FFFFh and 0x2A to protect
            // 400000h–7FFFFFh. The refused write or erase must name that range in its message.
            await ic.SetProtect(0x05, CancellationToken.None);
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => ic.Write(image(), null, CancellationToken.None));
            Assert.Contains("000000h – 01FFFFh (SA0 – SA15)", e.Message);
            await ic.SetProtect(0x2A, CancellationToken.None);
            e = await Assert.ThrowsAsync<InvalidOperationException>(() => ic.Erase(null, CancellationToken.None));
            Assert.Contains("400000h – 7FFFFFh (SA512 – SA1023)", e.Message);
            await ic.Unprotect(CancellationToken.None);
            // After Unprotect, both operations must complete without throwing.
            await ic.Write(image(), null, CancellationToken.None);
            await ic.Erase(null, CancellationToken.None);
        }

        [Fact]
        public async Task Quad_spi_on_and_off_sets_the_Q_bit()
        {
            // Opens the board, powers it and enables the output itself before sending command 0x05
            // with one dummy byte. The second byte of the full-duplex reply holds status register
            // 1.
            byte sr1() { programmator.Open(); programmator.PowerOn(); programmator.SetOe(true); return programmator.SpiTransfer(new byte[] { 0x05, 0 })[1]; }
            await ic.SetQuadEnable(true, CancellationToken.None);
            Assert.Equal(0x40, sr1() & 0x40);
            await ic.SetQuadEnable(false, CancellationToken.None);
            Assert.Equal(0, sr1() & 0x40);
        }

        [Fact]
        public async Task Autoboot_on_warns_each_operation_and_off_stops_the_warning()
        {
            await ic.SetAutoboot(true, CancellationToken.None);
            await ic.BlankCheck(null, CancellationToken.None);
            Assert.Single(warnings);
            Assert.Contains("AUTOBOOT", warnings[0]);
            Assert.Contains("Проверка на чистоту", warnings[0]);
            await ic.SetAutoboot(false, CancellationToken.None);   // предупреждает и здесь: режим ещё включён
            await ic.BlankCheck(null, CancellationToken.None);
            // The count is one warning from the first blank check plus one from
            // SetAutoboot(false); the second blank check adds none.
            Assert.Equal(2, warnings.Count);
        }

        [Fact]
        public async Task Stop_cancels_a_running_read()
        {
            var cts = new CancellationTokenSource();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                ic.Read(new SyncProgress<int>(p => { if (p >= 10) cts.Cancel(); }), cts.Token));
            Assert.False(ic.IsRunning);
            Assert.False(programmator.IsPowerOn);
        }

        [Fact]
        public async Task A_chip_that_does_not_answer_has_a_wrong_id()
        {
            Board.Set("FT232H_SHORT_5V", "1");
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => ic.Read(null, CancellationToken.None));
            // With FT232H_SHORT_5V set, the ID read returns FFh for both manufacturer and device
            // code, and the read refuses the chip.
            Assert.Contains("Получено: производитель=FFh, код=FFh", e.Message);
        }

        [Fact]
        public async Task Board_connect_and_disconnect_events_and_an_absent_board()
        {
            var events = new List<string>();
            programmator.DeviceConnected += (s, e) => events.Add(e.Description);
            programmator.DeviceDisconnected += (s, e) => events.Add("disconnected");
            Board.Set("FT232H_BUSY", "1");          // плату держит другая программа: MPSSE не настроен
            programmator.Open();
            Assert.False(programmator.IsConnected);
            Board.Set("FT232H_BUSY", null);         // следующая проверка настраивает её снова
            programmator.Open();
            Assert.True(programmator.IsConnected);
            Board.Set("FT232H_ABSENT", "1");
            programmator.Open();
            // The busy open raised no event. The successful open raised one carrying the board
            // description, and the absent-board open raised one disconnect.
            Assert.Equal(new[] { "JTAG/SPI programmator v01", "disconnected" }, events);
            Assert.False(programmator.IsConnected);
            await Assert.ThrowsAnyAsync<Exception>(() => ic.Read(null, CancellationToken.None));
        }

        // --- самопроверка платы, как её соединяет programmatorTestVM ---

        static bool wait(Func<bool> done)
        {
            // Polls every 10 ms for up to 1000 tries, about 10 s, and returns the condition's
            // final value.
            for (int i = 0; i < 1000 && !done(); i++) Thread.Sleep(10);
            return done();
        }

        [Fact]
        public void Board_self_test_screen_runs_tests_1_to_5()
        {
            // The reference image shipped beside the test binaries becomes the chip content, so
            // the verification in test 5 has a matching chip.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "norrorio2306test.bin"), content);
            var vm = new programmatorTestVM();
            Assert.True(vm.Test1);
            vm.test2_OK.Execute(null);
            Assert.True(wait(() => vm.Test2 == true));
            vm.test3_OK.Execute(null);
            Assert.True(wait(() => vm.Test3));
            // The short-circuit test is expected to pass only while the bench reports a short, and
            // the flag is cleared again before verification.
            Board.Set("FT232H_SHORT_5V", "1");
            vm.test4_OK.Execute(null);
            Assert.True(wait(() => vm.Test4 && vm.CanRunTest5));
            Board.Set("FT232H_SHORT_5V", null);
            vm.test5_OK.Execute(null);
            Assert.True(wait(() => vm.Test5));
            Board.Set("FT232H_ABSENT", "1");
            // Simulates a USB change with the board gone; the view model must then clear the
            // results of tests 1, 4 and 5.
            vm.onUsbDeviceChanged();
            Assert.False(vm.Test1 || vm.Test4 || vm.Test5);
        }

        [Fact]
        public async Task Board_self_tests_fail_on_a_faulty_board()
        {
            var device = new Ft232DeviceModel();
            device.CheckDeviceState();
            Assert.False(await new test4_short_circuit(device).RunToEnd());       // нет замыкания
            await Assert.ThrowsAsync<InvalidOperationException>(() => new test5_verification(device, null).RunToEnd()); // чистая микросхема
            // From here on the bench reports no 3.3 V, so the supply tests 2 and 3 must fail.
            Board.Set("FT232H_NO_3V3", "1");
            Assert.False(await new test2_ucc_signals_check(device).RunToEnd());   // ошибка по 3.3 В
            Assert.False(await new test3_ucc_check(device).RunToEnd());
        }
    }
}
