/*
 * Drives a serial flash chip of sixteen 512 KB sectors through an IProgrammator, offering read,
 * write, erase and verify as async operations on the whole chip, one sector or one 2048-byte page.
 * Each public operation refuses to start while IsRunning is set, creates a fresh
 * CancellationTokenSource and powers the programmator on inside Task.Run. It then picks the whole,
 * sector or page branch from area and page, and clears IsRunning and powers off in finally. The
 * helpers unprotect the target sector, open a memory window block by block with
 * OpenAccessToMemory, and move data with ReadMemory, ReadBytes or WriteMemory, while erase and
 * protection work go out as raw SPI commands built by Command.GetSerialized. Progress is reported
 * as a float percentage, and stop cancels the read and write loops at their next block.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProgMemory.Common.Exceptions;
using ProgMemory.ELLEZA.Model.Hardware;
using System.Collections.Generic;
using ProgMemory.WindowEngine;
using Common.MVVM.ViewModels;

namespace ProgMemory.ELLEZA.Model.IC
{
    /// <summary>
    /// Keeps each operation's state in fields shared by every helper: programmator and log from the
    /// constructor, cts replaced per operation, and the block geometry derived from the
    /// programmator's window size.
    /// </summary>
    public class _1636RR6 : BaseVM, IC
    {
        protected lib_logger.ILog log;
        protected IProgrammator programmator;
        /// <summary>
        /// Replaced by each public operation before it starts; stop cancels whichever source is
        /// current, and the read and write loops poll it once per block.
        /// </summary>
        protected CancellationTokenSource cts;

        /// <summary>
        /// Number of programmator windows needed to cover one sector, and the number of pages that
        /// fit in one window; both are set only by the two-argument constructor and turn a sector
        /// and page into a block number.
        /// </summary>
        private int blocks_per_sector;
        private int pages_per_block;

        public const int SECTORS_NUMBER = 16;
        public const int PAGES_PER_SECTOR = 256;
        /// <summary>
        /// A sector holds PAGES_PER_SECTOR pages of this size: 256 × 2048 = 0x80000, matching
        /// MEMORY_SECTOR_SIZE.
        /// </summary>
        public const int MEMORY_PAGE_SIZE = 2048;

        public const int MEMORY_SECTOR_SIZE = 0x80000; // 512K
        /// <summary>
        /// 16 × 0x80000 = 0x800000 bytes; the images passed to write and verify are indexed against
        /// this range.
        /// </summary>
        public const int TOTAL_MEMORY_SIZE = SECTORS_NUMBER * MEMORY_SECTOR_SIZE;

        private bool running;


        /// <summary>
        /// Raises a change notification through BaseVM's notify so bound views can follow it; the
        /// public operations check it to refuse a second operation while one runs.
        /// </summary>
        public bool IsRunning
        {
            get => running;
            set
            {
                running = value;
                notify("IsRunning");
            }
        }

        /// <summary>
        /// Leaves programmator, log and the block geometry unset; only the other constructor
        /// prepares an instance that can run operations.
        /// </summary>
        public _1636RR6()
        {

        }

        public _1636RR6(IProgrammator programmator, lib_logger.ILog log)
        {
            this.programmator = programmator;
            this.log = log;
            // Integer division, so a window size that does not divide 0x80000 drops the remainder;
            // for example a WINDOW_SIZE of 0x20000 gives 4 blocks per sector and 256 / 4 = 64
            // pages per block. A WINDOW_SIZE of zero throws DivideByZeroException.
            blocks_per_sector = MEMORY_SECTOR_SIZE / programmator.WINDOW_SIZE;
            pages_per_block = PAGES_PER_SECTOR / blocks_per_sector;
        }

        /// <summary>
        /// Sends the read-status command with two zero bytes after it and tests the last byte
        /// received. Returns ERROR only when the SPI transfer fails. Otherwise it returns HI if any
        /// bit of the mask is set, so for SWP, which covers two bits, either one counts.
        /// </summary>
        private StatusReg.BitState getStatusBit(StatusReg.Bit bit)
        {
            log?.dbg("getStatusBit " + bit.ToString() + " =?");
            byte[] request = Command.GetSerialized(Command.CMD_READ_STATUS_REGISTER, 2);
            byte[] response = new byte[0];
            byte st_reg = 0;
            if (programmator.sendSPI(request, 0, ref response))
            {
                st_reg = response[response.Length - 1];
                log?.dbg("STATUS REGISTER=" + Convert.ToString(st_reg, 2).PadLeft(8, '0'));
                if ((st_reg & (byte)bit) > 0)
                {
                    log?.dbg("getStatusBit " + bit.ToString() + " =" + StatusReg.BitState.HI.ToString());
                    return StatusReg.BitState.HI;
                }
                else
                {
                    log?.dbg("getStatusBit " + bit.ToString() + " =" + StatusReg.BitState.LOW.ToString());
                    return StatusReg.BitState.LOW;
                }
            }
            else
                return StatusReg.BitState.ERROR;
        }
        /// <summary>
        /// Same test against a status byte the caller already holds, used after erase where the
        /// status read travels with the erase request.
        /// </summary>
        private StatusReg.BitState getStatusBit(byte reg, StatusReg.Bit bit)
        {
            log.dbg("getStatusBit " + bit.ToString() + " =?");
            log.dbg("STATUS REGISTER=" + Convert.ToString(reg, 2).PadLeft(8, '0'));
            if ((reg & (byte)bit) > 0)
            {
                log.dbg("getStatusBit " + bit.ToString() + " =" + StatusReg.BitState.HI.ToString());
                return StatusReg.BitState.HI;
            }
            else
            {
                log.dbg("getStatusBit " + bit.ToString() + " =" + StatusReg.BitState.LOW.ToString());
                return StatusReg.BitState.LOW;
            }
        }

        /// <summary>
        /// Address used in sector commands; it steps 0x40000 per sector, half of
        /// MEMORY_SECTOR_SIZE, in line with erasePage halving a page's byte offset. Sector 3 gives
        /// 0xC0000.
        /// </summary>
        protected int getSectorAddress(int sector_number) => 0x40000 * sector_number;

        /// <summary>
        /// Clears protection on one sector or, for ALL, on all sixteen, then reads the protection
        /// register back and succeeds only when it reads 0 for every sector touched. Each unprotect
        /// command is preceded by its own write-enable. The first failed transfer or non-zero
        /// readback returns false at once.
        /// </summary>
        protected bool unprotectSector(MemoryArea area)
        {
            log?.dbg("unprotectSector " + area.ToString() + " =?");
            List<byte[]> requests = new List<byte[]>();
            if (area == MemoryArea.ALL)
            {
                for (int i = 0; i < SECTORS_NUMBER; i++)
                {
                    requests.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    requests.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, (uint)getSectorAddress(i)));
                }
            }
            else
            {
                requests.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                requests.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, (uint)getSectorAddress((int)area) + 1));
            }
            byte[] response;
            foreach (var req in requests)
            {
                response = new byte[0];
                if (!programmator.sendSPI(req, 0, ref response))
                {
                    log?.dbg("unprotectSector " + area.ToString() + " =FAIL");
                    return false;
                }
            }
            // Read-back phase: each request carries the sector address and two zero bytes, and the
            // last byte returned is taken as the protection state; any value other than 0 counts
            // as still protected.
            response = new byte[0];
            if (area == MemoryArea.ALL)
                for (int i = 0; i < SECTORS_NUMBER; i++)
                {
                    var req = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, (uint)getSectorAddress(i), new byte[2]);
                    if (!programmator.sendSPI(req, 0, ref response))
                    {
                        log?.dbg("unprotectSector " + area.ToString() + " =FAIL");
                        return false;
                    }
                    if (response[response.Length - 1] != 0)
                    {
                        log?.dbg("unprotectSector " + area.ToString() + " =FAIL");
                        return false;
                    }
                }
            else
            {
                var req = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, (uint)getSectorAddress((int)area), new byte[2]);
                response = new byte[0];
                if (!programmator.sendSPI(req, 0, ref response))
                {
                    log?.dbg("unprotectSector " + area.ToString() + " =FAIL");
                    return false;
                }
                if (response[response.Length - 1] != 0)
                {
                    log?.dbg("unprotectSector " + area.ToString() + " =FAIL");
                    return false;
                }
            }

            log?.dbg("unprotectSector " + area.ToString() + " =OK");
            return true;
        }

        /// <summary>
        /// Sends write-enable and then confirms it by reading the WEL bit; a failed status read
        /// (ERROR) and a clear WEL both return false.
        /// </summary>
        protected bool writeEnable()
        {
            log?.dbg("writeEnable=?");
            byte[] request = Command.GetSerialized(Command.CMD_WRITE_ENABLE);
            byte[] response = new byte[0];
            if (!programmator.sendSPI(request, 0, ref response))
            {
                log?.dbg("writeEnable=FAIL");
                return false;
            }
            if (getStatusBit(StatusReg.Bit.WEL) != StatusReg.BitState.HI)
            {
                log?.dbg("writeEnable=FAIL");
                return false;
            }
            log?.dbg("writeEnable=OK");
            return true;
        }

        /// <summary>
        /// Reads the identification bytes by sending the command followed by three zero bytes. Only
        /// response bytes 1 to 3 are compared with the expected values, and byte 0 is not checked.
        /// </summary>
        public bool checkICid()
        {
            log?.dbg("checkICid=?");
            byte[] request = Command.GetSerialized(Command.CMD_READ_ID_MANUFACTURER, 3);
            byte[] response = new byte[0];
            if (!programmator.sendSPI(request, 0, ref response))
            {
                log?.dbg("checkICid=FAIL");
                return false;
            }
            //проверяются только 3 байта для тем положительной верификации
            // для темы отрицательной верификации можно добавить проверяемых байт
            if (response[1] != 0x06 || response[2] != 0xEF || response[3] != 0xB6)
            {
                log?.err("Микросхема не определена");
                log?.dbg("checkICid=Получен не верный ID или Manufacturer");
                return false;
            }
            log?.dbg("checkICid=OK");
            return true;

        }

        /// <summary>
        /// Reads the whole chip sector by sector: each sector is unprotected, then each of its
        /// blocks is opened, read and appended, so the result holds blocks in ascending
        /// block_number order. Throws ReadException on any unprotect or open failure, and
        /// OperationCanceledException after stop. Concat(...).ToArray() copies the accumulated
        /// array on every block.
        /// </summary>
        protected byte[] readAll(IProgress<object> progress = null)
        {
            byte[] data = new byte[0];

            int total_blocks = SECTORS_NUMBER * blocks_per_sector;
            int blocks = 0;
            if (progress != null)
                progress.Report(0f);
            for (int i = 0; i < SECTORS_NUMBER; i++)
            {
                if (!unprotectSector((MemoryArea)(byte)i))
                    throw new ReadException();
                for (int j = 0; j < blocks_per_sector; j++)
                {
                    // Если была поступила команда отмены
                    cts.Token.ThrowIfCancellationRequested();

                    // Global block index: with 4 blocks per sector, sector 3 block 1 is block 13.
                    // The cast to byte wraps any value above 255.
                    byte block_number = (byte)(i * blocks_per_sector + j);
                    if (!programmator.OpenAccessToMemory(block_number))
                        throw new ReadException();
                    byte[] rd = programmator.ReadMemory(0, PAGES_PER_SECTOR);
                    data = data.Concat(rd).ToArray();
                    // Reported before blocks is incremented, so with 64 blocks the last in-loop
                    // report is 63 × 100 / 64 ≈ 98.4, and the final 100 comes after the loop.
                    if (progress != null)
                        progress.Report(getProgress(blocks, total_blocks));
                    blocks++;
                }
            }
            if (progress != null)
                progress.Report(100f);
            return data;
        }

        /// <summary>
        /// Same block loop as readAll limited to one sector; block numbers start at area ×
        /// blocks_per_sector, so area must be one of SA0..SA15, not ALL.
        /// </summary>
        private byte[] readSector(MemoryArea area, IProgress<object> progress)
        {
            byte[] data = new byte[0];
            if (!unprotectSector(area))
                throw new ReadException();
            int total = blocks_per_sector;
            int blocks = 0;
            if (progress != null)
                progress.Report(getProgress(blocks, total));
            for (int i = 0; i < blocks_per_sector; i++)
            {
                // Если была поступила команда отмены
                cts.Token.ThrowIfCancellationRequested();
                // With 4 blocks per sector, SA3 covers blocks 12 to 15.
                byte block_number = (byte)((byte)area * blocks_per_sector + i);
                if (!programmator.OpenAccessToMemory(block_number))
                    throw new ReadException();
                byte[] rd = programmator.ReadMemory(0, PAGES_PER_SECTOR);
                data = data.Concat(rd).ToArray();
                if (progress != null)
                    progress.Report(getProgress(blocks, total));
                blocks++;
            }
            if (progress != null)
                progress.Report(100f);
            return data;
        }

        /// <summary>
        /// Reads a single 2048-byte page. The page picks a block (page / pages_per_block) and an
        /// offset inside that block counted in 512-byte units, and ReadBytes receives that offset
        /// and the byte count. It is public and is also used by write and verify.
        /// </summary>
        public byte[] readPage(MemoryArea area, int page, IProgress<object> progress = null)
        {
            byte[] data = new byte[0];
            if (!unprotectSector(area))
                throw new ReadException();

            // Example with 64 pages per block: area SA2, page 70 gives block 2 × 4 + 70 / 64 = 9.
            byte block_number = (byte)((byte)area * blocks_per_sector + page / pages_per_block); // 0...0x3F
            if (progress != null)
                progress.Report(0f);
            if (!programmator.OpenAccessToMemory(block_number))
                throw new ReadException();
            // Continuing the example, 70 % 64 = 6 pages into the block, and 6 × 2048 / 512 = 24
            // units of 512 bytes.
            int page_number = (page % pages_per_block) * _1636RR6.MEMORY_PAGE_SIZE / 512; // total 4 word_programs 0...3
            data = programmator.ReadBytes(page_number, _1636RR6.MEMORY_PAGE_SIZE);
            if (progress != null)
                progress.Report(100f);
            return data;
        }

        /// <summary>
        /// Writes a whole-chip image block by block. Each block copies 0x20000 bytes from
        /// block_number × 0x20000, so all_data must reach past every block's offset, and Array.Copy
        /// throws ArgumentException when it is too short. This method does not erase; write checks
        /// erasure beforehand.
        /// </summary>
        protected void writeAll(byte[] all_data, IProgress<object> progress = null)
        {
            int total_blocks = SECTORS_NUMBER * blocks_per_sector;
            int blocks = 0;
            if (progress != null)
                progress.Report(0f);
            // Кусок памяти, записываемый за 1 программирование
            int data_length = 0x20000;
            for (int i = 0; i < SECTORS_NUMBER; i++)
            {
                if (!unprotectSector((MemoryArea)(byte)i))
                    throw new WriteException();
                for (int j = 0; j < blocks_per_sector; j++)
                {
                    // Если была поступила команда отмены
                    cts.Token.ThrowIfCancellationRequested();

                    byte block_number = (byte)(i * blocks_per_sector + j);

                    if (!programmator.OpenAccessToMemory(block_number))
                        throw new WriteException();
                    byte[] data = new byte[data_length];
                    // For example, block 13 copies all_data from 0x1A0000 through 0x1BFFFF.
                    Array.Copy(all_data, block_number * data_length,
                        data, 0, data_length);
                    // WriteMemory gets offset 0 and PAGES_PER_SECTOR as count, the same arguments
                    // readAll passes to ReadMemory.
                    if (!programmator.WriteMemory(data, 0, PAGES_PER_SECTOR))
                        throw new WriteException();
                    if (progress != null)
                        progress.Report(getProgress(blocks, total_blocks));
                    blocks++;
                }
            }
            if (progress != null)
                progress.Report(100f);

        }
        /// <summary>
        /// Also takes the full image, not a sector-sized slice: the copy offset comes from the
        /// global block number, so with 4 blocks per sector SA5's data starts at 20 × 0x20000 =
        /// 0x280000 = 5 × 0x80000.
        /// </summary>
        private void writeSector(byte[] all_data, MemoryArea area, IProgress<object> progress)
        {
            if (!unprotectSector(area))
                throw new WriteException();
            int data_length = 0x20000;
            int total = blocks_per_sector;
            int blocks = 0;
            if (progress != null)
                progress.Report(getProgress(blocks, total));
            for (int i = 0; i < blocks_per_sector; i++)
            {
                // Если была поступила команда отмены
                cts.Token.ThrowIfCancellationRequested();
                byte block_number = (byte)((byte)area * blocks_per_sector + i);
                if (!programmator.OpenAccessToMemory(block_number))
                    throw new WriteException();
                byte[] data = new byte[data_length];
                Array.Copy(all_data, block_number * data_length,
                    data, 0, data_length);
                if (!programmator.WriteMemory(data, 0, PAGES_PER_SECTOR))
                    throw new WriteException();
                if (progress != null)
                    progress.Report(getProgress(blocks, total));
                blocks++;
            }
            if (progress != null)
                progress.Report(100f);

        }
        /// <summary>
        /// Copies the page's 2048 bytes from the full image and writes them as four 512-byte units,
        /// starting at the unit offset computed as in readPage.
        /// </summary>
        private void writePage(byte[] all_data, MemoryArea area, int page, IProgress<object> progress)
        {
            if (!unprotectSector(area))
                throw new WriteException();
            byte block_number = (byte)((byte)area * blocks_per_sector + page / pages_per_block); // 0...0x3F
            if (progress != null)
                progress.Report(0f);
            if (!programmator.OpenAccessToMemory(block_number))
                throw new WriteException();
            byte[] data = new byte[MEMORY_PAGE_SIZE];
            // For example, SA1 page 3 copies from 0x80000 + 3 × 0x800 = 0x81800.
            Array.Copy(all_data, (byte)area * MEMORY_SECTOR_SIZE + page * MEMORY_PAGE_SIZE, data, 0, data.Length);
            int page_number = (page % pages_per_block) * MEMORY_PAGE_SIZE / 512; // total 4 word_programs 0...3
            if (!programmator.WriteMemory(data, page_number, 4))
                throw new WriteException();
            if (progress != null)
                progress.Report(100f);
        }


        /// <summary>
        /// Erases the sixteen sectors in order through eraseSector. That helper also reports 0 and
        /// 100 on the same reporter, so the reporter receives each sector's 0 and 100 as well as
        /// the overall k × 100 / 16 values.
        /// </summary>
        private void eraseAll(IProgress<object> progress)
        {
            if (progress != null)
                progress.Report(0f);
            int i = 0;
            int sectors = SECTORS_NUMBER;
            for (int k = 0; k < sectors; k++)
            {
                eraseSector((MemoryArea)(byte)k, progress);
                if (progress != null)
                    progress.Report(getProgress(i, sectors));
                i++;
            }
            if (progress != null)
                progress.Report(100f);

        }
        /// <summary>
        /// Unprotects the sector, sets write-enable, then sends the sector-erase command through
        /// the sendSPI overload that also takes the status-read request and the value 100. The last
        /// byte of that response is taken as the status register, and the erase fails unless its
        /// EPE bit is LOW.
        /// </summary>
        private void eraseSector(MemoryArea area, IProgress<object> progress)
        {
            if (progress != null)
                progress.Report(0f);
            if (!unprotectSector(area))
                throw new EraseException();
            byte[] response = new byte[0];
            byte[] request_readstatus = Command.GetSerialized(Command.CMD_READ_STATUS_REGISTER, 2);
            byte[] request = Command.GetSerialized(Command.CMD_SECTOR_ERASE, (uint)getSectorAddress((int)area));

            if (!writeEnable())
                throw new EraseException();
            if (!programmator.sendSPI(request, request_readstatus, 100, ref response))
                throw new EraseException();
            byte st_reg = response[response.Length - 1];
            if (getStatusBit(st_reg, StatusReg.Bit.EPE) != StatusReg.BitState.LOW)
                throw new EraseException();
            if (progress != null)
                progress.Report(100f);

        }
        /// <summary>
        /// Same sequence with the page-erase command. The address is the sector's command address
        /// plus page × 1024, the page's byte offset halved; for example page 5 of SA1 gives 0x40000
        /// + 0x1400 = 0x41400.
        /// </summary>
        private void erasePage(MemoryArea area, int page)
        {
            if (!unprotectSector(area))
                throw new EraseException();
            byte[] response = new byte[0];
            byte[] request_readstatus = Command.GetSerialized(Command.CMD_READ_STATUS_REGISTER, 2);
            byte[] request = Command.GetSerialized(Command.CMD_PAGE_ERASE, (uint)(getSectorAddress((int)area) + page * MEMORY_PAGE_SIZE / 2));

            if (!writeEnable())
                throw new EraseException();
            if (!programmator.sendSPI(request, request_readstatus, 100, ref response))
                throw new EraseException();
            byte st_reg = response[response.Length - 1];
            if (getStatusBit(st_reg, StatusReg.Bit.EPE) != StatusReg.BitState.LOW)
                throw new EraseException();

        }

        /// <summary>
        /// Percentage done as a float, e.g. i = 3 and total = 4 give 75.
        /// </summary>
        private float getProgress(int i, int total) => i * 100f / total;

        /// <summary>
        /// Erased flash reads as 0xFF, so any other byte means the region still holds data; an
        /// empty array counts as erased.
        /// </summary>
        private bool checkErased(byte[] rd)
        {
            foreach (var d in rd)
                if (d != 0xFF)
                    return false;
            return true;
        }

        /// <summary>
        /// Byte offset in a whole-chip image where the selected region starts: 0 for ALL, and area
        /// × 0x80000 when page equals PAGES_PER_SECTOR, meaning the whole sector. For a single page
        /// it adds page × 2048, e.g. SA2 page 10 gives 0x100000 + 0x5000 = 0x105000. Any page above
        /// 256 also yields 0.
        /// </summary>
        public int getPointerToStartAddress(MemoryArea area, int page)
        {
            int sectorAddress = 0;
            if (area == MemoryArea.ALL)
                sectorAddress = 0;
            else if (area != MemoryArea.ALL && page == PAGES_PER_SECTOR) // SECTOR
                sectorAddress = (int)area * MEMORY_SECTOR_SIZE;
            else if (area != MemoryArea.ALL && page < PAGES_PER_SECTOR) // PAGE
                sectorAddress = (int)area * MEMORY_SECTOR_SIZE + page * _1636RR6.MEMORY_PAGE_SIZE;
            return sectorAddress;
        }

        /// <summary>
        /// Compares the arrays byte by byte and records each mismatch at startaddr plus its index.
        /// Arrays of different length throw ArgumentException, which verify catches and turns into
        /// a false result.
        /// </summary>
        private List<verror> getVerifyErrors(byte[] act, byte[] exp, int startaddr)
        {
            List<verror> errors = new List<verror>();
            if (act.Length != exp.Length)
                throw new ArgumentException();
            for (int i = 0; i < act.Length; i++)
            {
                if (act[i] != exp[i])
                    errors.Add(new verror(startaddr + i, exp[i], act[i]));
            }
            return errors;
        }

        /// <summary>
        /// ALL reads the whole chip, a page equal to PAGES_PER_SECTOR reads one sector, and a
        /// smaller page reads one page; any other page runs no branch and returns the empty array.
        /// The chip ID is checked before reading. Errors are logged, progress is reset to 0, and
        /// the exception is rethrown.
        /// </summary>
        public async Task<byte[]> read(MemoryArea area, int page, IProgress<object> progress = null)
        {
            if (IsRunning)
                throw new IsRunningException();

            // A new source per call, so a stop aimed at an earlier operation does not cancel this
            // one.
            cts = new CancellationTokenSource();

            IsRunning = true;
            log?.infi("Чтение...");

            byte[] tmp = new byte[0];
            try
            {
                // tmp is assigned inside the lambda and read after the await has completed.
                await Task.Run(() =>
                {
                    log?.dbg("read area=" + area.ToString() + ", page=" + page + " ?");
                    if (!programmator.Power_ON())
                        throw new ReadException();
                    if (!checkICid())
                        throw new ReadException();

                    if (area == MemoryArea.ALL)
                    {
                        tmp = readAll(progress);
                    }
                    else if (area != MemoryArea.ALL && page == PAGES_PER_SECTOR) // SECTOR
                    {
                        tmp = readSector(area, progress);
                    }
                    else if (area != MemoryArea.ALL && page < PAGES_PER_SECTOR) // PAGE
                    {
                        tmp = readPage(area, page, progress);
                    }
                    log?.dbg("read=OK");
                    log?.ok("Чтение завершено");
                });
            }
            catch (Exception e)
            {
                if (progress != null)
                    progress.Report(0f);
                log?.err(e.Message);
                throw e;
            }
            finally
            {
                IsRunning = false;
                programmator.Power_OFF();
            }

            return tmp;
        }

        /// <summary>
        /// Checks that the target region reads as all 0xFF, then writes data. For every mode, data
        /// must be the full chip image, since the helpers index it by absolute offset.
        /// </summary>
        public async Task write(MemoryArea area, int page, byte[] data, IProgress<object> progress)
        {
            if (IsRunning)
                throw new IsRunningException();

            log?.infi("Программирование...");
            cts = new CancellationTokenSource();

            IsRunning = true;

            try
            {
                await Task.Run(() =>
                {
                    log?.dbg("write area=" + area.ToString() + ", page=" + page + " ?");
                    if (!programmator.Power_ON())
                        throw new WriteException();
                    if (area == MemoryArea.ALL)
                    {
                        // The erase check uses the same reporter, so progress runs to 100 for the
                        // read and then again for the write.
                        byte[] rd_erasecheck = readAll(progress);
                        if (!checkErased(rd_erasecheck))
                            throw new WriteException("Микросхема не была стерта");
                        writeAll(data, progress);
                    }
                    else if (area != MemoryArea.ALL && page == PAGES_PER_SECTOR) // SECTOR
                    {
                        byte[] rd_erasecheck = readSector(area, progress);
                        if (!checkErased(rd_erasecheck))
                            throw new WriteException("Выбранный сектор не был стерт");
                        writeSector(data, area, progress);
                    }
                    else if (area != MemoryArea.ALL && page < PAGES_PER_SECTOR) // PAGE
                    {
                        byte[] rd_erasecheck = readPage(area, page, progress);
                        if (!checkErased(rd_erasecheck))
                            throw new WriteException("Выбранная страница не была стерта");
                        writePage(data, area, page, progress);
                    }
                    log?.dbg("write=OK");
                    log?.ok("Программирование завершено");
                });

            }
            catch (Exception e)
            {
                progress?.Report(0f);
                log?.err(e.Message);
                throw e;
            }
            finally
            {
                IsRunning = false;
                programmator.Power_OFF();
            }
        }

        /// <summary>
        /// Erases the region chosen by the same area and page rules as read; the page branch
        /// reports no progress of its own.
        /// </summary>
        public async Task erase(MemoryArea area, int page, IProgress<object> progress)
        {
            if (IsRunning)
                throw new IsRunningException();

            log?.infi("Стирание...");
            cts = new CancellationTokenSource();

            IsRunning = true;

            try
            {
                await Task.Run(() =>
                {
                    log?.dbg("erase area=" + area.ToString() + ", page=" + page + " ?");
                    if (!programmator.Power_ON())
                        throw new EraseException();
                    if (area == MemoryArea.ALL)
                    {
                        eraseAll(progress);
                    }
                    else if (area != MemoryArea.ALL && page == PAGES_PER_SECTOR) // SECTOR
                    {
                        eraseSector(area, progress);
                    }
                    else if (area != MemoryArea.ALL && page < PAGES_PER_SECTOR) // PAGE
                    {
                        erasePage(area, page);
                    }
                    log?.dbg("erase=OK");
                    log?.ok("Стирание завершено");
                });
            }
            catch (Exception e)
            {
                progress?.Report(0f);
                log?.err(e.Message);
                throw e;
            }
            finally
            {
                IsRunning = false;
                programmator.Power_OFF();
            }
        }

        /// <summary>
        /// Reads back the region and compares it with the matching slice of all_data, which is a
        /// full image in every mode. Returns true only when no byte differs. Exceptions are logged
        /// and turn into false instead of propagating. needlog controls the user-facing messages,
        /// while debug messages are written either way.
        /// </summary>
        public async Task<bool> verify(MemoryArea area, int page, byte[] all_data, IProgress<object> progress, bool needlog)
        {
            if (IsRunning)
                throw new IsRunningException();
            if (needlog)
                log?.infi("Верификация...");

            cts = new CancellationTokenSource();

            IsRunning = true;
            List<verror> res = null;
            try
            {

                await Task.Run(() =>
                {
                    log?.dbg("verify area=" + area.ToString() + ", page=" + page + " ?");
                    if (!programmator.Power_ON())
                        throw new ReadException();

                    res = new List<verror>();

                    if (area == MemoryArea.ALL)
                    {
                        byte[] rd_all = readAll(progress);
                        res = getVerifyErrors(rd_all, all_data, 0);
                    }
                    else if (area != MemoryArea.ALL && page == PAGES_PER_SECTOR) // SECTOR
                    {

                        byte[] rd_sec = readSector(area, progress);
                        byte[] all_data_cut = new byte[MEMORY_SECTOR_SIZE];
                        // Example: SA2 is compared with all_data from 0x100000 through 0x17FFFF,
                        // and mismatches are reported from address 0x100000.
                        Array.Copy(all_data, (int)area * MEMORY_SECTOR_SIZE, all_data_cut, 0, MEMORY_SECTOR_SIZE);
                        res = getVerifyErrors(rd_sec, all_data_cut, (int)area * MEMORY_SECTOR_SIZE);
                    }
                    else if (area != MemoryArea.ALL && page < PAGES_PER_SECTOR) // PAGE
                    {
                        byte[] rd_page = readPage(area, page, progress);
                        byte[] pagedata = new byte[MEMORY_PAGE_SIZE];
                        Array.Copy(all_data, (int)area * MEMORY_SECTOR_SIZE + page * MEMORY_PAGE_SIZE,
                            pagedata, 0, MEMORY_PAGE_SIZE);

                        res = getVerifyErrors(rd_page, pagedata, (int)area * MEMORY_SECTOR_SIZE + page * MEMORY_PAGE_SIZE);

                    }
                    if (res.Count == 0)
                    {
                        log?.dbg("verify=OK");
                        if (needlog)
                            log?.ok("Верификация прошла успешно");
                    }
                    else
                    {
                        // At most the first ten mismatches are logged; the full list only decides
                        // the result.
                        int i = 0;
                        if (needlog)
                        {
                            foreach (var r in res)
                            {
                                i++;
                                log.err(r.ToString());
                                if (i == 10)
                                    break;
                            }
                            log?.dbg("verify=ERR");
                            log?.err("Верификация не пройдена");
                        }
                    }

                });

            }
            catch (Exception e)
            {
                // Cleared so that the final expression returns false.
                res = null;
                progress?.Report(0f);
                log?.err(e.Message);
            }
            finally
            {
                IsRunning = false;
                programmator.Power_OFF();
            }
            return res != null && res.Count == 0;
        }

        public int getMemorySize() => TOTAL_MEMORY_SIZE;

        /// <summary>
        /// Останавливает конкурентную операцию (чтения, записи и т.п)
        /// </summary>
        public void stop()
        {
            cts?.Cancel();
        }

        /// <summary>
        /// Bit masks for the status register byte and the three-way result of reading one; ERROR
        /// comes only from a failed SPI transfer.
        /// </summary>
        private static class StatusReg
        {
            public enum BitState
            {
                LOW,
                HI,
                ERROR = -1
            }
            public enum Bit
            {
                RDY_BSY = 0x01,
                WEL = 0x02,
                SWP = 0xC,
                EPE = 0x20,
                RSTE = 0x40,
                SPRL = 0x80
            }
        }

        /// <summary>
        /// Opcodes and byte framing for the raw SPI commands passed to sendSPI.
        /// </summary>
        public static class Command
        {
            public const byte CMD_READ_ARRAY_15MHZ = 0x03;
            public const byte CMD_READ_ARRAY_100MHZ = 0x0B;
            public const byte CMD_PAGE_ERASE = 0x23;
            public const byte CMD_SECTOR_ERASE = 0xD8;
            public const byte CMD_CHIP_ERASE = 0x60;
            public const byte CMD_WORD_PROGRAM = 0x02;
            public const byte CMD_BUFFER_PROGRAM = 0xB2;
            public const byte CMD_WRITE_ENABLE = 0x06;
            public const byte CMD_WRITE_DISABLE = 0x04;
            public const byte CMD_PROTECT_SECTOR = 0x36;
            public const byte CMD_UNPROTECT_SECTOR = 0x39;
            public const byte CMD_READ_SECTOR_PROTECTION_REGISTER = 0x3C;
            public const byte CMD_READ_STATUS_REGISTER = 0x05;
            public const byte CMD_WRITE_STATUS_REGISTER = 0x01;
            public const byte CMD_RESET = 0xF0;
            public const byte CMD_READ_ID_MANUFACTURER = 0x9F;

            /// <summary>
            /// Frames the opcode, a 24-bit address high byte first, then the trailing data; e.g.
            /// code 0x3C, addr 0xC0000 and two zero bytes give 3C 0C 00 00 00 00. The high byte
            /// shifts by SECTORS_NUMBER, whose value 16 moves bits 16–23 into place, and address
            /// bits above 23 are dropped.
            /// </summary>
            public static byte[] GetSerialized(byte code, uint addr, byte[] data)
            {
                byte[] res = new byte[4 + data.Length];
                res[0] = code;
                byte v3 = (byte)((addr & 0xFF0000) >> SECTORS_NUMBER);
                byte v2 = (byte)((addr & 0xFF00) >> 8);
                byte v1 = (byte)(addr & 0xFF);
                res[1] = v3;
                res[2] = v2;
                res[3] = v1;
                for (int i = 0; i < data.Length; i++)
                    res[4 + i] = data[i];
                return res;
            }
            /// <summary>
            /// Same four-byte opcode-and-address header with no data after it.
            /// </summary>
            public static byte[] GetSerialized(byte code, uint addr)
            {
                byte[] res = new byte[] { code, 0, 0, 0 };
                byte v3 = (byte)((addr & 0xFF0000) >> SECTORS_NUMBER);
                byte v2 = (byte)((addr & 0xFF00) >> 8);
                byte v1 = (byte)(addr & 0xFF);
                res[1] = v3;
                res[2] = v2;
                res[3] = v1;
                return res;
            }
            /// <summary>
            /// A bare one-byte command such as write-enable.
            /// </summary>
            public static byte[] GetSerialized(byte code)
            {
                return new byte[] { code };
            }

            /// <summary>
            /// Opcode followed by datalen zero bytes; the status and ID reads use these extra bytes
            /// to clock in that many response bytes.
            /// </summary>
            public static byte[] GetSerialized(byte code, int datalen)
            {
                byte[] res = new byte[1 + datalen];
                res[0] = code;
                for (int i = 0; i < datalen; i++)
                    res[1 + i] = 0;
                return res;
            }
        }
        /// <summary>
        /// Sector selector whose SA values equal the sector index, so casts to int or byte feed the
        /// address math directly; ALL (0xFF) has to be handled before such a cast.
        /// </summary>
        public enum MemoryArea : byte
        {
            ALL = 0xFF,
            SA0 = 0x00,
            SA1 = 0x01,
            SA2 = 0x02,
            SA3 = 0x03,
            SA4 = 0x04,
            SA5 = 0x05,
            SA6 = 0x06,
            SA7 = 0x07,
            SA8 = 0x08,
            SA9 = 0x09,
            SA10 = 0x0A,
            SA11 = 0x0B,
            SA12 = 0x0C,
            SA13 = 0x0D,
            SA14 = 0x0E,
            SA15 = 0x0F
        }
        /// <summary>
        /// One mismatching byte; ToString prints the address as six hex digits, then the expected
        /// value followed by the actual one.
        /// </summary>
        public class verror
        {
            int address { get; }
            byte expval { get; }
            byte actval { get; }
            public verror(int addr, byte exp, byte act)
            {
                this.address = addr;
                this.expval = exp;
                this.actval = act;
            }
            public override string ToString()
            {
                return $"Ошибка верификации по адресу 0x{address.ToString("X6")}:" +
                    $" 0x{expval.ToString("X2")} вместо 0x{actval.ToString("X2")}";
            }
        }
    }
}
