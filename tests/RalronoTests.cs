/*
 * Tests the chip programmer drivers against a simulated board: the RR2/RR4 programmers, the PP5
 * programmer driven through IC1636PP5, the RR52 loop interface and the 5576RT1 programmer. Each
 * test sets up the board through Board.Set keys, then checks the results through return values,
 * error events and the image files found by Board.File. The IC1636PP5 operations report back
 * through MessageEvent rather than a return value. So the pp5 helper collects the events of both
 * objects into one shared list, and wait blocks until an event with a final code arrives.
 */
using Fenbevel;
using lib1636_series_usb_programmator;
using lib1636_series_usb_programmator._1636RR5x;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace ProgMemory.Tests
{
    public class RalronoTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Board.Reset runs before each test.
        /// </summary>
        public RalronoTests() => Board.Reset();

        /// <summary>
        /// Builds deterministic test data that differs from one 512-byte sector to the next.
        /// Without the i &gt;&gt; 9 term, byte i + 512 would equal byte i, because 512 * 7 = 3584 =
        /// 14 * 256. Then data shifted by a whole sector would still compare equal. With it, seed 3
        /// gives 3 at index 0 and (3584 + 3 + 1) &amp; 0xFF = 4 at index 512.
        /// </summary>
        static byte[] pattern(int length, int seed)
        {
            var d = new byte[length];
            // The cast keeps only the low 8 bits of the sum.
            for (int i = 0; i < d.Length; i++) d[i] = (byte)(i * 7 + seed + (i >> 9));
            return d;
        }

        // --- lib1636: RR2/RR4 ---

        [Fact]
        public void RR4_erases_opens_writes_reads_and_verifies_a_block()
        {
            var p = new _1636RR4Programmator();
            var errors = new List<object>();
            p.onError += (s, e) => errors.Add(e);
            p.open();
            Assert.True(p.IsConnected);
            Assert.True(p.TogglePower(true, false));
            Assert.True(p.EraseBlock(3));
            Assert.True(p.OpenAccess(3));
            // 256 sectors of 512 bytes cover 0x20000 bytes, the block size that the file offset
            // check at the end of this test assumes.
            Assert.All(p.ReadN512BytesFromBlock(0, 256), b => Assert.Equal(0xFF, b));
            var data = pattern(1024, 3);
            p.WriteN512BytesToBlock(data, 4, 2);
            var rd = p.ReadN512BytesFromBlock(4, 2);
            Assert.Equal(data, rd);
            var bad = (byte[])data.Clone();
            // XOR with 0x81 flips bit 7 and bit 0 of one byte, so the expected error count of 2
            // shows that ErrorsNumber counts differing bits, not bytes.
            bad[10] ^= 0x81;
            Assert.True(p.Verify(rd, data).IsOK);
            Assert.Equal(2, p.Verify(rd, bad).ErrorsNumber);
            p.close();
            Assert.Empty(errors);
            // Block 3 starts at 3 * 0x20000 = 0x60000 in the image, and sector 4 adds 4 * 512 =
            // 0x800, so the 1024 written bytes must sit at 0x60800..0x60C00.
            Assert.Equal(data, File.ReadAllBytes(Board.File("1636rr4.bin"))[(3 * 0x20000 + 4 * 512)..(3 * 0x20000 + 4 * 512 + 1024)]);
        }

        [Fact]
        public void RR2_and_RR4_power_on_safe_and_nosafe_and_off()
        {
            // Both drivers run the same sequence through the shared _1636RRxProgrammator type:
            // power on with the second flag true, then with it false, then power off.
            foreach (_1636RRxProgrammator p in new _1636RRxProgrammator[] { new _1636RR2Programmator(), new _1636RR4Programmator() })
            {
                p.open();
                Assert.True(p.TogglePower(true, true));
                Assert.True(p.TogglePower(true, false));
                Assert.True(p.TogglePower(false, false));
                Assert.False(p.OpenAccess(0)); // без питания микросхема не отвечает
            }
        }

        [Fact]
        public void RR4_reports_the_Errors_code_of_a_failed_reply()
        {
            var p = new _1636RR4Programmator();
            var errors = new List<object>();
            p.onError += (s, e) => errors.Add(e);
            p.open();
            p.TogglePower(true, false);
            Assert.False(p.EraseBlock(16));               // нет такого блока
            // The whole list is compared, so the failed erase must raise exactly one error, with
            // the code last_cmd.
            Assert.Equal(new object[] { Errors.last_cmd }, errors);
            errors.Clear();
            Board.Set("FENBEVEL_NO_3V3", "1");
            Assert.False(p.TogglePower(false, false));     // ответ без бита питания
            Assert.Equal(new object[] { Errors.no_ucc }, errors);
        }

        [Fact]
        public void No_board_present_leaves_every_driver_disconnected()
        {
            // With no drive present, the RR4 stays disconnected and the PP5 fails to power on.
            // Across Detect and Power_ON, the PP5 raises exactly one message,
            // PROGRAMMATOR_DISCONNECTED.
            Board.Set("FENBEVEL_DRIVE", "none");
            var rr4 = new _1636RR4Programmator();
            rr4.open();
            Assert.False(rr4.IsConnected);
            var pp5 = new Programmator1636PP5();
            var codes = new List<MessageEventParams.Codes>();
            pp5.MessageEvent += m => codes.Add(m.Code);
            pp5.Detect();
            Assert.False(pp5.ISpp52Programmator);
            Assert.False(pp5.Power_ON());
            Assert.Equal(new[] { MessageEventParams.Codes.PROGRAMMATOR_DISCONNECTED }, codes);
        }

        /// <summary>
        /// GetProcessHandleCount counts the open handles of a process; IntPtr(-1) is the
        /// pseudo-handle for the current process.
        /// </summary>
        [DllImport("kernel32")] static extern bool GetProcessHandleCount(IntPtr process, out uint count);
        static uint handles() { GetProcessHandleCount(new IntPtr(-1), out uint n); return n; }

        [Fact]
        public void Detection_keeps_only_the_board_handle_open()
        {
            // Repeated open and Detect calls must each hold at most one handle. After the board is
            // removed, detecting again must release the held handles and bring the count back to
            // its start.
            uint before = handles();
            var rr4 = new _1636RR4Programmator();
            rr4.open();
            rr4.open();                     // диск 0 - свой диск машины, без ID платы
            Assert.Equal(before + 1, handles());
            var pp5 = new Programmator1636PP5();
            pp5.Detect();
            pp5.Detect();
            Assert.Equal(before + 2, handles());
            Board.Set("FENBEVEL_DRIVE", "none");
            rr4.open();
            pp5.Detect();
            Assert.Equal(before, handles());
        }

        [Fact]
        public void A_sector_past_4_GiB_is_not_written_over_the_memory_window()
        {
            var rr4 = new _1636RR4Programmator();
            rr4.open();
            rr4.TogglePower(true, false);
            rr4.EraseBlock(0);
            rr4.OpenAccess(0);
            // Sector 0x800000 times 512 bytes is 0x100000000, one past the 32-bit range. An offset
            // computed in 32 bits would wrap to the start of block 0, so block 0 reading back all
            // 0xFF shows the write did not land there.
            rr4.WriteN512BytesToBlock(pattern(512, 1), 0x800000, 1);    // байт 4 ГиБ + 1 МиБ
            Assert.All(rr4.ReadN512BytesFromBlock(0, 1), b => Assert.Equal(0xFF, b));

            var rt1 = new ProgMemory.SOLDAREN.Model.Hardware.Programmator5576RT1(null);
            rt1.Open();
            rt1.Power_ON();
            rt1.OpenAccessToMemory();
            rt1.WriteMemory(pattern(512, 2), Programmator1636PP5.SECTOR1_512byte_ADDR + 0x800000, 1);
            // The same overflow case for the RT1 driver: the window at SECTOR1_512byte_ADDR must
            // still read as zeros after the write.
            Assert.All(rt1.ReadMemory(Programmator1636PP5.SECTOR1_512byte_ADDR, 1), b => Assert.Equal(0, b));
        }

        // --- Fenbevel.IC1636PP5 over Programmator1636PP5 ---

        static (Programmator1636PP5, IC1636PP5, List<MessageEventParams>) pp5()
        {
            // Detect runs before IC1636PP5 is built. Both objects add to the same list under a
            // lock, because wait reads that list from the test thread.
            var prg = new Programmator1636PP5();
            var events = new List<MessageEventParams>();
            prg.MessageEvent += m => { lock (events) events.Add(m); };
            prg.Detect();
            var ic = new IC1636PP5(prg);
            ic.MessageEvent += m => { lock (events) events.Add(m); };
            return (prg, ic, events);
        }

        /// <summary>
        /// Polls up to 3000 times at 10 ms, about 30 seconds, for the first event whose code is in
        /// ends. It then clears the whole list, so a later wait cannot match a final event left
        /// over from an earlier operation. It throws TimeoutException if no such event arrives.
        /// </summary>
        static MessageEventParams wait(List<MessageEventParams> events, params MessageEventParams.Codes[] ends)
        {
            for (int t = 0; t < 3000; t++)
            {
                lock (events)
                {
                    var e = events.Find(m => Array.IndexOf(ends, m.Code) >= 0);
                    if (e != null) { events.Clear(); return e; }
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException();
        }

        static readonly MessageEventParams.Codes[] readEnds = { MessageEventParams.Codes.IC_READING_DONE, MessageEventParams.Codes.IC_READING_FAIL };
        /// <summary>
        /// BREAK_DONE ends a write too, so a stopped write does not run into the timeout.
        /// </summary>
        static readonly MessageEventParams.Codes[] writeEnds = { MessageEventParams.Codes.IC_WRITTING_DONE, MessageEventParams.Codes.IC_WRITTING_FAIL, MessageEventParams.Codes.BREAK_DONE };
        static readonly MessageEventParams.Codes[] eraseEnds = { MessageEventParams.Codes.IC_ERASE_DONE, MessageEventParams.Codes.IC_ERASE_FAIL };
        static readonly MessageEventParams.Codes[] verifyEnds = { MessageEventParams.Codes.IC_VERIFY_DONE, MessageEventParams.Codes.IC_VERIFY_FAIL };

        [Fact]
        public void PP5_detects_erases_writes_reads_and_verifies_all_and_each_sector()
        {
            var (prg, ic, events) = pp5();
            Assert.True(prg.ISpp52Programmator);
            // Detect has already raised PROGRAMMATOR_DETECTED as the first event. The list is
            // cleared so that the first wait sees only events from the erase.
            Assert.Equal(MessageEventParams.Codes.PROGRAMMATOR_DETECTED, events[0].Code);
            events.Clear();

            ic.Erase(IC1636PP5.MemoryArea.ALL);
            Assert.Equal(MessageEventParams.Codes.IC_ERASE_DONE, wait(events, eraseEnds).Code);
            var all = pattern(IC1636PP5.TOTAL_MEMORY_SIZE, 1);
            ic.Write(IC1636PP5.MemoryArea.ALL, all);
            Assert.Equal(MessageEventParams.Codes.IC_WRITTING_DONE, wait(events, writeEnds).Code);
            ic.Read(IC1636PP5.MemoryArea.ALL);
            Assert.Equal(all, wait(events, readEnds).RCVD_BYTES);
            ic.Verify(IC1636PP5.MemoryArea.ALL, all);
            Assert.Empty(wait(events, verifyEnds).verifyList);

            // второй сектор стирается и пишется отдельно, первый остаётся
            var half = pattern(IC1636PP5.MEMORY_SECTOR_SIZE, 9);
            ic.Erase(IC1636PP5.MemoryArea.SECTOR2);
            Assert.Equal(MessageEventParams.Codes.IC_ERASE_DONE, wait(events, eraseEnds).Code);
            ic.Write(IC1636PP5.MemoryArea.SECTOR2, half);
            Assert.Equal(MessageEventParams.Codes.IC_WRITTING_DONE, wait(events, writeEnds).Code);
            ic.Read(IC1636PP5.MemoryArea.SECTOR2);
            Assert.Equal(half, wait(events, readEnds).RCVD_BYTES);
            // Checking SECTOR1 against the first MEMORY_SECTOR_SIZE bytes of the full pattern
            // shows that the erase and write of SECTOR2 left SECTOR1 untouched.
            ic.Verify(IC1636PP5.MemoryArea.SECTOR1, all[..IC1636PP5.MEMORY_SECTOR_SIZE]);
            Assert.Empty(wait(events, verifyEnds).verifyList);
            ic.Erase(IC1636PP5.MemoryArea.SECTOR1);
            Assert.Equal(MessageEventParams.Codes.IC_ERASE_DONE, wait(events, eraseEnds).Code);
            ic.Read(IC1636PP5.MemoryArea.SECTOR1);
            Assert.All(wait(events, readEnds).RCVD_BYTES, b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void PP5_verify_mismatch_lists_each_VerifyError()
        {
            var (prg, ic, events) = pp5();
            ic.Erase(IC1636PP5.MemoryArea.SECTOR1);
            wait(events, eraseEnds);
            var expected = new byte[IC1636PP5.MEMORY_SECTOR_SIZE];
            Array.Fill(expected, (byte)0xFF);
            expected[5] = 0x12;
            // Verify still ends with IC_VERIFY_DONE when bytes differ. The mismatches arrive in
            // verifyList in address order, with addresses counted from the start of the sector and
            // the read value given before the expected one.
            expected[0x8000] = 0x34;
            ic.Verify(IC1636PP5.MemoryArea.SECTOR1, expected);
            var done = wait(events, verifyEnds);
            Assert.Equal(MessageEventParams.Codes.IC_VERIFY_DONE, done.Code);
            Assert.Equal(new uint[] { 5, 0x8000 }, done.verifyList.ConvertAll(v => v.Address));
            Assert.Equal("Верификационное несовпадение по адресу 0x8000: 0xFF вместо 0x34", done.verifyList[1].ToString());
        }

        [Fact]
        public void PP5_erase_that_leaves_a_byte_unerased_fails()
        {
            var (prg, ic, events) = pp5();
            // Zeros are written first so that the erase has bytes to change. The test expects
            // address 0x10010 to lie in SECTOR2, so only the SECTOR2 erase fails.
            ic.Write(IC1636PP5.MemoryArea.ALL, new byte[IC1636PP5.TOTAL_MEMORY_SIZE]);
            wait(events, writeEnds);
            Board.Set("FENBEVEL_PP5_STUCK", "0x10010");
            ic.Erase(IC1636PP5.MemoryArea.SECTOR1);
            Assert.Equal(MessageEventParams.Codes.IC_ERASE_DONE, wait(events, eraseEnds).Code);
            ic.Erase(IC1636PP5.MemoryArea.SECTOR2);
            Assert.Equal(MessageEventParams.Codes.IC_ERASE_FAIL, wait(events, eraseEnds).Code);
        }

        [Fact]
        public void PP5_without_supply_fails_with_the_supply_error()
        {
            var (prg, ic, events) = pp5();
            Board.Set("FENBEVEL_NO_3V3", "1");
            // Drops the detection events. The wait below then clears the list again, so the supply
            // error checked at the end must come from the Power_ON call.
            events.Clear();
            ic.Read(IC1636PP5.MemoryArea.ALL);
            Assert.Equal(MessageEventParams.Codes.IC_READING_FAIL, wait(events, readEnds).Code);
            Assert.False(prg.Power_ON());
            Assert.Contains(events, m => m.Code == MessageEventParams.Codes.POWER_SUPPLY_ERROR);
        }

        [Fact]
        public void PP5_stop_breaks_a_running_write()
        {
            var (prg, ic, events) = pp5();
            // The handler matches the exact debug text of the first write iteration and calls Stop
            // from inside that event.
            ic.DebugMessageEvent += m => { if (m.Message == "Writting i=0") ic.Stop(); };
            ic.Write(IC1636PP5.MemoryArea.ALL, new byte[IC1636PP5.TOTAL_MEMORY_SIZE]);
            Assert.Equal(MessageEventParams.Codes.BREAK_DONE, wait(events, writeEnds).Code);
        }

        [Fact]
        public void PP5_driver_of_the_app_unprotects_and_erases_one_sector()
        {
            File.WriteAllBytes(Board.File("1636pp5.bin"), new byte[IC1636PP5.TOTAL_MEMORY_SIZE]);
            var (prg, _, events) = pp5();
            events.Clear();
            // Loads IC1636PP5 by name from the application assembly, a different type from the
            // Fenbevel one used in the other tests. Its events and enum are reached by reflection.
            // The handler must be an Action<MessageEventParams> to match the event.
            var type = typeof(ProgMemory.SOLDAREN.Model.Hardware.Programmator5576RT1).Assembly.GetType("Fenbevel.IC1636PP5");
            var ic = Activator.CreateInstance(type, prg);
            type.GetEvent("MessageEvent").AddEventHandler(ic, new Action<MessageEventParams>(m => { lock (events) events.Add(m); }));
            type.GetMethod("Erase").Invoke(ic, new[] { Enum.Parse(type.GetNestedType("MemoryArea"), "SECTOR1") });
            Assert.Equal(MessageEventParams.Codes.IC_ERASE_DONE, wait(events, eraseEnds).Code);
            var content = File.ReadAllBytes(Board.File("1636pp5.bin"));
            // The first MEMORY_SECTOR_SIZE bytes of the image must be erased to 0xFF, while the
            // rest keeps the zeros written before the test.
            Assert.All(content[..IC1636PP5.MEMORY_SECTOR_SIZE], b => Assert.Equal(0xFF, b));
            Assert.All(content[IC1636PP5.MEMORY_SECTOR_SIZE..], b => Assert.Equal(0, b));
        }

        [Fact]
        public void PP5_status_register_allow_reset_and_reset()
        {
            var (prg, ic, events) = pp5();
            Assert.True(prg.Power_ON());
            // Bit 0x40 of the status register starts clear and is set by AllowReset. Reset then
            // clears the whole register.
            Assert.Equal(0, ic.GetStatusReg() & 0x40);
            ic.AllowReset();
            Assert.Equal(0x40, ic.GetStatusReg() & 0x40);
            ic.Reset();
            Assert.Equal(0, ic.GetStatusReg());
            Assert.True(prg.Power_OFF());
            // Assert.Throws requires the exact type Exception, not a subclass.
            Assert.Throws<Exception>(() => ic.Reset());   // без питания микросхема не отвечает
        }

        // --- _1636RR52LoopTestInterface ---

        [Fact]
        public void RR52_loop_interface_powers_erases_writes_reads_and_verifies()
        {
            var p = new _1636RR52LoopTestInterface();
            var errors = new List<object>();
            p.onError += (s, e) => errors.Add(e);
            p.open();
            Assert.True(p.IsConnected);
            Assert.True(p.TogglePower(true, true));
            Assert.True(p.EraseBlock(0));
            Assert.True(p.OpenAccess(0));
            var data = pattern(1024, 5);
            p.WriteN512BytesToBlock(data, 0, 2);
            var rd = p.ReadN512BytesFromBlock(0, 2);
            Assert.True(p.Verify(rd, data).IsOK);
            // Block 0, sectors 0 and 1, of the loop interface must appear at offset 0x8000 of the
            // PP5 image file, 1024 bytes long.
            Assert.Equal(data, File.ReadAllBytes(Board.File("1636pp5.bin"))[0x8000..0x8400]);
            Assert.True(p.checkReplyIsOk());
            // Both status bits 0x20 and 0x01 must be clear after the verify.
            Assert.Equal(0, p.GetStatus() & 0x21);
            p.AllowReset();
            p.Reset();
            p.close();
            Assert.Empty(errors);
        }

        [Fact]
        public void RR52_loop_interface_refuses_a_write_to_a_protected_chip()
        {
            var p = new _1636RR52LoopTestInterface();
            p.open();
            Assert.True(p.TogglePower(true, true));
            Assert.True(p.OpenAccess(0));
            p.Power_ON(); // повторное включение возвращает защиту секторов
            // Assert.Throws needs exactly NeedResetException, thrown before anything is written.
            Assert.Throws<NeedResetException>(() => p.WriteN512BytesToBlock(new byte[1024], 0, 2));
        }
    }
}
