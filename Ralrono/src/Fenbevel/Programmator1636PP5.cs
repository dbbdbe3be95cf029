/*
 * Drives a USB programmator by exchanging fixed-size sector buffers through a Ralrono.Sector
 * object. Each command is built in txBuf and written as one sector, then the device's status is
 * read back into rxBuf and checked. A 16-bit packet counter stamped into every request advances
 * after each successful write. Device detection arrives through the sector's DeviceDetected event,
 * and only a successful detect command sets ISpp52Programmator, which nearly every public method
 * requires before sending anything. Memory reads and writes also need OpenAccessToMemory to have
 * succeeded, and errors surface both as false returns and as MessageEvent notifications.
 */
using System;
using lib1636_series_usb_programmator;

namespace Fenbevel
{
    public class Programmator1636PP5
    {
        /// <summary>
        /// Command codes that setCommand writes into request byte 0x22.
        /// </summary>
        private static class Commands
        {
            public const byte CMD_NO_COMMAND = 0x00;
            public const byte CMD_SELF_TEST = 0x01;
            public const byte CMD_EN_SUPPLY_UNPROTECTED = 0x02;
            public const byte CMD_EN_SUPPLY_PROTECTED = 0x03;
            public const byte CMD_DIS_SUPPLY = 0x04;
            public const byte CMD_SET_MEMORY_ACCESS = 0x07;
            public const byte CMD_SPI_TRANSACTION = 0x08;
            public const byte CMD_PP52_IC_DETECT = 0x09;
        }

        /// <summary>
        /// Masks that checkDeviceReplyIsOK applies to reply byte 0x31: bit 7 flags a command error,
        /// bit 6 a write error, and bit 0 must be set for power to count as present.
        /// </summary>
        private static class ProgrammatorReplyBits
        {
            public const byte REG_VALUE_BITS = 0x3;
            public const byte CODE_LASTPARAM_ERROR_BIT = 1 << 7;
            public const byte WRITE_ERROR_BIT = 1 << 6;
            public const byte POWER_SUPPLY_BIT = 1 << 0;
        }

        /// <summary>
        /// Set only by a successful CMD_PP52_IC_DETECT round trip. While it is false, the command
        /// methods return false without touching the device, and the reply check skips the power
        /// bit.
        /// </summary>
        public bool ISpp52Programmator { get; private set; }
        /// <summary>
        /// Gate for ReadMemory and WriteMemory, which throw IOException while it is false.
        /// </summary>
        public bool ISWindowOpened { get; private set; }

        /// <summary>
        /// Shared transport: every request and reply in this class passes through it.
        /// </summary>
        private Ralrono.Sector sector;
        //sector buffers
        protected byte[] rxBuf, txBuf;
        /// <summary>
        /// Packet counter written little-endian into bytes 0x20 and 0x21 of each request. It
        /// increments only after a successful sector write, and as a ushort it wraps from 65535 to
        /// 0 in the default unchecked context.
        /// </summary>
        ushort cmdCounter;
        //USB programmator identifier
        private const string ID = "Fenbevel USB Programmator 1636RR*";

        /// <summary>
        /// Raised for every detected problem and for changes in detection status. One failed
        /// command can raise several events, e.g. WRITE_ERROR followed by COMMAND_FAIL.
        /// </summary>
        public event Action<MessageEventParams> MessageEvent;

        //флаг запуска ошибки поиска флешки только один раз
        bool showProgrammatorStatus = true;

        //время для контроля программирования
        private const byte MAX_WRITE_TIMEOUT = 16;

        //адрес первого 512-байтного сектора с защитой программирования
        public const int SECTOR1_512byte_ADDR = 0x800;
        //адрес второго 512-байтного сектора с защитой программирования
        public const int SECTOR2_512byte_ADDR = 0x880;
        //общее количество 512-байтных секторов
        public const int TOTAL_NUMBER_OF_512byte_SECTORS = 0x100;
        //количество 512-байтных секторов в первой защищенной половине
        public const int NUMBER_512byte_SECTORS_IN_SECTOR1_2 = 0x80;
        //размер 512-байтного сектора
        public const int SECTOR_SIZE = 0x200;

  

        /// <summary>
        /// Buffers are sized from the sector so that one request or reply fills exactly one sector.
        /// The offsets used below reach 0x3F, so the sector size must be larger than that. The
        /// DeviceDetected handler is attached here, before any call can trigger detection.
        /// </summary>
        public Programmator1636PP5() 
        {
            sector = new Ralrono.Sector(ID);
            sector.DeviceDetected +=
                new Action<bool>(sector_DeviceDetected);
            rxBuf = new byte[sector.GetSectorSize()];
            txBuf = new byte[sector.GetSectorSize()];
            cmdCounter = 0;
            ISpp52Programmator = false;
            ISWindowOpened = false;
        }

        /// <summary>
        /// Virtual so a subclass can redirect notifications; with no subscribers the message is
        /// dropped.
        /// </summary>
        protected virtual void makeMessageEvent(MessageEventParams param)
        {
            if (MessageEvent != null)
                MessageEvent(param);
        }

        /// <summary>
        /// Every request starts from an all-zero buffer, so a previous SPI payload or length field
        /// cannot leak into the next command. With cmdCounter = 0x1234, for example, the request
        /// carries 0x34 at 0x20 and 0x12 at 0x21, with the command byte at 0x22. Callers may
        /// overwrite further fields (0x26–0x28, 0x2B, and the payload from 0x32) after this call.
        /// </summary>
        protected virtual void setCommand(byte command)
        {
            //очищаем буфер от предыдущах данных
            Array.Clear(txBuf, 0, txBuf.Length);
            //заполняем буфер посылки
            txBuf[0x20] = (byte)(cmdCounter & 0xFF);//младший байт счётчика пакетов
            txBuf[0x21] = (byte)((cmdCounter & 0xFF00) >> 8);//старший байт счётчика пакетов
            txBuf[0x22] = command;//команда
            txBuf[0x23] = 0x02;
            txBuf[0x28] = 0x00;
            txBuf[0x29] = MAX_WRITE_TIMEOUT;//максимальное время исполнения команды
            txBuf[0x2B] = 0x00;
        }

        //проверка ответа программатора на посылку
        protected bool checkDeviceReplyIsOK()
        {
            // Every check runs even after an earlier one fails, so each problem raises its own
            // event, and the result is false if any check failed.
            bool flag = true;
            Array.Clear(rxBuf, 0, rxBuf.Length);
            // If the read fails and rxBuf is still cleared, byte 0x30 is zero, so USB_FAIL_ERROR
            // is raised as well.
            if (!sector.ReadSector(ref rxBuf))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.SECTOR_READ_ERROR));
                flag = false;
            }

            // The low two bits of byte 0x30 confirm a working USB link; if both are zero, the
            // reply is treated as invalid.
            byte StatusByte = rxBuf[0x30];
            //если нет подтверждения работоспособности USB, то не о чем
            //не могём говорить.
            if ((StatusByte & 0x03) == 0x00)
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.USB_FAIL_ERROR));
                flag = false;
            }

            StatusByte = rxBuf[0x31];

            //проверяем бит ошибки команды
            if ((StatusByte & ProgrammatorReplyBits.CODE_LASTPARAM_ERROR_BIT) != 0)
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.CODE_LASTPARAM_ERROR));
                flag = false;
            }

            //проверяем бит ошибки записи
            if ((StatusByte & ProgrammatorReplyBits.WRITE_ERROR_BIT) != 0)
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.WRITE_ERROR));
                flag = false;
            }

            //если программатор 90, то проконтролируем ещё наличие питания
            if (ISpp52Programmator)
            {
                // Power is demanded only once the programmator has been detected, which lets the
                // detect command itself succeed with power off.
                if ((StatusByte & ProgrammatorReplyBits.POWER_SUPPLY_BIT) != ProgrammatorReplyBits.POWER_SUPPLY_BIT)
                {
                    makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.POWER_SUPPLY_ERROR));
                    flag = false;
                }
            }
            return flag;
        }

        //контроль наличия питания в Режиме Преобразователя при его отключении пользователем
        private bool checkDeviceReplyIsOK(bool nopower)
        {
            // Runs the same checks as the parameterless overload, except that nopower = true skips
            // the power bit. Power_OFF uses this because the reply to a switch-off would otherwise
            // be reported as POWER_SUPPLY_ERROR.
            bool flag = true;
            Array.Clear(rxBuf, 0, rxBuf.Length);
            if (!sector.ReadSector(ref rxBuf))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.SECTOR_READ_ERROR));
                flag = false;
            }

            byte StatusByte = rxBuf[0x30];
            //если нет подтверждения работоспособности USB, то не о чем
            //не могём говорить.
            if ((StatusByte & 0x03) == 0x00)
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.USB_FAIL_ERROR));
                flag = false;
            }

            StatusByte = rxBuf[0x31];

            //проверяем бит ошибки команды
            if ((StatusByte & ProgrammatorReplyBits.CODE_LASTPARAM_ERROR_BIT) != 0)
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.CODE_LASTPARAM_ERROR));
                flag = false;
            }

            //проверяем бит ошибки записи
            if ((StatusByte & ProgrammatorReplyBits.WRITE_ERROR_BIT) != 0)
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.WRITE_ERROR));
                flag = false;
            }

            //если программатор 90, то проконтролируем ещё наличие питания
            if (ISpp52Programmator && !nopower)
            {
                // 0b0001 is the same bit as POWER_SUPPLY_BIT.
                if ((StatusByte & 0b0001) != 0b0001)
                {
                    makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.POWER_SUPPLY_ERROR));
                    flag = false;
                }
            }
            return flag;
        }

        //команда не делать ничего, только контролировать питание
        private bool sendNoCommand()
        {
            // Round trip with CMD_NO_COMMAND. Because ISpp52Programmator is true here, the reply
            // check also fails when the power bit is clear.
            if (!ISpp52Programmator) return false;
            if (sendCommand(Commands.CMD_NO_COMMAND))
                return true;
            return false;
        }

        //самотестирование
        private bool selfTest()
        {
            // Sends CMD_SELF_TEST and reports only whether the reply checks passed.
            if (!ISpp52Programmator) return false;
            if (sendCommand(Commands.CMD_SELF_TEST))
                return true;
            return false;
        }

        //поиск устройства 190PP5
        protected bool detectProgrammator()
        {
            // Cleared before sending so that the reply check ignores the power bit during
            // detection.
            ISpp52Programmator = false;
            if (sendCommand(Commands.CMD_PP52_IC_DETECT))
            {
                ISpp52Programmator = true;
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.PROGRAMMATOR_DETECTED));
		// Re-arms the one-time disconnect message, so the next loss of the device is reported
		// again.
		showProgrammatorStatus = true;
                // sector.Approved is set only after a successful detect.
                sector.Approved = true;
                return true;
            }
            else
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.UNSUPPORTED_PROGRAMMATOR));
            // Reached only on failure.
            ISpp52Programmator = false;
            return false;
        }

        /// <summary>
        /// Shared sequence for simple commands: build the request, write it, count it, then read
        /// and check the reply. A failed write leaves cmdCounter unchanged, so the next request
        /// reuses the number. A failed reply check comes after the increment, so that number is
        /// consumed.
        /// </summary>
        protected bool sendCommand(byte cmd)
        {
            setCommand(cmd);
            if (!sector.WriteSector(txBuf))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.SECTOR_WRITE_ERROR));
                return false;
            }
            //если всё нормально, то инкрементируем счётчик 
            //пакетов
            cmdCounter++;
            if (!checkDeviceReplyIsOK())
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.COMMAND_FAIL, cmd));
                return false;
            }
            return true;
        }
        #region Public Methods
        //обработчик событий Detect_Device
        protected virtual void sector_DeviceDetected(bool detected)
        {
            // On connection the detect command is sent at once, so ISpp52Programmator reflects the
            // newly attached device.
            if (detected)
            {
                detectProgrammator();
            }
            else
            {
                // Disconnection is reported once; later disconnect events stay silent until
                // detectProgrammator succeeds again.
                if (showProgrammatorStatus)
                {
                    makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.PROGRAMMATOR_DISCONNECTED));
                    showProgrammatorStatus = false;
                }
            }
        }

        public void Detect()
        {
            // Detection results are handled by sector_DeviceDetected, subscribed in the
            // constructor.
            sector.DetectDeviceHandle();
        }

        //включить питание без снятия защиты
        public bool Power_ON_Unprot()
        {
            if (!ISpp52Programmator) return false;
            // Sends command byte 0x02 (CMD_EN_SUPPLY_UNPROTECTED).
            if (sendCommand(Commands.CMD_EN_SUPPLY_UNPROTECTED))
                return true;
            return false;
        }

        //включить питание *с* снятием защиты
        public bool Power_ON()
        {
            if (!ISpp52Programmator) return false;
            // Sends command byte 0x03 (CMD_EN_SUPPLY_PROTECTED).
            if (sendCommand(Commands.CMD_EN_SUPPLY_PROTECTED))
                return true;
            return false;
        }

        //выключить питание
        public bool Power_OFF()
        {
            if (!ISpp52Programmator) return false;
            // Same sequence as sendCommand, written out so the reply can be checked with nopower =
            // true, since power is expected to be off after this command.
            setCommand(Commands.CMD_DIS_SUPPLY);
            if (!sector.WriteSector(txBuf))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.SECTOR_WRITE_ERROR));
                return false;
            }
            //если всё нормально, то инкрементируем счётчик 
            //команд
            cmdCounter++;
            if (!checkDeviceReplyIsOK(true))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.COMMAND_FAIL, Commands.CMD_DIS_SUPPLY));
                return false;
            }
            return true;
        }

        //открыть доступ к памяти
        public bool OpenAccessToMemory()
        {
            if (!ISpp52Programmator) return false;
            setCommand(Commands.CMD_SET_MEMORY_ACCESS);
            // Same timeout value that setCommand already placed at 0x29.
            txBuf[0x29] = MAX_WRITE_TIMEOUT;
            if (!sector.WriteSector(txBuf))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.SECTOR_WRITE_ERROR));
                return false;
            }
            //если всё нормально, то инкрементируем счётчик 
            //команд
            cmdCounter++;
            if (!checkDeviceReplyIsOK())
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.COMMAND_FAIL, Commands.CMD_SET_MEMORY_ACCESS));
                return false;
            }
            // Set only after the device accepted the command; ReadMemory and WriteMemory depend on
            // it.
            ISWindowOpened = true;
            return true;
        }

        //чтение данных из открытой памяти
        public byte[] ReadMemory(int offset, int number)
        {
            // Unlike the command methods, failures here throw IOException instead of returning
            // false. The int offset is cast to uint, so a negative value becomes a large unsigned
            // offset.
            byte[] outData;
            if (!ISWindowOpened)
                throw new System.IO.IOException("Нет доступа к памяти.");
            if (!sector.ReadSectors(out outData, (uint)offset, number))
                throw new System.IO.IOException("Не удалось прочесть память.");
            return outData;
        }

        //запись данных в открытую память программатора
        public bool WriteMemory(byte[] data, int offset, int number)
        {
            if (!ISWindowOpened)
                throw new System.IO.IOException("Нет доступа к памяти.");
            // The data goes through WriteSectors rather than the txBuf request format, and
            // cmdCounter is not advanced. Afterwards a status sector is read into rxBuf to confirm
            // that no error bit is set.
            if (sector.WriteSectors(data, (uint)offset, number))
            {
                if (!checkDeviceReplyIsOK()) return false;
            }
            else
                return false;
            return true;
        }

        //закрыть доступ к памяти
        public bool CloseAccessToMemory()
        {
            // The window stays marked open if the no-command round trip fails, including when no
            // programmator is detected.
            if (sendNoCommand())
            {
                ISWindowOpened = false;
                return true;
            }
            return false;
        }

        //отправить посылку SPI протокола микросхеме 190PP5
        //txdata - посылка, rxdata - ответ платы на посылку
        public bool sendSPI(byte[] txdata, byte pause, ref byte[] rxdata)
        {
            byte[] outdata;
            // Returns false without assigning rxdata when no programmator is detected; every other
            // failure path sets rxdata to an empty array.
            if (!ISpp52Programmator) return false;
            // 14 bytes is the largest payload: starting at 0x32, its last byte lands at 0x3F. A
            // null txdata throws NullReferenceException at this check.
            if (txdata.Length > 14)
                throw new ArgumentOutOfRangeException("txdata", "Неверное количество байт в SPI посылке!");
            setCommand(Commands.CMD_SPI_TRANSACTION);
            // 0x26 holds the payload length and 0x2B the caller's pause byte, and the payload is
            // copied from 0x32 onward.
            txBuf[0x26] = (byte)txdata.Length;
            txBuf[0x2B] = pause;
            for (int j = 0; j < txdata.Length; j++)
                txBuf[0x32 + j] = txdata[j];
            if (!sector.WriteSector(txBuf))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.SECTOR_WRITE_ERROR));
                rxdata = new byte[0];
                return false;
            }
            //если всё нормально, то инкрементируем счётчик 
            //команд
            cmdCounter++;
            if (!checkDeviceReplyIsOK())
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.COMMAND_FAIL, Commands.CMD_SPI_TRANSACTION));
                rxdata = new byte[0];
                return false;
            }
            // The reply has as many bytes as were sent, read from the same offset 0x32, since SPI
            // shifts one byte in for each byte out.
            outdata = new byte[txdata.Length];
            for (int i = 0; i < outdata.Length; i++)
                outdata[i] = rxBuf[0x32 + i];
            rxdata = outdata;
            return true;
        }

        //отправить посылку SPI протокола микросхеме 190PP5
        //txdata1 - statement, txdata2 - data
        public bool sendSPI(byte[] txdata1, byte[] txdata2, byte pause, ref byte[] rxdata)
        {
            byte[] outdata;
            if (!ISpp52Programmator) return false;
            // Nulls throw ArgumentOutOfRangeException rather than ArgumentNullException.
            if (txdata1 == null || txdata2 == null)
                throw new ArgumentOutOfRangeException("txdata", "txdata не может быть null!");
            if (txdata1.Length + txdata2.Length > 14)
                throw new ArgumentOutOfRangeException("txdata", "Неверное количество байт в SPI посылке!");
            setCommand(Commands.CMD_SPI_TRANSACTION);
            // The lengths fit in a byte because the combined total was limited to 14 above.
            byte txdata1_l = (byte)txdata1.Length;
            byte txdata2_l = (byte)txdata2.Length;
            // Each part's length goes into its own header byte, while the data are packed back to
            // back from 0x32. For example, a 1-byte statement and 4 data bytes give 0x26 = 1 and
            // 0x27 = 4, with the statement at 0x32, the data at 0x33–0x36, and a 5-byte rxdata.
            txBuf[0x26] = txdata1_l;
            txBuf[0x27] = txdata2_l;
            txBuf[0x2B] = pause;
            Array.Copy(txdata1, 0, txBuf, 0x32, txdata1_l);
            Array.Copy(txdata2, 0, txBuf, 0x32 + txdata1_l, txdata2_l);
            if (!sector.WriteSector(txBuf))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.SECTOR_WRITE_ERROR));
                rxdata = new byte[0];
                return false;
            }
            //если всё нормально, то инкрементируем счётчик 
            //команд
            cmdCounter++;
            if (!checkDeviceReplyIsOK())
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.COMMAND_FAIL, Commands.CMD_SPI_TRANSACTION));
                rxdata = new byte[0];
                return false;
            }
            outdata = new byte[txdata1_l + txdata2_l];
            for (int i = 0; i < outdata.Length; i++)
                outdata[i] = rxBuf[0x32 + i];
            rxdata = outdata;
            return true;
        }

        //отправить посылку SPI протокола микросхеме 190PP5
        //txdata1 - statement, txdata2 - data, txdata3 - spare
        public bool sendSPI(byte[] txdata1, byte[] txdata2, byte[] txdata3, byte pause, ref byte[] rxdata)
        {
            byte[] outdata;
            if (!ISpp52Programmator) return false;
            if (txdata1 == null || txdata2 == null || txdata3 == null)
                throw new ArgumentOutOfRangeException("txdata", "txdata не может быть null!");
            if (txdata1.Length + txdata2.Length + txdata3.Length > 14)
                throw new ArgumentOutOfRangeException("txdata", "Неверное количество байт в SPI посылке!");
            setCommand(Commands.CMD_SPI_TRANSACTION);
            byte txdata1_l = (byte)txdata1.Length;
            byte txdata2_l = (byte)txdata2.Length;
            byte txdata3_l = (byte)txdata3.Length;
            // The third length goes to 0x28, which setCommand otherwise leaves at 0. For example,
            // parts of 1, 3 and 2 bytes fill 0x32, 0x33–0x35 and 0x36–0x37, and rxdata gets 6
            // bytes.
            txBuf[0x26] = txdata1_l;
            txBuf[0x27] = txdata2_l;
            txBuf[0x28] = txdata3_l;
            txBuf[0x2B] = pause;
            Array.Copy(txdata1, 0, txBuf, 0x32, txdata1_l);
            Array.Copy(txdata2, 0, txBuf, 0x32 + txdata1_l, txdata2_l);
            Array.Copy(txdata3, 0, txBuf, 0x32 + txdata1_l + txdata2_l, txdata3_l);
            if (!sector.WriteSector(txBuf))
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.SECTOR_WRITE_ERROR));
                rxdata = new byte[0];
                return false;
            }
            //если всё нормально, то инкрементируем счётчик 
            //команд
            cmdCounter++;
            if (!checkDeviceReplyIsOK())
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.COMMAND_FAIL, Commands.CMD_SPI_TRANSACTION));
                rxdata = new byte[0];
                return false;
            }
            // Reply length is the sum of all three parts, read from 0x32.
            outdata = new byte[txdata1_l + txdata2_l + txdata3_l];
            for (int i = 0; i < outdata.Length; i++)
                outdata[i] = rxBuf[0x32 + i];
            rxdata = outdata;
            return true;
        }

        //закрыть программатор
        public void Close()
        {
            // Hands closing over to the sector object; flags such as ISWindowOpened are left as
            // they are.
            sector.CloseSector();
        }
        #endregion
    }
}
