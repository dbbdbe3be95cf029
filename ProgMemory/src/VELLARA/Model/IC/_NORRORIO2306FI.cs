/*
 * Drives an SPI NOR memory chip through an IProgrammator. Each public operation sets IsRunning,
 * runs on a pool thread via Task.Run and powers the target with BeginOperation. It then confirms
 * the chip ID with CheckId, warns through onWarning when AUTOBOOT is set, does its SPI work, and
 * powers down in a finally that covers everything after BeginOperation. Read, Verify and
 * BlankCheck pull the whole 8,388,608-byte image in 256 fast-read transfers; Write and Erase first
 * refuse protected chips via CheckSectorProtection. Register changes follow the order Write
 * Enable, command, WaitBusy, read back and compare, and failures surface as
 * InvalidOperationException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.MVVM.ViewModels;
using ProgMemory.VELLARA.Model.Hardware;

namespace ProgMemory.VELLARA.Model.IC
{
    public class _NORRORIO2306FI : BaseVM, IC
    {
        /// <summary>
        /// 0x4000000 bits is 67,108,864 bits, so MEMORY_SIZE_BYTES is 8,388,608 (0x800000). Write
        /// and Verify demand exactly that length, and the top byte address 0x7FFFFF fits the three
        /// address bytes every read and program command sends.
        /// </summary>
        public const int MEMORY_SIZE_BITS = 0x4000000;
        public const int MEMORY_SIZE_BYTES = MEMORY_SIZE_BITS / 8;

        public int MemorySize => MEMORY_SIZE_BYTES;

        /// <summary>
        /// Raised only by CheckAutoboot, from inside Task.Run, so handlers run on a pool thread
        /// rather than the caller's.
        /// </summary>
        public event Action<string> onWarning;

        private readonly IProgrammator _programmator;

        private bool _isRunning = false;
        /// <summary>
        /// Set true on the calling thread before the worker starts and false in each operation's
        /// outer finally, so it drops back after an exception or cancellation too. notify is called
        /// on every set, even when the value does not change.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            private set { _isRunning = value; notify(nameof(IsRunning)); }
        }

        public _NORRORIO2306FI(IProgrammator programmator)
        {
            _programmator = programmator;
        }

        /// <summary>
        /// Чтение содержимого микросхемы (Read).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR
        ///  3) Чтение 256 блоков по 32768 байт (Instruction 0x0B)
        /// </summary>
        public async Task<byte[]> Read(IProgress<int> progress, CancellationToken ct)
        {
            IsRunning = true;
            try
            {
                // Because ct is also passed to Task.Run, an already cancelled token keeps the
                // lambda from starting at all. In that case BeginOperation never runs and the
                // awaited task ends as canceled.
                return await Task.Run(() =>
                {
                    // BeginOperation sits outside the inner try, so if opening, powering or
                    // enabling OE throws, EndOperation is not called for that attempt.
                    BeginOperation();
                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    try
                    {
                        CheckId();
                        CheckAutoboot("Чтение");
                        // 256 blocks of 32,768 bytes cover exactly MEMORY_SIZE_BYTES: 256 × 32,768
                        // = 8,388,608.
                        const int BLOCKS = 256;
                        const int BLOCK_SIZE = 32768;
                        var image = new byte[MEMORY_SIZE_BYTES];

                        for (int block = 0; block < BLOCKS; block++)
                        {
                            ct.ThrowIfCancellationRequested();
                            // For block 3 the address is 3 × 32,768 = 98,304 = 0x018000, which is
                            // sent below as the bytes 0x01, 0x80, 0x00.
                            uint addr = (uint)(block * BLOCK_SIZE);

                            // Instruction 0x0B: [0x0B][A23:A16][A15:A8][A7:A0][dummy] + 32768 байт прочитанных данных
                            var tx = new byte[5 + BLOCK_SIZE];
                            // The buffer is padded with 32,768 zero bytes so the transfer clocks
                            // that many data bytes back. The first five reply bytes line up with
                            // the command, address and dummy bytes.
                            tx[0] = 0x0B;
                            tx[1] = (byte)((addr >> 16) & 0xFF);
                            tx[2] = (byte)((addr >> 8) & 0xFF);
                            tx[3] = (byte)(addr & 0xFF);
                            tx[4] = 0x00; // dummy-байт, остальные входные данные не передаются (нули)

                            var rx = _programmator.SpiTransfer(tx);
                            // Skips the five reply bytes that overlap the header. The reply must
                            // hold at least 5 + 32,768 bytes, or Array.Copy throws
                            // ArgumentException.
                            Array.Copy(rx, 5, image, block * BLOCK_SIZE, BLOCK_SIZE);

                            // This is integer arithmetic: block 0 reports 0, block 127 reports
                            // (128 × 100) / 256 = 50, and the last block reports 100.
                            progress?.Report(((block + 1) * 100) / BLOCKS);
                        }

                        return image;
                    }
                    finally
                    {
                        EndOperation();
                        sw.Stop();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Запись (Program) памяти программ (страницами по 512 байт).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR
        ///  3) Проверка защиты секторов (Instruction Set, byte 0xE0)
        ///  4) Цикл по страницам: Write Enable (0x06) + Page Program (0x02) + polling SR1 (WIP)
        /// </summary>
        public async Task Write(byte[] data, IProgress<int> progress, CancellationToken ct)
        {
            // The size check runs before IsRunning changes or the programmer is touched. Because
            // the method is async, the exception is carried by the returned task.
            if (data == null || data.Length != MEMORY_SIZE_BYTES)
                throw new ArgumentException($"Ожидается {MEMORY_SIZE_BYTES} байт данных");

            IsRunning = true;
            try
            {
                await Task.Run(async () =>
                {
                    BeginOperation();
                    try
                    {
                        CheckId();
                        CheckAutoboot("Программирование");
                        // Write and Erase stop here when protection bits are set, before any Write
                        // Enable is sent.
                        CheckSectorProtection();

                        const int PAGE_SIZE = 512;
                        // 8,388,608 / 512 = 16,384 pages, and the last page starts at 16,383 × 512
                        // = 0x7FFE00.
                        const int PAGES = MEMORY_SIZE_BYTES / PAGE_SIZE; // 16384

                        for (int page = 0; page < PAGES; page++)
                        {
                            ct.ThrowIfCancellationRequested();
                            uint addr = (uint)(page * PAGE_SIZE);

                            // Страницы из одних 0xFF не программируются — в памяти уже стёрто
                            bool allErased = true;
                            // The scan stops at the first byte that is not 0xFF. Write issues no
                            // erase itself, so a skipped page keeps whatever the chip already
                            // holds there.
                            for (int i = 0; i < PAGE_SIZE && allErased; i++)
                                allErased = (data[page * PAGE_SIZE + i] == 0xFF);

                            if (!allErased)
                            {
                                // Write Enable is sent before each Page Program, not once for the
                                // whole operation.
                                WriteEnable();

                                // Instruction 0x02: [0x02][A23:A16][A15:A8][A7:A0] + 512 байт данных
                                var tx = new byte[4 + PAGE_SIZE];
                                tx[0] = 0x02;
                                tx[1] = (byte)((addr >> 16) & 0xFF);
                                tx[2] = (byte)((addr >> 8) & 0xFF);
                                tx[3] = (byte)(addr & 0xFF);
                                Array.Copy(data, page * PAGE_SIZE, tx, 4, PAGE_SIZE);

                                _programmator.SpiTransfer(tx);

                                // The next page is not sent until WaitBusy sees SR1 bit 0 clear.
                                // Cancelling the token can also end this poll.
                                WaitBusy(ct);

                                // SR2 bit 0x20 is treated as P_ERR. The message prints the page
                                // address as six hex digits; for example, page 2 gives 000400h.
                                var sr2 = ReadSr2();
                                if ((sr2 & 0x20) != 0)
                                    throw new InvalidOperationException(
                                        $"Ошибка программирования страницы по адресу {addr:X6}h: бит P_ERR установлен");
                            }

                            // Skipped pages still advance progress. With 16,384 pages the
                            // percentage rises by one about every 164 pages.
                            progress?.Report(((page + 1) * 100) / PAGES);
                        }
                    }
                    finally
                    {
                        EndOperation();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Стирание всей памяти программ (Chip Erase).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR
        ///  3) Проверка защиты секторов (Instruction Set, byte 0xE0)
        ///  4) Write Enable (0x06) + Chip Erase (0x60) + polling SR1 (WIP)
        /// </summary>
        public async Task Erase(IProgress<int> progress, CancellationToken ct)
        {
            IsRunning = true;
            try
            {
                await Task.Run(() =>
                {
                    BeginOperation();
                    try
                    {
                        CheckId();
                        CheckAutoboot("Стирание");
                        CheckSectorProtection();
                        // Progress jumps straight from 0 to 100, because the whole chip is erased
                        // by one command whose completion is seen only through WaitBusy.
                        progress?.Report(0);

                        WriteEnable();
                        // Chip Erase follows its own Write Enable. WaitBusy then keeps this worker
                        // thread polling until the busy bit clears or ct is cancelled.
                        _programmator.SpiTransfer(new byte[] { 0x60 }); // Chip Erase
                        WaitBusy(ct);

                        var sr2 = ReadSr2();
                        // SR2 bit 0x40 is treated as E_ERR after the erase finishes.
                        if ((sr2 & 0x40) != 0)
                            throw new InvalidOperationException("Ошибка стирания микросхемы: бит E_ERR установлен");

                        progress?.Report(100);
                    }
                    finally
                    {
                        EndOperation();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Верификация памяти программ с читаемыми данными (Verify).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR
        ///  3) Чтение (Instruction 0x0B) и побайтовое сравнение с данными из файла
        /// </summary>
        public async Task<bool> Verify(byte[] data, IProgress<int> progress, CancellationToken ct)
        {
            if (data == null || data.Length != MEMORY_SIZE_BYTES)
                throw new ArgumentException($"Ожидается {MEMORY_SIZE_BYTES} байт данных");

            IsRunning = true;
            try
            {
                return await Task.Run(() =>
                {
                    BeginOperation();
                    try
                    {
                        CheckId();
                        CheckAutoboot("Верификация");

                        const int BLOCKS = 256;
                        const int BLOCK_SIZE = 32768;
                        // The whole chip is read into a second 8,388,608-byte buffer before any
                        // comparison, so even a mismatch in block 0 is reported only after all 256
                        // transfers.
                        var read = new byte[MEMORY_SIZE_BYTES];

                        for (int block = 0; block < BLOCKS; block++)
                        {
                            ct.ThrowIfCancellationRequested();
                            uint addr = (uint)(block * BLOCK_SIZE);

                            var tx = new byte[5 + BLOCK_SIZE];
                            tx[0] = 0x0B;
                            tx[1] = (byte)((addr >> 16) & 0xFF);
                            tx[2] = (byte)((addr >> 8) & 0xFF);
                            tx[3] = (byte)(addr & 0xFF);
                            tx[4] = 0x00;

                            var rx = _programmator.SpiTransfer(tx);
                            Array.Copy(rx, 5, read, block * BLOCK_SIZE, BLOCK_SIZE);

                            progress?.Report(((block + 1) * 100) / BLOCKS);
                        }

                        // Every mismatch is counted, but only the first 10 are written into the
                        // message, each as the address followed by the expected and read bytes.
                        int errors = 0;
                        var sb = new System.Text.StringBuilder();
                        for (int i = 0; i < MEMORY_SIZE_BYTES; i++)
                        {
                            if (read[i] != data[i])
                            {
                                errors++;
                                if (errors <= 10)
                                    sb.AppendLine($"  [0x{i:X6}]  ожидается 0x{data[i]:X2},  прочитано 0x{read[i]:X2}");
                            }
                        }

                        // A mismatch is reported by throwing, so Verify either returns true or
                        // throws and never yields false.
                        if (errors > 0)
                            throw new InvalidOperationException(
                                $"Верификация не пройдена. Обнаружено ошибок: {errors}" +
                                (errors > 10 ? " (показаны первые 10)" : "") + $":\n{sb}");

                        return true;
                    }
                    finally
                    {
                        EndOperation();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Проверка на чистоту (Blank Check).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR
        ///  3) Чтение памяти (Instruction 0x0B) и проверка, что все байты равны 0xFF
        /// </summary>
        public async Task<bool> BlankCheck(IProgress<int> progress, CancellationToken ct)
        {
            IsRunning = true;
            try
            {
                return await Task.Run(() =>
                {
                    BeginOperation();
                    try
                    {
                        CheckId();
                        CheckAutoboot("Проверка на чистоту");

                        const int BLOCKS = 256;
                        const int BLOCK_SIZE = 32768;
                        var read = new byte[MEMORY_SIZE_BYTES];

                        for (int block = 0; block < BLOCKS; block++)
                        {
                            ct.ThrowIfCancellationRequested();
                            uint addr = (uint)(block * BLOCK_SIZE);

                            var tx = new byte[5 + BLOCK_SIZE];
                            tx[0] = 0x0B;
                            tx[1] = (byte)((addr >> 16) & 0xFF);
                            tx[2] = (byte)((addr >> 8) & 0xFF);
                            tx[3] = (byte)(addr & 0xFF);
                            tx[4] = 0x00;

                            var rx = _programmator.SpiTransfer(tx);
                            Array.Copy(rx, 5, read, block * BLOCK_SIZE, BLOCK_SIZE);

                            progress?.Report(((block + 1) * 100) / BLOCKS);
                        }

                        int errors = 0;
                        var sb = new System.Text.StringBuilder();
                        for (int i = 0; i < MEMORY_SIZE_BYTES; i++)
                        {
                            // Any byte other than 0xFF counts as an error. The same 10-line cap as
                            // Verify applies, and this method likewise returns true or throws.
                            if (read[i] != 0xFF)
                            {
                                errors++;
                                if (errors <= 10)
                                    sb.AppendLine($"  [0x{i:X6}]  ожидается 0xFF,  прочитано 0x{read[i]:X2}");
                            }
                        }

                        if (errors > 0)
                            throw new InvalidOperationException(
                                $"Проверка на чистоту не пройдена. Обнаружено ошибок: {errors}" +
                                (errors > 10 ? " (показаны первые 10)" : "") + $":\n{sb}");

                        return true;
                    }
                    finally
                    {
                        EndOperation();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Запись регистра защиты (Instruction 0xE1, Write Protection Register).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR
        ///  3) Write Enable (0x06) + Write Protect Register (0xE1) + подтверждающее чтение (0xE0)
        /// </summary>
        public async Task SetProtect(byte protectCode, CancellationToken ct)
        {
            IsRunning = true;
            try
            {
                await Task.Run(() =>
                {
                    BeginOperation();
                    try
                    {
                        CheckId();
                        CheckAutoboot("Установка защиты");

                        WriteEnable();
                        // 0xE1 carries the requested protection code as its single data byte.
                        _programmator.SpiTransfer(new byte[] { 0xE1, protectCode });

                        WaitBusy(ct);

                        var rx = _programmator.SpiTransfer(new byte[] { 0xE0, 0x00 });
                        // Only the low six bits are compared, the same mask DescribeProtectedArea
                        // uses. For example, a protectCode of 0x41 and a readback of 0x01 pass,
                        // because 0x41 & 0x3F = 0x01.
                        if ((rx[1] & 0x3F) != (protectCode & 0x3F))
                        {
                            // повторное чтение
                            rx = _programmator.SpiTransfer(new byte[] { 0xE0, 0x00 });
                            // One extra read is taken before failing; the protection code is not
                            // written a second time.
                            if ((rx[1] & 0x3F) != (protectCode & 0x3F))
                                throw new InvalidOperationException(
                                    $"Ошибка установки защиты: записано {protectCode:X2}h, прочитано {rx[1]:X2}h");
                        }
                    }
                    finally
                    {
                        EndOperation();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Снятие защиты (Instruction 0xE2, Write Unprotect Register).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR
        ///  3) Write Enable (0x06) + Write Unprotect Register (0xE2) + подтверждающее чтение (0xE0),
        ///     при необходимости — повторное чтение и второй цикл Instruction 0xE2.
        /// </summary>
        public async Task Unprotect(CancellationToken ct)
        {
            IsRunning = true;
            try
            {
                await Task.Run(() =>
                {
                    BeginOperation();
                    try
                    {
                        CheckId();
                        CheckAutoboot("Снятие защиты");

                        WriteEnable();
                        _programmator.SpiTransfer(new byte[] { 0xE2 });
                        WaitBusy(ct);

                        var rx = _programmator.SpiTransfer(new byte[] { 0xE0, 0x00 });
                        // Protection counts as cleared when the low four bits are zero, the same
                        // test CheckSectorProtection applies, so a readback such as 0x30 passes.
                        // Returning here still runs EndOperation through the finally.
                        if ((rx[1] & 0x0F) == 0) return;

                        rx = _programmator.SpiTransfer(new byte[] { 0xE0, 0x00 });
                        if ((rx[1] & 0x0F) == 0) return;

                        // This is the second Write Enable plus 0xE2 cycle. If its readback still
                        // has a nonzero low nibble, the method throws and reports that last value
                        // read.
                        WriteEnable();
                        _programmator.SpiTransfer(new byte[] { 0xE2 });
                        WaitBusy(ct);

                        rx = _programmator.SpiTransfer(new byte[] { 0xE0, 0x00 });
                        if ((rx[1] & 0x0F) == 0) return;

                        throw new InvalidOperationException(
                            $"Ошибка снятия защиты: регистр защиты = {rx[1]:X2}h");
                    }
                    finally
                    {
                        EndOperation();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Изменение режима QUAD SPI (бит Q регистра состояния SR1).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR
        ///  3) Write Enable (0x06) + Write Status Register (0x01) + подтверждающее чтение (0x05)
        /// </summary>
        public async Task SetQuadEnable(bool enable, CancellationToken ct)
        {
            IsRunning = true;
            try
            {
                await Task.Run(() =>
                {
                    BeginOperation();
                    try
                    {
                        CheckId();
                        CheckAutoboot("Изменение режима QUAD SPI");

                        // SR1 is read first so that only bit 0x40 changes. Index [1] skips the
                        // byte clocked back while the 0x05 command is sent.
                        var sr1 = _programmator.SpiTransfer(new byte[] { 0x05, 0x00 })[1];
                        byte newSr1 = enable
                            ? (byte)(sr1 | 0x40)
                            : (byte)(sr1 & ~0x40);

                        WriteEnable();
                        // Write Status Register sends the whole new SR1 byte, including the bits
                        // copied from the read above.
                        _programmator.SpiTransfer(new byte[] { 0x01, newSr1 });

                        WaitBusy(ct);

                        var readBack = _programmator.SpiTransfer(new byte[] { 0x05, 0x00 })[1];
                        // Only bit 0x40 is verified. For example, SR1 0x02 with enable becomes
                        // 0x42, and a readback of 0x40 still passes.
                        if ((readBack & 0x40) != (newSr1 & 0x40))
                            throw new InvalidOperationException(
                                $"Ошибка установки режима QUAD SPI: записано SR1={newSr1:X2}h, прочитано SR1={readBack:X2}h");
                    }
                    finally
                    {
                        EndOperation();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Изменение режима AUTOBOOT (бит 0 AUTOBOOT Register, Instruction 0x14 / 0x15).
        ///
        /// Последовательность:
        ///  1) Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F)
        ///  2) Проверка бита AUTOBOOT регистра ABR (до его изменения)
        ///  3) Write Enable (0x06) + Write AUTOBOOT Register (0x15) + подтверждающее чтение (0x14)
        /// </summary>
        public async Task SetAutoboot(bool enable, CancellationToken ct)
        {
            IsRunning = true;
            try
            {
                await Task.Run(() =>
                {
                    BeginOperation();
                    try
                    {
                        CheckId();
                        // CheckAutoboot runs before the change, so turning AUTOBOOT off while it
                        // is on still raises the warning first.
                        CheckAutoboot("Изменение режима AUTOBOOT");

                        // Instruction 0x14 Read AUTOBOOT Register
                        var cur = _programmator.SpiTransfer(new byte[] { 0x14, 0x00, 0x00, 0x00 });
                        // The reply holds the three ABR bytes after the command byte. Bytes 1 and
                        // 2 are written back unchanged, so only bit 0 of byte 0 changes.
                        byte abrByte0 = cur[1];
                        byte abrByte1 = cur[2];
                        byte abrByte2 = cur[3];

                        // 0 бит (AUTOBOOT Enable): 0 — disable, 1 — enable
                        byte newByte0 = enable
                            ? (byte)(abrByte0 | 0x01)
                            : (byte)(abrByte0 & ~0x01);

                        WriteEnable();
                        // 0x15 writes all three ABR bytes in the order they were read.
                        _programmator.SpiTransfer(new byte[] { 0x15, newByte0, abrByte1, abrByte2 });

                        WaitBusy(ct);

                        var rb = _programmator.SpiTransfer(new byte[] { 0x14, 0x00, 0x00, 0x00 });
                        // Only bit 0 of the first ABR byte is checked; the other written bits are
                        // not compared.
                        if ((rb[1] & 0x01) != (newByte0 & 0x01))
                            throw new InvalidOperationException(
                                $"Ошибка установки режима AUTOBOOT: записано ABR[0]={newByte0:X2}h, прочитано ABR[0]={rb[1]:X2}h");
                    }
                    finally
                    {
                        EndOperation();
                    }
                }, ct);
            }
            finally
            {
                IsRunning = false;
            }
        }

        // ---------------------------------------------------------------- Helpers

        /// <summary>
        /// Открывает программатор, включает питание (Vcc) и активирует OE.
        /// </summary>
        private void BeginOperation()
        {
            // Open is called at the start of every operation, but EndOperation never calls Close;
            // it only drops OE and power.
            _programmator.Open();
            _programmator.PowerOn();
            _programmator.SetOe(true);
            // This 100 ms pause blocks the worker thread before the first SPI transfer, which
            // happens in CheckId.
            Thread.Sleep(100); // время установления питания и стабилизации линий
            // Считывание идентификатора (Instruction Set, byte 0x9F) выполняется в Read/Program/Erase/Verify/...
        }

        /// <summary>
        /// Снимает OE и выключает питание (Vcc).
        /// </summary>
        private void EndOperation()
        {
            // OE is released before power is removed, the reverse of the order in BeginOperation.
            _programmator.SetOe(false);
            _programmator.PowerOff();
        }

        /// <summary>
        /// Проверка корректности корпуса по идентификатору 0x01DC (Instruction Set, byte 0x9F).
        /// </summary>
        private void CheckId()
        {
            // Перед чтением ID передаётся пакет из нулевых байтов
            _programmator.SpiTransfer(new byte[266]);

            // The reply to the preceding 266-byte zero transfer is discarded, so only the 0x9F
            // read below decides the result.
            const byte RDID = 0x9F;
            const byte EXPECTED_MANUFACTURER = 0x01;
            const byte EXPECTED_DEVICE = 0xDC;
            // id[0] is the byte clocked back while 0x9F is sent, so the manufacturer and device
            // codes come from id[1] and id[2].
            var id = _programmator.SpiTransfer(new byte[] { RDID, 0x00, 0x00 });
            // Both bytes must match exactly, 0x01 and then 0xDC. Any other pair aborts the
            // operation before any other register is read.
            if (id[1] != EXPECTED_MANUFACTURER || id[2] != EXPECTED_DEVICE)
                throw new InvalidOperationException(
                    $"Несоответствие идентификатора микросхемы. Ожидается: производитель={EXPECTED_MANUFACTURER:X2}h, код={EXPECTED_DEVICE:X2}h. " +
                    $"Получено: производитель={id[1]:X2}h, код={id[2]:X2}h");
        }

        /// <summary>
        /// Проверка бита AUTOBOOT регистра ABR (Instruction Set, byte 0x14).
        /// </summary>
        private void CheckAutoboot(string operationName)
        {
            var abr = _programmator.SpiTransfer(new byte[] { 0x14, 0x00, 0x00, 0x00 });
            // This only warns, and the operation carries on either way. Bit 0 of the first ABR
            // byte is the same bit that SetAutoboot changes.
            if ((abr[1] & 0x01) != 0)
                onWarning?.Invoke(
                    $"Внимание: включён режим AUTOBOOT. Операция «{operationName}» выполняется при включённом AUTOBOOT — " +
                    $"для корректной работы рекомендуется его отключить");
        }

        /// <summary>
        /// Проверка защиты секторов (Instruction Set, byte 0xE0).
        /// </summary>
        private void CheckSectorProtection()
        {
            // Read Protection Register = 0xE0
            var rx = _programmator.SpiTransfer(new byte[] { 0xE0, 0x00 });
            var protReg = rx[1];

            // Only the low four bits decide whether anything is protected, so a value with only
            // upper bits set, such as 0x20, counts as unprotected.
            if ((protReg & 0x0F) == 0) return;

            var message = "В микросхеме обнаружены защищенные от программирования/стирания области: "
                          + DescribeProtectedArea(protReg);
            // The exception stops Write or Erase before any Write Enable or data command is sent.
            throw new InvalidOperationException(message);
        }
        private static string DescribeProtectedArea(byte registerValue)
        {
            // Masking with 0x3F means bits 6 and 7 never affect the description; for example, 0xC9
            // maps like 0x09 to SA0 – SA255.
            switch (registerValue & 0x3F)
            {
                case 0x01: return "000000h – 001FFFh (SA0)";
                case 0x02: return "000000h – 003FFFh (SA0 – SA1)";
                case 0x03: return "000000h – 007FFFh (SA0 – SA3)";
                case 0x04: return "000000h – 00FFFFh (SA0 – SA7)";
                case 0x05: return "000000h – 01FFFFh (SA0 – SA15)";
                case 0x06: return "000000h – 03FFFFh (SA0 – SA31)";
                case 0x07: return "000000h – 07FFFFh (SA0 – SA63)";
                case 0x08: return "000000h – 0FFFFFh (SA0 – SA127)";
                case 0x09: return "000000h – 1FFFFFh (SA0 – SA255)";
                case 0x0A:
                case 0x1A: return "000000h – 3FFFFFh (SA0 – SA511)";
                case 0x11: return "000000h – 5FFFFFh (SA0 – SA767)";
                case 0x12: return "000000h – 6FFFFFh (SA0 – SA895)";
                case 0x13: return "000000h – 77FFFFh (SA0 – SA959)";
                case 0x14: return "000000h – 7BFFFFh (SA0 – SA991)";
                case 0x15: return "000000h – 7DFFFFh (SA0 – SA1007)";
                case 0x16: return "000000h – 7EFFFFh (SA0 – SA1015)";
                case 0x17: return "000000h – 7F7FFFh (SA0 – SA1019)";
                case 0x18: return "000000h – 7FBFFFh (SA0 – SA1021)";
                case 0x19: return "000000h – 7FDFFFh (SA0 – SA1022)";
                case 0x21: return "7FE000h – 7FFFFFh (SA1023)";
                case 0x22: return "7FC000h – 7FFFFFh (SA1022 – SA1023)";
                case 0x23: return "7F8000h – 7FFFFFh (SA1020 – SA1023)";
                case 0x24: return "7F0000h – 7FFFFFh (SA1016 – SA1023)";
                case 0x25: return "7E0000h – 7FFFFFh (SA1008 – SA1023)";
                case 0x26: return "7C0000h – 7FFFFFh (SA992 – SA1023)";
                case 0x27: return "780000h – 7FFFFFh (SA960 – SA1023)";
                case 0x28: return "700000h – 7FFFFFh (SA896 – SA1023)";
                case 0x29: return "600000h – 7FFFFFh (SA768 – SA1023)";
                case 0x2A:
                case 0x3A: return "400000h – 7FFFFFh (SA512 – SA1023)";
                case 0x31: return "200000h – 7FFFFFh (SA256 – SA1023)";
                case 0x32: return "100000h – 7FFFFFh (SA128 – SA1023)";
                case 0x33: return "080000h – 7FFFFFh (SA64 – SA1023)";
                case 0x34: return "040000h – 7FFFFFh (SA32 – SA1023)";
                case 0x35: return "020000h – 7FFFFFh (SA16 – SA1023)";
                case 0x36: return "010000h – 7FFFFFh (SA8 – SA1023)";
                case 0x37: return "008000h – 7FFFFFh (SA4 – SA1023)";
                case 0x38: return "004000h – 7FFFFFh (SA2 – SA1023)";
                case 0x39: return "002000h – 7FFFFFh (SA1 – SA1023)";
                case 0x0B:
                case 0x1B:
                case 0x2B:
                case 0x3B:
                    return "000000h – 7FFFFFh (вся область памяти защищена, SA0 – SA1023)";
                default:
                    // Codes not listed fall back to printing the raw, unmasked register value in
                    // hex.
                    return $"код регистра защиты = {registerValue:X2}h";
            }
        }

        private void WriteEnable()
        {
            // This single-byte command is sent immediately before every page program, erase and
            // register write in this class.
            _programmator.SpiTransfer(new byte[] { 0x06 });
        }
        private void WaitBusy(CancellationToken ct)
        {
            // Polls SR1 until bit 0 clears, sleeping 1 ms between reads. There is no timeout, so
            // only cancelling ct ends the wait on a chip that stays busy.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var sr1 = _programmator.SpiTransfer(new byte[] { 0x05, 0x00 })[1];
                if ((sr1 & 0x01) == 0) break;
                Thread.Sleep(1);
            }
        }
        private byte ReadSr2()
        {
            // 0x07 is followed by one dummy byte, and SR2 comes back in the second byte of the
            // reply.
            return _programmator.SpiTransfer(new byte[] { 0x07, 0x00 })[1];
        }
    }
}
