/*
 * Runs hardware stress tests on the memory chip through a TestProgrammator. Each test repeatedly
 * issues an erase or write through sendSPI_POF or sendSPI_BUF_POF with a delay byte, powers the
 * chip back on with Power_ON, and checks that cells the operation has not yet reached still hold
 * their expected value. The three public tests share one flow: refuse to start while IsRunning is
 * set, build the dateTimeDelay folder name, power on, check the chip ID, and erase everything
 * (optional in the write tests). The loop then runs on a worker task that honours cts
 * cancellation. Once the loop has started, failures are caught into message.txt, and the finally
 * block records where the run stopped, powers off and clears IsRunning.
 */
using ProgMemory.Common.Exceptions;
using ProgMemory.ELLEZA.Model.Hardware;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using lib_logger;
using static ProgMemory.ELLEZA.Model.IC._1636RR6;
using ProgMemory.ELLEZA.Model.Hardware.testing;
using System.IO;

namespace ProgMemory.ELLEZA.Model.IC.testing
{
    public class Test1636PP6 : _1636RR6
    {
        /// <summary>
        /// Folder name for the current run: a timestamp formatted as "MMddyyyy HHmmss" followed by
        /// " d" and the starting delay. Each public test sets it before any save helper can run,
        /// and every save helper writes under the current directory, then test name, then this
        /// folder.
        /// </summary>
        private string dateTimeDelay;
        /// <summary>
        /// Byte value every page must hold before it is erased in erase_poff; it matches the
        /// all-zero pattern written at the start of each pass.
        /// </summary>
        const byte P = 0;

        public Test1636PP6(ProgMemory.ELLEZA.Model.Hardware.testing.Hardware.TestProgrammator programmator, ILog log)
            : base(programmator, log)
        {
            // Turns debug output off on the log object passed in, so every holder of that same log
            // is affected.
            log.showDbg = false;
        }

        /// <summary>
        /// Erases one page in three steps: unprotect the sector, write-enable, then send command
        /// 0x23 with the delay. Any step returning false throws EraseException. The address is the
        /// sector start plus page times MEMORY_PAGE_SIZE, halved; the multiplication happens before
        /// the division.
        /// </summary>
        private void erasePage_pof(MemoryArea area, int page, byte delay)
        {
            if (!unprotectSector(area))
            {
                throw new EraseException();
            }

            var rcv = new byte[0];
            var cmd = Command.GetSerialized((byte)0x23, (uint)getSectorAddress((byte)area) + (uint)page * (uint)MEMORY_PAGE_SIZE / 2);
            if (!writeEnable())
            {
                throw new EraseException();
            }

            if (!(programmator.sendSPI_POF(11, cmd, delay, ref rcv)))
            {
                throw new EraseException();
            }
        }

        /// <summary>
        /// Any exception thrown before the try block propagates to the caller with IsRunning still
        /// false and nothing saved to disk.
        /// </summary>
        public async Task erase_poff(byte delay, Action<uint> action)
        {
            if (IsRunning) { throw new IsRunningException(); }
            // Must be set before any save call, because it names the output folder.
            dateTimeDelay = $"{DateTime.Now.ToString("MMddyyyy HHmmss")} d{delay}";
            log.infi($"erase_poff delay={delay}");

            if (!programmator.Power_ON()) { throw new EraseException(); }

            if (!checkICid())
            {
                throw new EraseException();
            }

            await erase(MemoryArea.ALL, PAGES_PER_SECTOR, null);

            if (!programmator.Power_ON()) { throw new EraseException(); }

            // These are declared outside the worker lambda so the finally block can report the
            // delay, sector and page reached when the run stopped.
            var d = (byte)0x0;
            var sec = 0;
            var j = 0;
            // A new byte array is already all zero, so the loop below only makes the zero pattern
            // explicit.
            var pattern = new byte[TOTAL_MEMORY_SIZE];

            for (int i = 0; i < pattern.Length; i++)
            {
                pattern[i] = (byte)(0);
            }

            cts = new System.Threading.CancellationTokenSource();

            IsRunning = true;

            try
            {
                await Task.Run(async () =>
                {
                    // d is a byte, so the explicit break after 255 is what ends the loop; without
                    // it d++ would wrap to 0 and the loop would never stop. For example, delay=250
                    // runs six passes, with d from 250 to 255.
                    for (d = delay; ; d++)
                    {
                        log.infi($"Delay={d}");

                        log.infi($"Запись шаблона 0x{0:X2}");
                        // Each pass first rewrites the whole chip with zeros, so every page starts
                        // the pass in a known state.
                        await Task.Run(() => { writeAll(pattern); });

                        // Стирание
                        for (int s = 0; s < 16; s++)
                        {
                            sec = s;
                            // Sectors 0 to 15 are cast straight to MemoryArea, so the enum values
                            // are taken as sector numbers.
                            log.infi($"SECTOR={(MemoryArea)s}");

                            for (j = 0; j < 256; j++)
                            {
                                cts.Token.ThrowIfCancellationRequested();

                                // Linear page index across the chip; for example, s=2 and j=5
                                // gives 517.
                                var pagenumber = (uint)(s * 256 + j);

                                // Проверка перед стиранием
                                var page = readPage((MemoryArea)s, j);
                                // The current page has not been erased yet in this pass, so any
                                // non-zero byte shows a disturbance from an earlier erase. Each
                                // such byte is listed by its offset within the page.
                                var hasError = false;
                                var error = new StringBuilder();
                                for (int i = 0; i < page.Length; i++)
                                {
                                    if (page[i] != P)
                                    {
                                        error.AppendLine($"addr={i} exp={P} act={page[i]}");
                                        hasError = true;
                                    }
                                }

                                if (hasError == true)
                                {
                                    log.err($"Ошибка на странице {pagenumber}");
                                    saveError("erase", d, pagenumber, error.ToString());
                                    log.infi("Чтение дампа");
                                    // A full dump is read and saved for every failing page, in
                                    // addition to the error list.
                                    var dmp = readAll();
                                    saveDump("erase", 0, d, pagenumber, dmp);
                                }

                                erasePage_pof((MemoryArea)s, j, d);
                                // The chip is re-powered after every page erase, before the next
                                // page is read.
                                if (!programmator.Power_ON()) { throw new EraseException(); }
                                action?.Invoke(pagenumber);
                            }
                        }
                        if (d == 255) { break; }
                    }

                    log.infi("done");
                });
            }
            catch (Exception ex)
            {
                log?.err(ex.Message);
                saveMessage("erase", ex.Message);
            }
            finally
            {
                // delay here is the starting value, while d, sec and j are the values reached.
                saveMessage("erase", $"stop del={delay} del={d} sect={sec} page={j}");
                programmator.Power_OFF();
                IsRunning = false;
            }
        }

        /// <summary>
        /// Получить операцию (область памяти) по адресу
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private MemoryArea getAreaByAddress(uint address)
        {
            // Each area covers 262144 addresses, so 16 areas span 4194304 addresses. For example,
            // address 327680 maps to area 1, and 4194176 maps to area 15.
            return (MemoryArea)(byte)(address / 262144u);
        }



        /// <summary>
        /// Writes one word in the same three steps as erasePage_pof, with command 0x02. The word is
        /// sent high byte first: 0x1234 goes out as 0x12, 0x34. Any failure throws EraseException.
        /// </summary>
        private void writeWord_pof(UInt32 addr, ushort word, byte delay)
        {
            if (!unprotectSector(getAreaByAddress(addr)))
            {
                throw new EraseException();
            }

            var rcv = new byte[0];
            var cmd = Command.GetSerialized((byte)0x02, addr, new byte[] { (byte)(word >> 8), (byte)(word)});

            if (!writeEnable())
            {
                throw new EraseException();
            }

            if (!(programmator.sendSPI_POF(12, cmd, delay, ref rcv)))
            {
                throw new EraseException();
            }
        }

        /// <summary>
        /// One compare mismatch. ToString ends with "&lt;a" or "&gt;a" depending on beforeAddress;
        /// for example, address 0x10, actual 0x00FF and expected 0xFFFF print "addr=00000010
        /// act=00FF exp=FFFF &gt;a".
        /// </summary>
        class VerifyError
        {
            public uint address { get; set; }
            public UInt16 actual { get; set; }
            public UInt16 expected { get; set; }
            public bool beforeAddress { get; set; }

            public override string ToString()
            {
                var bef = beforeAddress == true ? "<a" : ">a";
                return $"addr={address.ToString("X8")} act={actual.ToString("X4")} exp={expected.ToString("X4")} {bef}";
            }
        }

        /// <summary>
        /// Swaps the two bytes, so 0x1234 becomes 0x3412.
        /// </summary>
        ushort reverse(ushort val)
        {
            var ah = (byte)(val >> 8);
            var al = (byte)(val >> 0);
            return (ushort)(al << 8 | ah << 0);
        }

        /// <summary>
        /// Throws if act is shorter than pattern. It then checks every word after address and
        /// records each one that is not 0xFFFF after the byte swap. Since 0xFFFF is unchanged by
        /// swapping, the swap only affects the reported actual value. beforeAddress is left false
        /// on every record.
        /// </summary>
        List<VerifyError> verify_forward(ushort[] act, ushort[] pattern, uint address)
        {
            var errors = new List<VerifyError>();

             if (act.Length < pattern.Length) { throw new Exception("Неверная длина данных для сравнения"); }

            for (var i = address + 1; i < act.Length; i += 1)
            {
                var act_val = reverse(act[i]);
                if (act_val != ushort.MaxValue)
                {
                    errors.Add(new VerifyError() { address = i, actual = act_val, expected = pattern[i] });
                }
            }

            return errors;
        }

        /// <summary>
        /// Reads one word by sending command 0x03 with the address and two filler bytes, together
        /// with a 0x05 command carrying 2. The word is taken from reply bytes 4 and 5, high byte
        /// first. An unprotect failure throws a plain Exception, and a send failure throws
        /// EraseException.
        /// </summary>
        private ushort readWord(uint address)
        {
            if (!unprotectSector(getAreaByAddress(address)))
            {
                throw new Exception("readWord exception");
            }

            var rcv = new byte[0];
            var cmd = Command.GetSerialized((byte)0x03, address, new byte[] { 0xAA, 0xBB });
            var r = Command.GetSerialized((byte)0x05, 2);
            if (!programmator.sendSPI(cmd, r, 0, ref rcv))
            {
                throw new EraseException();
            }
            return (ushort)(rcv[4 + 0] << 8 | rcv[4 + 1]);
        }

        /// <summary>
        /// Запись содержимого памяти по достижении контрольной точки (конца области)
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="delay"></param>
        /// <param name="startaddr"></param>
        /// <param name="neederase"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public async Task write_by_word_poff(
         ushort[] pattern,
            byte delay,
            uint startaddr,
            bool neederase,
            Action<uint> action)
        {
            if (IsRunning) { throw new IsRunningException(); }
            dateTimeDelay = $"{DateTime.Now.ToString("MMddyyyy HHmmss")} d{delay}";
            log.infi($"write_by_word_poff delay={delay}");

            if (!programmator.Power_ON()) { throw new WriteException(); }
            if (!checkICid()) { throw new WriteException(); }


            if (neederase)
            {
                await erase(MemoryArea.ALL, PAGES_PER_SECTOR, null);
            }

            cts = new System.Threading.CancellationTokenSource();

            IsRunning = true;

            // Kept outside the lambda so the finally block can log the last address reached.
            uint addr = 0;

            try
            {
                await Task.Run(() =>
                {
                    if (!programmator.Power_ON()) { throw new WriteException(); }

                    var counter = 0u;

                    if (!unprotectSector(getAreaByAddress(0))) { throw new EraseException(); }
                    if (!unprotectSector(getAreaByAddress(0))) { throw new EraseException(); }

                    // Walks down from the last index. addr is uint, so after 0 it wraps to
                    // uint.MaxValue, which ends the loop; with an empty pattern the start value
                    // wraps the same way and the body never runs.
                    for (addr = (uint)(pattern.Length - 1); addr < pattern.Length; addr--)
                    {
                        cts.Token.ThrowIfCancellationRequested();

                        action?.Invoke(addr);

                        // Addresses below addr have not been written yet, so they must still read
                        // 0xFFFF; a mismatch saves a dump and the counter file.
                        var readb = readWord(addr);
                        if (readb != 65535)
                        {
                            log.err("Ошибка 0x" + readb.ToString("X4") + " вместо 0xFFFF");
                            log.infi("Чтение дампа");
                            var dmp = readAll();
                            saveDump("write_by_word", counter, delay, addr, dmp);
                            saveCounter("write_by_word", counter, delay);
                        }

                        // Post-increment: the first write uses the starting delay. The byte wraps
                        // from 255 to 0, and because the lambda captures the parameter, the
                        // finally block logs the last value reached.
                        writeWord_pof(addr, pattern[addr], delay++);

                        if (!programmator.Power_ON()) { throw new WriteException(); }
                    }

                    log.ok("done");
                });
            }
            catch (Exception ex)
            {
                log?.err(ex.Message);
                saveMessage("write_by_word", ex.Message);
            }
            finally
            {
                saveMessage("write_by_word", $"stop del={delay} addr={addr}");
                programmator.Power_OFF();
                IsRunning = false;
            }

            return;
        }

        private void saveDump(string testname, uint cntr, byte delay, uint addr, byte[] dump)
        {
            // WriteAllBytes replaces an existing dump with the same counter, delay and address.
            var path = System.IO.Path.Combine(Directory.GetCurrentDirectory(), testname, dateTimeDelay);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            File.WriteAllBytes(Path.Combine(path, $"dump cnt={cntr} del={delay} addr={addr}.txt"), dump);

        }

        private void saveErrors(string testname, uint cntr,  byte delay, List<VerifyError> errors)
        {
            var path = System.IO.Path.Combine(Directory.GetCurrentDirectory(), testname, dateTimeDelay);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var sb = new StringBuilder();
            foreach (var e in errors)
            {
                sb.AppendLine(e.ToString());
            }
            // Writes one ToString line per VerifyError.
            File.WriteAllText(Path.Combine(path, $"errors cnt={cntr} del={delay}.txt"), sb.ToString());

        }

        private void saveCounter(string testname, uint counter, byte delay)
        {
            var path = System.IO.Path.Combine(Directory.GetCurrentDirectory(), testname, dateTimeDelay);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Only the latest counter and delay are kept in this file.
            var name = Path.Combine(path, $"counter.txt");
            if (File.Exists(name))
            {
                File.Delete(name);
            }

            var context = $"counter={counter} delay={delay}";

            File.WriteAllText(name, context);
        }

        private void saveMessage(string testname, string message)
        {
            var path = System.IO.Path.Combine(Directory.GetCurrentDirectory(), testname, dateTimeDelay);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var name = Path.Combine(path, $"message.txt");

            // Appends, so every message of one run accumulates in a single file.
            File.AppendAllText(name, message + Environment.NewLine);
        }

        private void saveError(string testname, byte delay, uint pagenumber, string error)
        {
            var path = System.IO.Path.Combine(Directory.GetCurrentDirectory(), testname, dateTimeDelay);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // One file per delay and page, replaced if the same pair fails again.
            var name = Path.Combine(path, $"Error d={delay} pn={pagenumber}.txt");
            if (File.Exists(name))
            {
                File.Delete(name);
            }

            File.WriteAllText(name, error);
        }

        public async Task write_by_buff_poff(
            uint startaddr,
            ushort[] buff,
            byte startdelay,
            bool neederase,
            Action<uint> action)
        {
            // Local copy, so startdelay still names the folder while delay advances by one per
            // block and wraps after 255.
            byte delay = startdelay;

            if (IsRunning) { throw new IsRunningException(); }
            dateTimeDelay = $"{DateTime.Now.ToString("MMddyyyy HHmmss")} d{delay}";
            log.infi($"write_by_buff_poff delay={delay}");

            if (!programmator.Power_ON()) { throw new WriteException(); }
            if (!checkICid()) { throw new WriteException(); }

            if (neederase)
            {
                await erase(MemoryArea.ALL, PAGES_PER_SECTOR, null);
            }

            if (!programmator.Power_ON()) { throw new WriteException(); }

            cts = new System.Threading.CancellationTokenSource();

            IsRunning = true;

            uint address = 0;

            try
            {
                await Task.Run(() =>
                {
                    uint counter = 0;
                    // Starts at the last 128-word block, 4194304 minus 128, and steps down by 128.
                    // After block 0, the subtraction wraps above 4194176 and ends the loop, so
                    // 32768 blocks run.
                    for (uint addr = 4194176; addr <= 4194176; addr -= 128)
                    {
                        cts.Token.ThrowIfCancellationRequested();

                        address = addr;
                        // Проверка перед записью
                        {
                            uint i;
                            // Every word of the block must read 0xFFFF before it is written. Each
                            // mismatching word saves a dump under the same file name, so only the
                            // last dump per block remains.
                            for (i = address; i < address + 128; i++)
                            {
                                var readb = readWord(i);
                                if (readb != 65535)
                                {
                                    log.err("Ошибка 0x" + readb.ToString("X4") + " вместо 0xFFFF");
                                    log.infi("Чтение дампа");
                                    var dmp = readAll();
                                    saveDump("write_by_buff", counter, delay, address, dmp);
                                    saveCounter("write_by_buff", counter, delay);
                                }

                            }
                        }

                        var data = new byte[128 * 2];
                        // Packs 128 words into 256 bytes, high byte first; 0xABCD becomes 0xAB,
                        // 0xCD. buff must hold at least address plus 128 words, or the indexing
                        // throws and ends the run through the catch.
                        for (int k = 0; k < 128; k++) { data[2 * k] = (byte)(buff[address + k] >> 8); data[2 * k + 1] = (byte)buff[address + k]; }
                        if (!unprotectSector(getAreaByAddress(address))) { throw new Exception("1"); }
                        if (!writeEnable()) { throw new Exception("2"); }
                        // The single-character messages "1" to "4" record in message.txt which
                        // step failed.
                        if (!(programmator.sendSPI_BUF_POF(address, data, delay))) { throw new Exception("3"); }

                        log.infi($"delay={delay}");
                        if (!programmator.Power_ON()) { throw new WriteException("4"); }
                        counter++;
                        delay++;

                        // Reports the number of blocks written so far, not an address as the other
                        // tests do.
                        action?.Invoke(counter);
                    }

                    log.ok("done");

                });
            }
            catch (Exception ex)
            {
                log?.err(ex.Message);
                // These messages go to a "write_by_buf" folder, separate from the "write_by_buff"
                // folder used for dumps and counters.
                saveMessage("write_by_buf", ex.Message);
            }
            finally
            {
                saveMessage("write_by_buf", $"stop del={delay} address={address}");
                programmator.Power_OFF();
                IsRunning = false;
            }

            return;
        }
    }
}
