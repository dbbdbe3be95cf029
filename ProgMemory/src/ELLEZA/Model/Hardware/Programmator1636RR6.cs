using Fenbevel;
using lib_logger;
using System;

namespace ProgMemory.ELLEZA.Model.Hardware
{
    /// <summary>
    /// Программатор 1636РР6 на плате Fenbevel USB Programmator 1636RR*.
    /// Команды платы те же, что у Programmator1636PP5 (байт 0x23 = 3), память открывается окнами по 0x20000 байт.
    /// </summary>
    public class Programmator1636RR6 : Programmator1636PP5, IProgrammator
    {
        /// <summary>
        /// Written to txBuf[0x23] in every command this class sends.
        /// </summary>
        private const byte PROGRAMMATOR_RR6 = 0x03;
        //посылка SPI с буферным программированием и отключением питания
        private const byte CMD_SPI_BUF_POF = 13;
        private const byte CMD_BUFFER_PROGRAM = 0xB2;

        private ILog log;
        //номер окна памяти для команды открытия доступа
        private byte window;
        //посылка SPI для команд с отключением питания
        private byte[] spiData;
        private byte spiPause;

        public int WINDOW_SIZE => 0x20000;

        public bool ISpp6Programmator { get; set; }

        public Programmator1636RR6(ILog log)
        {
            this.log = log;
            MessageEvent += p => this.log?.dbg(p.GetMessage());
        }

        /// <summary>
        /// Runs after base.setCommand, so the board type, the window number, and any pending SPI
        /// payload are placed in every outgoing buffer.
        /// </summary>
        protected override void setCommand(byte command)
        {
            base.setCommand(command);
            txBuf[0x23] = PROGRAMMATOR_RR6;
            // Keeps the window from the last OpenAccessToMemory(n) until the next one.
            txBuf[0x24] = window;
            if (spiData != null)
            {
                // The length is little-endian at 0x26...0x27. For example, 300 bytes gives 0x2C,
                // 0x01. The payload is copied from 0x32.
                txBuf[0x26] = (byte)spiData.Length;
                txBuf[0x27] = (byte)(spiData.Length >> 8);
                txBuf[0x2B] = spiPause;
                Array.Copy(spiData, 0, txBuf, 0x32, spiData.Length);
            }
        }

        protected override void sector_DeviceDetected(bool detected)
        {
            base.sector_DeviceDetected(detected);
            // True only when a device is detected and ISpp52Programmator is also set.
            ISpp6Programmator = detected && ISpp52Programmator;
        }

        public void Open()
        {
            Detect();
        }

        //открыть доступ к окну памяти n (0...0x3F)
        public bool OpenAccessToMemory(byte n)
        {
            window = n;
            return OpenAccessToMemory();
        }

        //смещение и количество - в 512-байтных секторах от начала открытого окна
        byte[] IProgrammator.ReadMemory(int offset, int number)
        {
            // Callers pass offsets relative to the open window, so offset 0 maps to
            // SECTOR1_512byte_ADDR.
            return ReadMemory(SECTOR1_512byte_ADDR + offset, number);
        }

        bool IProgrammator.WriteMemory(byte[] data, int offset, int number)
        {
            return WriteMemory(data, SECTOR1_512byte_ADDR + offset, number);
        }

        /// <summary>
        /// The count is rounded up to whole SECTOR_SIZE units and the result is then trimmed. With
        /// 512-byte units, 1000 bytes reads 2 units and returns 1000 bytes.
        /// </summary>
        public byte[] ReadBytes(int pntr, int length)
        {
            byte[] data = ReadMemory(SECTOR1_512byte_ADDR + pntr, (length + SECTOR_SIZE - 1) / SECTOR_SIZE);
            Array.Resize(ref data, length);
            return data;
        }

        //отправить посылку SPI командой платы cmd, после паузы плата отключает питание микросхемы
        public bool sendSPI_POF(byte cmd, byte[] txdata, byte pause, ref byte[] rxdata)
        {
            // The payload is held only for this one command. The finally block clears it, so later
            // commands carry no SPI data.
            spiData = txdata;
            spiPause = pause;
            bool ok;
            try
            {
                ok = sendCommand(cmd);
            }
            finally
            {
                spiData = null;
            }
            // Empty on failure. On success, as many bytes as were sent are copied from rxBuf at
            // 0x32.
            rxdata = new byte[ok ? txdata.Length : 0];
            Array.Copy(rxBuf, 0x32, rxdata, 0, rxdata.Length);
            return ok;
        }

        //буферное программирование с адреса addr (в словах) с отключением питания после паузы
        public bool sendSPI_BUF_POF(uint addr, byte[] txdata, byte pause)
        {
            // Opcode, then the 24-bit address big-endian, then data. For example, addr 0x012345
            // gives B2 01 23 45. Bits above 23 are dropped.
            byte[] packet = new byte[4 + txdata.Length];
            packet[0] = CMD_BUFFER_PROGRAM;
            packet[1] = (byte)(addr >> 16);
            packet[2] = (byte)(addr >> 8);
            packet[3] = (byte)addr;
            Array.Copy(txdata, 0, packet, 4, txdata.Length);
            byte[] rx = new byte[0];
            return sendSPI_POF(CMD_SPI_BUF_POF, packet, pause, ref rx);
        }
    }
}
