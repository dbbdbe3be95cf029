/*
 * Drives a memory chip through the inherited board protocol, and its setCommand stamps type 0x04
 * at offset 0x23 of txBuf. Chip-specific commands pass their parameters and data through fields
 * that setCommand copies to offsets 0x24 and 0x32. checkReply turns each false reply into a
 * CheckReplyException carrying the last board message. Memory reads and writes first open access,
 * then move whole sectors starting at SECTOR1_512byte_ADDR.
 */
using Fenbevel;
using lib_logger;
using System;
using System.Threading;

namespace ProgMemory.SOLDAREN.Model.Hardware
{
    /// <summary>
    /// Программатор 5576РТ1 на плате Fenbevel USB Programmator 1636RR*.
    /// Команды платы те же, что у Programmator1636PP5 (байт 0x23 = 4), плюс команды 5576РТ1.
    /// </summary>
    public class Programmator5576RT1 : Programmator1636PP5, IProgrammator
    {
        private static class Commands5576
        {
            public const byte CMD_SET_TUNE_REG = 0x0A;
            public const byte CMD_READ_TEST_STRING = 0x0B;
            public const byte CMD_WRITE_CONTROL_BYTE = 0x0C;
        }
        private const byte PROGRAMMATOR_5576RT1 = 0x04;
        //длина строки тестовой области
        private const int TEST_STRING_SIZE = 128;
        //количество 512-байтных секторов, записываемых за один шаг программирования
        private const int SECTORS_PER_STEP = 16;

        private ILog log;
        private string lastMessage;
        //параметры команды (с 0x24) и данные (с 0x32)
        private byte[] cmdParams;
        /// <summary>
        /// Both fields are null outside send, so commands issued by inherited code get nothing
        /// copied in.
        /// </summary>
        private byte[] cmdData;

        public event Action<int> ProgressEvent;

        public Programmator5576RT1(ILog log)
        {
            this.log = log;
        }

        protected override void setCommand(byte command)
        {
            base.setCommand(command);
            txBuf[0x23] = PROGRAMMATOR_5576RT1;
            if (cmdParams != null)
                Array.Copy(cmdParams, 0, txBuf, 0x24, cmdParams.Length);
            if (cmdData != null)
                Array.Copy(cmdData, 0, txBuf, 0x32, cmdData.Length);
        }

        protected override void makeMessageEvent(MessageEventParams param)
        {
            lastMessage = param.GetMessage();
            log?.dbg(lastMessage);
            base.makeMessageEvent(param);
        }

        private void checkReply(bool ok)
        {
            // If no board message has arrived yet, the not-connected text is used instead.
            if (!ok)
                throw new CheckReplyException(lastMessage ?? "Программатор не подключен.");
        }

        private void send(byte cmd, byte[] param, byte[] data)
        {
            cmdParams = param;
            cmdData = data;
            try
            {
                checkReply(sendCommand(cmd));
            }
            finally
            {
                // The fields are cleared in finally, even when checkReply throws, so no later
                // command reuses stale bytes.
                cmdParams = null;
                cmdData = null;
            }
        }

        /// <summary>
        /// Low byte first, 16 bits only: 0x1234 becomes { 0x34, 0x12 }.
        /// </summary>
        private static byte[] testAddr(int addr) => new byte[] { (byte)addr, (byte)(addr >> 8) };

        public void Open()
        {
            Detect();
        }

        /// <summary>
        /// The interface form throws on a false reply instead of returning it.
        /// </summary>
        void IProgrammator.Power_ON()
        {
            checkReply(Power_ON());
        }

        void IProgrammator.Power_OFF()
        {
            checkReply(Power_OFF());
        }

        public void SetTuneReg(byte tune_time, byte tune_reg)
        {
            send(Commands5576.CMD_SET_TUNE_REG, new byte[] { tune_time, tune_reg }, null);
        }

        public byte[] ReadMemory(int length)
        {
            checkReply(OpenAccessToMemory());
            // Only whole sectors are read: a length of 2.5 sectors reads 2.
            return ReadMemory(SECTOR1_512byte_ADDR, length / SECTOR_SIZE);
        }

        //программирует единичные биты data
        public void WriteMemory(byte[] data, CancellationTokenSource cts)
        {
            checkReply(OpenAccessToMemory());
            int sectors = data.Length / SECTOR_SIZE;
            // With 40 sectors, the steps start at 0, 16 and 32, write 16, 16 and 8 sectors, and
            // report 0, 40 and 80 percent; data shorter than one sector writes nothing.
            for (int s = 0; s < sectors; s += SECTORS_PER_STEP)
            {
                // Cancellation is checked before each step, so it takes effect only between steps.
                cts?.Token.ThrowIfCancellationRequested();
                int n = Math.Min(SECTORS_PER_STEP, sectors - s);
                byte[] part = new byte[n * SECTOR_SIZE];
                Array.Copy(data, s * SECTOR_SIZE, part, 0, part.Length);
                // The address moves by s, the same sector index used to slice data.
                checkReply(WriteMemory(part, SECTOR1_512byte_ADDR + s, n));
                ProgressEvent?.Invoke(s * 100 / sectors);
            }
        }

        //[0] - управляющий байт строки, [1] - данные
        public byte[] ReadTest(int addr)
        {
            byte[] str = ReadTestString(addr);
            return new byte[] { str[0], str[1] };
        }

        public byte[] ReadTestString(int addr)
        {
            send(Commands5576.CMD_READ_TEST_STRING, testAddr(addr), null);
            byte[] str = new byte[TEST_STRING_SIZE];
            // The reply is read from offset 0x32 of rxBuf, where request data also goes.
            Array.Copy(rxBuf, 0x32, str, 0, str.Length);
            return str;
        }

        public void WriteControlByte(int addr, byte t1)
        {
            send(Commands5576.CMD_WRITE_CONTROL_BYTE, testAddr(addr), new byte[] { t1 });
        }

        public byte ReadControlByte(int addr)
        {
            // Fetches the whole test string and keeps only its first byte.
            return ReadTest(addr)[0];
        }
    }
}
