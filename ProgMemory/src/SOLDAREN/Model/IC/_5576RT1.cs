/*
 * Drives a 5576RT1 chip through an IProgrammator: reading it, verifying it under a tuned setting,
 * checking its revision and size, and writing it with a read-compare-write loop. Writing keeps a
 * record on the chip in up to 32 attempt slots, each holding three control bytes: attempt, ok and
 * stop. write marks a free slot's attempt byte before it programs, sets the ok byte only after all
 * three final verifications pass, and sets the stop byte only when cancelled. checkStatusBytes
 * later reads these flags back. The cts field is shared by write and stop, and it is non-null only
 * while a write runs.
 */
using ProgMemory.SOLDAREN.Model.Hardware;
using lib_logger;
using System;
using Common.MVVM.ViewModels;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ProgMemory.SOLDAREN.Model.IC
{
    /// <summary>
    /// Class that devine representation of a 5576RT1 series microchip inside ProgMemory app.
    /// </summary>
    public class _5576RT1 : BaseVM, IC
    {
        IProgrammator programmator;
        ILog logger;
        private const int FIRST_ATTEMPT_START_ADDR = 0xA00;
        private const int ATTEMPT_ADDR_STEP = 0x300;
        private const int OK_ADDR_OFFSET         = 0x100;
        private const int STOP_ADDR_OFFSET       = 0x200;
        /// <summary>
        /// This bounds both slot scans. The last slot, 31, starts at 0xA00 + 31*0x300 = 0x6700.
        /// </summary>
        private const int ATTEMPTS_COUNT = 32;
        #region == обработка мультипоточности ==
        /// <summary>
        /// This is set at the start of write and cleared in its finally. It acts as the busy flag
        /// that makes a second write return at once, and it is the source that stop cancels.
        /// </summary>
        CancellationTokenSource cts;
        #endregion

        #region == IC interface realization ==
        private bool isRunning;
        public bool IsRunning
        {
            get => isRunning;
            set { isRunning = value; notify(nameof(IsRunning)); }
        }

        private MemorySize memorySize;
        public MemorySize MemorySize
        {
            get => memorySize;
            set { memorySize = value; notify(nameof(MemorySize)); }
        }

        private int progress;
        public int Progress
        {
            get => progress;
            set { progress = value; notify(nameof(Progress)); }
        }
        #endregion

        #region == Constructors ==
        public _5576RT1(IProgrammator programmator, ILog logger)
        {
            this.programmator = programmator;
            programmator.ProgressEvent += Programmator_ProgressEvent;
            this.logger = logger;

            // MemorySize is the size passed to every ReadMemory call, and checkRevision compares
            // against it.
            MemorySize = MemorySize._768K;
        }

        private void Programmator_ProgressEvent(int p)
        {
            // The programmator's progress value is shifted up by one before it is published
            // through the notifying property.
            Progress = p + 1;
        }
        #endregion

        #region == IC Methods ==
        public async Task<byte[]> read()
        {
            byte[] res = new byte[0];
            await Task.Run(() =>
            {
                try
                {
                    // Power is switched on before the read. The read length is the int value of
                    // the current MemorySize.
                    programmator.Power_ON();
                    res = programmator.ReadMemory((int)MemorySize);
                }
                catch (Exception e)
                {
                    // The exception is rethrown, so a caller never receives the empty initial
                    // array.
                    throw;
                }
                finally
                {
                    // This power sequence runs after both success and failure. Any error it raises
                    // is swallowed, so it cannot replace an exception already thrown by the read.
                    try
                    {
                        programmator.Power_ON();
                        programmator.ReadTest(20);

                        programmator.Power_ON();
                        programmator.Power_OFF();
                    }
                    catch  (Exception) 
                    { }
                }
            });

            return res;
        }
        public void stop()
        {
            // Only write observes this token, so read, verify and checkRevision are not stopped.
            // When no write is running, cts is null and the call does nothing.
            cts?.Cancel();
        }
        public (bool, bool) checkRevision()
        {
            MemorySize memSizeAfter = MemorySize._768K;
            
            // Item1 is true when byte 1 of the reply for test address 0x12 equals 9. Item2 is true
            // when the size inferred from address 0x1FF matches MemorySize: 0xFF gives 1M and
            // anything else gives 768K. For example, a MemorySize of 768K with 0xFF read gives
            // Item2 = false.
            programmator.Power_ON();
            bool res = programmator.ReadTest(0x12)[1] == 9;
            var val = programmator.ReadTest(0x1FF);
            programmator.Power_OFF();

            memSizeAfter = val[1] == 0xFF ? MemorySize._1М : MemorySize._768K;
            return (res, memSizeAfter == MemorySize);
        }
        /// <summary>
        /// This turns a control-area byte address into a ReadTest address by dividing by 128, so
        /// 0xA00 becomes 20.
        /// </summary>
        static int toTestAddr(int physicalAddr) => physicalAddr >> 7;

        // Формат размещения в области управляющих байт:
        // каждая попытка занимает 0x300 байт
        // для попытки i (0..31):
        //   start addr = 0xA00 + i*0x300
        //   attempt_addr  = 0x0(start)
        //   write_ok_addr = 0x100(start)
        //   stop_addr     = 0x200(start)

        static (int, int, int) getAttemptAddrs(int attempt)
        {
            // For slot 0 this yields (20, 22, 24). For slot 1 the start is 0xD00, giving (26, 28,
            // 30). Real slot addresses are never zero, which lets write treat a default tuple as
            // meaning no slot has been taken yet.
            int attemptAddr = FIRST_ATTEMPT_START_ADDR + attempt * ATTEMPT_ADDR_STEP;
            return (toTestAddr(attemptAddr), 
                    toTestAddr(attemptAddr + OK_ADDR_OFFSET), 
                    toTestAddr(attemptAddr + STOP_ADDR_OFFSET));
        }

        private int findFreeAttemptSlot()
        {
            // The first slot whose attempt byte reads 0 is returned. The caller must already have
            // switched power on. When all 32 attempt bytes are nonzero, the method throws and
            // nothing is written.
            for (int i = 0; i < ATTEMPTS_COUNT; i++)
            {
                var res = programmator.ReadTest(getAttemptAddrs(i).Item1)[0];

                if (res == 0)
                {
                    return i;
                }
            }
            throw new Exception($"Исчерпано количество попыток программирования ({ATTEMPTS_COUNT})");
        }
       

        /// <summary>
        /// Ищет последний слот с записанным attempt_addr.
        /// -1, если все слоты пусты.
        /// </summary>
        private int findLastUsedAttemptSlot()
        {
            // Every slot is scanned and the highest index with a nonzero attempt byte wins, even
            // if a lower slot reads 0. The method returns -1 only when all 32 attempt bytes are
            // zero.
            int last = -1;
            for (int i = 0; i < ATTEMPTS_COUNT; i++)
            {
                var res = programmator.ReadTest(getAttemptAddrs(i).Item1)[0]
                        + programmator.ReadTest(getAttemptAddrs(i).Item2)[0]
                        + programmator.ReadTest(getAttemptAddrs(i).Item3)[0];
                if (programmator.ReadTest(getAttemptAddrs(i).Item1)[0] != 0)
                {
                    last = i;
                }
            }
            return last;
        }

        /// <summary>
        /// Проверка флагов последней попытки программирования.
        /// </summary>
        /// <returns>anyWritten → true; okSet → true; stopSet → true</returns>
        public (bool, bool, bool) checkStatusBytes()
        {
            // This method switches power on and off itself. When no slot is used it returns
            // (false, false, false). A write that failed without cancellation leaves (true, false,
            // false).
            programmator.Power_ON();
            int lastAttempt = findLastUsedAttemptSlot();
            bool anyWritten = false;
            bool okSet      = false;
            bool stopSet    = false;
            if (lastAttempt >= 0)
            {
                var (attemptAddr, okAddr, stopAddr) = getAttemptAddrs(lastAttempt);
                // The attempt byte is read again here, so anyWritten reflects this read and not
                // the scan.
                anyWritten = programmator.ReadTest(attemptAddr)[0] != 0;
                okSet      = programmator.ReadTest(okAddr)[0] != 0;
                stopSet    = programmator.ReadTest(stopAddr)[0] != 0;
            }
            programmator.Power_OFF();
            return (anyWritten, okSet, stopSet);
        }

        public async Task<byte[]> verify()
        {
            byte[] res = new byte[0];
            await Task.Run(async () =>
            {
                try
                {
                    // The tune register is set before read runs. read then switches power on again
                    // and runs its own closing power sequence, and after that this method's
                    // finally runs the same sequence once more.
                    programmator.Power_ON();
                    programmator.SetTuneReg(0x5, 0x30);
                    res = await read();
                }
                catch (Exception e)
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        programmator.Power_ON();
                        programmator.ReadTest(20);

                        programmator.Power_ON();
                        programmator.Power_OFF();
                    }
                    catch (Exception)
                    { }
                }
            });

            return res;
        }
        private byte[] getXored(byte[] input, byte[] rd, bool? overwrite_check = true)
        {
            // data must be exactly as long as the array ReadMemory returns for the current
            // MemorySize, otherwise writing fails before any control byte is touched.
            if (input.Length != rd.Length)
            {
                throw new ArgumentException("Длина входных данных не соответвует длине прочитанного массива");
            }
            byte[] res = new byte[rd.Length];

            for (int i = 0; i < rd.Length; i++)
            {
                byte _rd = rd[i];
                byte _input = input[i];

                // The XOR marks each bit where the chip differs from input. For example, rd 0x01
                // with input 0x03 gives 0x02, so only bit 1 is still to be written.
                var _res = (byte)(_rd ^ _input);

                // The check fails on bits that read as 1 while input wants 0. For example, rd 0x0F
                // with input 0x03 gives 0x0C & 0x0F = 0x0C, which throws with the byte index. A
                // null overwrite_check counts as false.
                if (((_rd & _res) != 0) && (overwrite_check ?? false))
                {
                    throw new Exception("Микросхема перезаписана адрес: 0x" + i.ToString("X8"));
                }
                res[i] = _res;
            }
            return res;
        }
        private bool isZeroArray(byte[] input)
        {
            // True when no byte is nonzero, which includes an empty array.
            return !input.Any(b => b > 0);
        }
        private int getUnprogBitsNumber(byte[] xored)
        {
            // This counts the set bits across all bytes: 0x05 adds 2 and 0xFF adds 8. write only
            // logs the total.
            int numUn = 0;
            for (int i = 0; i < xored.Length; i++)
            {
                // если ячейка в некорректном состоянии
                if (xored[i] > 0)
                {
                    int[] xor = new int[8];
                    xor[0] = (xored[i] & 0x01) > 0 ? 1 : 0;
                    xor[1] = (xored[i] & 0x02) > 0 ? 1 : 0;
                    xor[2] = (xored[i] & 0x04) > 0 ? 1 : 0;
                    xor[3] = (xored[i] & 0x08) > 0 ? 1 : 0;
                    xor[4] = (xored[i] & 0x10) > 0 ? 1 : 0;
                    xor[5] = (xored[i] & 0x20) > 0 ? 1 : 0;
                    xor[6] = (xored[i] & 0x40) > 0 ? 1 : 0;
                    xor[7] = (xored[i] & 0x80) > 0 ? 1 : 0;
                    numUn += xor.Sum();
                }
            }
            return numUn;
        }
        private string getErrors(byte[] input)
        {
            string s = "";

            int num = 0;

            for (int i = 0; i < input.Length; i++)
            {
                // Only the first 10 nonzero bytes are reported. Their messages are concatenated
                // with no separator.
                if (input[i] > 0 && num < 10)
                {
                    s += "Незапрограммированная ячейка по адресу 0x" + i.ToString("X8") + " микросхемы";
                    num++;
                }
            }

            return s;
        }


        public async Task write(byte[] data, byte tune_time, byte tune_reg)
        {
            await Task.Run(async () =>
            {
                // A write already in progress makes this call return without touching the chip.
                if (cts != null)
                {
                    return;
                }
                IsRunning = true;
                cts = new CancellationTokenSource();
                // The tuple stays default until a slot is found. The cancel handler relies on this
                // to know whether a stop byte can be written.
                System.ValueTuple<int, int, int> attemptAddrs = default;
                try
                {
                    programmator.Power_ON();
                    programmator.SetTuneReg(0x5, 0x12);

                    // Шаг 1 (первичное чтение)
                    logger.dbg($"Первичное чтение...");
                    // The first read uses the second SetTuneReg argument 0x12. The XOR that
                    // follows applies the overwrite check, so a conflicting chip fails before any
                    // slot is consumed.
                    byte[] rd = programmator.ReadMemory((int)MemorySize);
                    byte[] rs = getXored(data, rd);

                    // Шаг 2 (запись управляющего байта №1)
                    // поиск свободного слота для попытки программирования
                    int attempt1 = findFreeAttemptSlot();
                    // The attempt byte is written before any data, so a run that fails or is
                    // cancelled still uses up this slot.
                    attemptAddrs = getAttemptAddrs(attempt1);
                    int remainingAttempts = ATTEMPTS_COUNT - attempt1 - 1;
                    logger.info($"Попытка программирования №{attempt1 + 1} из {ATTEMPTS_COUNT}, осталось попыток: {remainingAttempts}");
                    programmator.WriteControlByte(attemptAddrs.Item1, 0x0F);

                    // Цикл: запись + промежуточная верификация с адаптивным tune_time
                    for (int i = 0; i < 128 && !isZeroArray(rs); i++)
                    {
                        // There are up to 128 passes. Each pass writes only the bits still
                        // differing, reads back with tune_reg, and recomputes rs with the
                        // overwrite check. Cancellation is checked at the start of every pass and
                        // is also passed into WriteMemory.
                        cts.Token.ThrowIfCancellationRequested();
                        // The first pass uses 0x5 as the first SetTuneReg argument. Later passes
                        // use the caller's tune_time.
                        if (i == 0)
                        {
                            programmator.SetTuneReg(0x5, 0x30);
                        }
                        else
                        {
                            programmator.SetTuneReg(tune_time, 0x30);
                        }
                        logger.dbg($"Программирование: cntr={i}, бит: {getUnprogBitsNumber(rs)}");
                        programmator.WriteMemory(rs, cts);
                        programmator.SetTuneReg(0x5, tune_reg);
                        logger.dbg($"Промежуточная верификация...");
                        rd = programmator.ReadMemory((int)MemorySize);
                        rs = getXored(data, rd);
                    }
                    cts.Token.ThrowIfCancellationRequested();
                    // Bits still differing after 128 passes fail the write. The failing addresses
                    // go into the inner exception's message.
                    if (!isZeroArray(rs))
                    {
                        string errors = getErrors(rs);
                        throw new Exception("Микросхема не запрограммирована", new Exception(errors));
                    }
                    cts.Token.ThrowIfCancellationRequested();

                    // Шаг 4 (Верификация основным режимом)
                    programmator.SetTuneReg(0x5, 0x10);
                    // The three final reads use the second SetTuneReg arguments 0x10, 0x20 and
                    // 0x30 in turn. Any difference throws, and the ok byte is written only after
                    // all three pass.
                    logger.dbg($"Финальная верификация 1...");
                    cts.Token.ThrowIfCancellationRequested();
                    rd = programmator.ReadMemory((int)MemorySize);
                    rs = getXored(data, rd);
                    if (!isZeroArray(rs))
                    {
                        string errors = getErrors(rs);
                        throw new Exception("Не пройдена финальная верификация 1", new Exception(errors));
                    }

                    // Шаг 5 (Верификация повышенным пороговым напряжением)
                    cts.Token.ThrowIfCancellationRequested();
                    programmator.SetTuneReg(0x5, 0x20);
                    logger.dbg($"Финальная верификация 2...");
                    rd = programmator.ReadMemory((int)MemorySize);
                    rs = getXored(data, rd);
                    if (!isZeroArray(rs))
                    {
                        string errors = getErrors(rs);
                        throw new Exception("Не пройдена финальная верификация 2", new Exception(errors));
                    }

                    // Шаг 6 (Верификация на повышенной скорости)
                    cts.Token.ThrowIfCancellationRequested();
                    programmator.SetTuneReg(0x5, 0x30);
                    logger.dbg($"Финальная верификация 3...");
                    rd = programmator.ReadMemory((int)MemorySize);
                    rs = getXored(data, rd);
                    if (!isZeroArray(rs))
                    {
                        string errors = getErrors(rs);
                        throw new Exception("Не пройдена финальная верификация 3", new Exception(errors));
                    }

                    // Шаг 7 (запись управляющего байта №2)
                    programmator.WriteControlByte(attemptAddrs.Item2, 0x0F);
                }
                catch (OperationCanceledException)
                {
                    // The stop byte is written only on cancellation and only after a slot was
                    // taken. Other failures leave just the attempt byte set.
                    if (!attemptAddrs.Equals(default))
                    {
                        programmator.WriteControlByte(attemptAddrs.Item3, 0x0F);
                    }
                    throw;
                }
                catch (Exception e)
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        // This is the same closing power sequence used by read and verify. Errors
                        // raised by it are swallowed.
                        programmator.Power_ON();
                        programmator.ReadTest(20);

                        programmator.Power_ON();
                        programmator.Power_OFF();
                    }
                    catch (Exception)
                    { }
                    // Clearing cts lets the next write start and turns stop into a no-op.
                    cts = null;
                    IsRunning = false;
                }
            });
        }

        #endregion
    }
}
