/*
 * Drives a two-sector serial flash chip through a programmer object. Write, Erase, Read and Verify
 * each start one background worker. Each worker powers the chip, checks its ID, lifts sector
 * protection and then runs the operation. The nested Command class builds the byte frames sent
 * over SPI, and StatusReg supplies masks for decoding the status byte. A single volatile flag
 * marks a running operation: the public starters refuse to begin while it is set, and Stop clears
 * it so the worker loops end at their next check. Outcomes are reported through MessageEvent
 * codes, and each failure or break path calls Power_OFF.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fenbevel
{
    public class IC1636PP5
    {
        /// <summary>
        /// Carries trace text from SendDebugMessage; for operations started by the public methods,
        /// handlers run on the background worker thread, not the caller's.
        /// </summary>
        public event Action<DebugMessageParam> DebugMessageEvent;

        /// <summary>
        /// Raised through makeMessageEvent with start, done, fail and break codes; IC_READING_DONE
        /// carries the read bytes and IC_VERIFY_DONE the mismatch list.
        /// </summary>
        public event Action<MessageEventParams> MessageEvent;

        /// <summary>
        /// Команды микросхемы
        /// </summary>
        protected static class Command
        {
            /// <summary>
            /// Чтение массива данных с частотой до 15 МГц
            /// </summary>
            public const byte CMD_READ_ARRAY_15MHZ = 0x03;

            /// <summary>
            /// Чтение массива данных с частотой до 100 МГц
            /// </summary>
            public const byte CMD_READ_ARRAY_100MHZ = 0x0B;

            /// <summary>
            /// Стирание сектора
            /// </summary>
            public const byte CMD_SECTOR_ERASE = 0xD8;

            /// <summary>
            /// Стирание всего массива
            /// </summary>
            public const byte CMD_CHIP_ERASE = 0x60;

            /// <summary>
            /// Программирование байта
            /// </summary>
            public const byte CMD_BYTE_PROGRAM = 0x02;

            /// <summary>
            /// Разрешение записи
            /// </summary>
            public const byte CMD_WRITE_ENABLE = 0x06;

            /// <summary>
            /// Запрет записи
            /// </summary>
            public const byte CMD_WRITE_DISABLE = (0x04);

            /// <summary>
            /// Защита сектора
            /// </summary>
            public const byte CMD_PROTECT_SECTOR = (0x36);

            /// <summary>
            /// Снятие защиты с сектора
            /// </summary>
            public const byte CMD_UNPROTECT_SECTOR = (0x39);

            /// <summary>
            /// Чтение регистра защиты сектора
            /// </summary>
            public const byte CMD_READ_SECTOR_PROTECTION_REGISTER = (0x3C);

            /// <summary>
            /// Чтение регистра состояния
            /// </summary>
            public const byte CMD_READ_STATUS_REGISTER = 0x05;

            /// <summary>
            /// Запись в регистр состояния
            /// </summary>
            public const byte CMD_WRITE_STATUS_REGISTER = 0x01;

            /// <summary>
            /// Сброс
            /// </summary>
            public const byte CMD_RESET = (0xF0);

            /// <summary>
            /// Чтение идентификатора изготовителя и устройства
            /// </summary>
            public const byte CMD_READ_ID_MANUFACTURER = (0x9F);

            /// <summary>
            /// Возвратит сериализованную команду
            /// </summary>
            /// <param name="code">код команды</param>
            /// <param name="data">параметры команды</param>
            /// <returns></returns>
            public static byte[] GetSerialized(byte code, byte data)
            {
                // Two-byte frame: the code followed by one parameter byte. It is chosen only when
                // the second argument is typed byte. For example, Reset's (byte)0xD0 gives {0xF0,
                // 0xD0}, while an untyped literal such as 0x02 binds to the int overload instead.
                return new byte[] { code, data };
            }

            /// <summary>
            /// Возвратит сериализованную команду
            /// </summary>
            /// <param name="code">код команды</param>
            /// <param name="addr">адрес</param>
            /// <param name="data">параметры команды</param>
            /// <returns></returns>
            public static byte[] GetSerialized(byte code, uint addr, byte[] data)
            {
                // Frame layout is the code, three address bytes from high to low, then the
                // payload. A null data array throws on its Length here.
                byte[] serializedCmd = new byte[4 + data.Length];
                serializedCmd[0] = code; //код команды

                //3 байта адреса
                byte byte_1 = (byte)((addr & 0xFF0000) >> 16);
                byte byte_2 = (byte)((addr & 0x00FF00) >> 8);
                byte byte_3 = (byte)((addr & 0x0000FF));
                // Only the low 24 bits of addr are sent and anything above 0xFFFFFF is dropped;
                // for example, 0x10001 gives the bytes 0x01, 0x00, 0x01.
                serializedCmd[1] = byte_1;
                serializedCmd[2] = byte_2;
                serializedCmd[3] = byte_3;

                // Payload bytes follow the four header bytes, so a two-byte data array yields the
                // six-byte frames used for the protection-register reads.
                for (int i = 0; i < data.Length; i++)
                {
                    serializedCmd[4 + i] = data[i];
                }

                return serializedCmd;
            }

            /// <summary>
            /// Возвратит сериализованную команду
            /// </summary>
            /// <param name="code">код команды</param>
            /// <param name="addr">адрес</param>
            /// <returns></returns>
            public static byte[] GetSerialized(byte code, uint addr)
            {
                // Same three-byte address as the overload above, but without payload. The uint
                // literals 0x00001u and 0x10001u used for unprotect and sector erase select this
                // overload, giving four-byte frames.
                byte[] serializedCmd = new byte[] { code, 0x00, 0x00, 0x00 };

                //3 байта адреса
                byte byte_1 = (byte)((addr & 0xFF0000) >> 16);
                byte byte_2 = (byte)((addr & 0x00FF00) >> 8);
                byte byte_3 = (byte)(addr & 0x0000FF);
                serializedCmd[1] = byte_1;
                serializedCmd[2] = byte_2;
                serializedCmd[3] = byte_3;

                return serializedCmd;
            }

            /// <summary>
            /// Возвратит сериализованную команду
            /// </summary>
            /// <param name="code">код команды</param>
            /// <returns></returns>
            public static byte[] GetSerialized(byte code)
            {
                // Single-byte frame, used for write enable and chip erase.
                return new byte[] { code };
            }

            /// <summary>
            /// Возвратит сериализованную команду
            /// </summary>
            /// <param name="code">код команды</param>
            /// <param name="datalen">Кол-во байт данных, которые будут переданы</param>
            /// <returns></returns>
            public static byte[] GetSerialized(byte code, int datalen)
            {
                // Builds the code followed by datalen zero bytes. The read-status and read-ID
                // calls land here because their literals 0x02 and 0x04 are int, giving 3- and
                // 5-byte frames. Their callers then use only the last received byte or bytes.
                byte[] serializedCmd = new byte[1 + datalen];
                serializedCmd[0] = code;

                for (int i = 0; i < datalen; i++)
                {
                    serializedCmd[1 + i] = 0x00;
                }//for i

                return serializedCmd;
            }//END CMD
        }//class Command

        /// <summary>
        /// Регистр статуса
        /// </summary>
        protected static class StatusReg
        {
            /// <summary>
            /// Возможные состояния бита регистра статуса
            /// </summary>
            public enum BitState
            {
                LOW = 0,
                HI = 1,
                /// <summary>
                /// Returned only by the getStatusBit overload that reads the register itself, when
                /// its SPI exchange fails.
                /// </summary>
                ERROR = -1,
            }
            /// <summary>
            /// Маски битов
            /// </summary>
            public enum Bit
            {
                /// <summary>
                /// Values are AND masks applied to the status byte, not bit numbers; getStatusBit
                /// treats any nonzero result of the AND as HI.
                /// </summary>
                RDY_BSY = 0x01,
                WEL = 0x02,
                /// <summary>
                /// This mask spans two bits (0x0C), so a test against it reports HI when either of
                /// them is set.
                /// </summary>
                SWP = 0x0C,
                EPE = 0x20,
                RSTE = 0x40,
                SPRL = 0x80,
            }
        }

        /// <summary>
        /// Секция памяти микросхемы
        /// </summary>
        public enum MemoryArea
        {
            /// <summary>
            /// Selects both the start address and the length in every operation; each sector is
            /// half of TOTAL_MEMORY_SIZE.
            /// </summary>
            ALL,
            SECTOR1,
            SECTOR2
        }

        /// <summary>
        /// Shared by all operations; each worker powers it on at the start and off on every exit.
        /// </summary>
        protected Programmator1636PP5 programmator;

        /// <summary>
        /// Volatile so that a Stop from another thread is seen by the worker's checks. It is set by
        /// the public starters and cleared on success, on failure and by Stop.
        /// </summary>
        private volatile bool isRunningFlag = false;

        public const int TOTAL_MEMORY_SIZE = 131072;
        /// <summary>
        /// 131072 shifted right by one is 65536 per sector, so the address 0x10001 used for the
        /// second sector lies just past the first half.
        /// </summary>
        public const int MEMORY_SECTOR_SIZE = TOTAL_MEMORY_SIZE >> 1;

        /// <summary>
        /// Only stores the programmer; no hardware is touched until an operation runs.
        /// </summary>
        public IC1636PP5(Programmator1636PP5 prg)
        {
            this.programmator = prg;
        }

        /// <summary>
        /// Reads the status register live with the three-byte read-status frame and tests one mask
        /// against its last received byte. It returns ERROR only when the exchange fails;
        /// writeEnable relies on this overload.
        /// </summary>
        protected StatusReg.BitState getStatusBit(StatusReg.Bit bit)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit + " =?"));

            byte[] cmd_read_statusreg = Command.GetSerialized(Command.CMD_READ_STATUS_REGISTER, 0x02);
            byte[] rcv = new byte[0];
            byte statusreg = 0x00;

            if (programmator.sendSPI(cmd_read_statusreg, 0, ref rcv))
            {
                statusreg = rcv[rcv.Length - 1];

                SendDebugMessage(new DebugMessageParam(this.ToString(), "STATUS REGISTER=" + Convert.ToString(statusreg, 2).PadLeft(8, '0')));

                // Any overlap with the mask counts as HI; for example, a register of 00000011
                // tested with WEL (0x02) gives HI.
                if ((statusreg & (byte)bit) > 0)
                {
                    SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit + " =" + StatusReg.BitState.HI));
                    return StatusReg.BitState.HI;
                }
                else
                {

                    SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit + " =" + StatusReg.BitState.LOW));
                    return StatusReg.BitState.LOW;
                }
            }
            return StatusReg.BitState.ERROR;
        }

        /// <summary>
        /// Получить состояние выбранного бита из регистра reg
        /// </summary>
        /// <param name="reg">Регистр статуса</param>
        /// <param name="bit">Номер бита из регистра статуса</param>
        /// <returns>состояние выбранного бита из регистра reg</returns>
        protected StatusReg.BitState getStatusBit(byte reg, StatusReg.Bit bit)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit + " =?"));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "STATUS REGISTER=" + Convert.ToString(reg, 2).PadLeft(8, '0')));

            if ((reg & (byte)bit) > 0)
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit + " =" + StatusReg.BitState.HI));
                return StatusReg.BitState.HI;
            }
            else
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit + " =" + StatusReg.BitState.LOW));
                return StatusReg.BitState.LOW;
            }
        }

        /// <summary>
        /// Выполнить команды снятия защиты на указанном секторе
        /// </summary>
        /// <param name="area">Секция памяти</param>
        /// <returns>true - память разблокирована, false - блокировка не снята (ошибка)</returns>
        protected bool unprotectSector(MemoryArea area)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =?"));

            List<byte[]> commands = new List<byte[]>();
            // For a value outside the three areas both switches add nothing, so the method returns
            // true without any SPI traffic.
            switch (area)
            {
                case MemoryArea.ALL:
                    commands.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    commands.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, 0x00001u));
                    // In the ALL case each unprotect gets its own preceding write enable, in the
                    // same order as the single-sector cases.
                    commands.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    commands.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, 0x10001u));
                    break;
                case MemoryArea.SECTOR1:
                    commands.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    commands.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, 0x00001u));
                    break;
                case MemoryArea.SECTOR2:
                    commands.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    commands.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, 0x10001u));
                    break;
            }

            // Commands go out in list order and sending stops at the first failed exchange; their
            // responses are not examined.
            foreach (byte[] cmd in commands)
            {
                byte[] rxdata = new byte[0];
                if (!programmator.sendSPI(cmd, 0, ref rxdata))
                {
                    SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL"));
                    return false;
                }
            }

            byte[] rcv;
            //Проверка программирования защиты
            switch (area)
            {
                case MemoryArea.ALL:
                    // Six-byte frame: the code, three address bytes and two zero bytes. The int
                    // literal 0x00001 converts to uint, so the address overload with payload is
                    // used.
                    byte[] cmd_read_prot = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, 0x00001, new byte[2]);
                    rcv = new byte[0];
                    if (!programmator.sendSPI(cmd_read_prot, 0, ref rcv)) { SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL")); return false; }
                    if (rcv[rcv.Length - 1] != 0x00) { SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL")); return false; }

                    cmd_read_prot = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, 0x10001, new byte[2]);
                    rcv = new byte[0];
                    if (!programmator.sendSPI(cmd_read_prot, 0, ref rcv)) { SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL")); return false; }
                    if (rcv[rcv.Length - 1] != 0x00) { SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL")); return false; }
                    break;
                case MemoryArea.SECTOR1:
                    cmd_read_prot = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, 0x00001, new byte[2]);
                    rcv = new byte[0];
                    if (!programmator.sendSPI(cmd_read_prot, 0, ref rcv)) { SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL")); return false; }
                    if (rcv[rcv.Length - 1] != 0x00) { SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL")); return false; }
                    break;
                case MemoryArea.SECTOR2:
                    cmd_read_prot = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, 0x10001, new byte[2]);
                    rcv = new byte[0];
                    if (!programmator.sendSPI(cmd_read_prot, 0, ref rcv)) { SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL")); return false; }
                    if (rcv[rcv.Length - 1] != 0x00) { SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =FAIL")); return false; }
                    break;
            }
            SendDebugMessage(new DebugMessageParam(this.ToString(), "unprotectSector " + area + " =OK"));
            return true;
        }

        /// <summary>
        /// Выполнение  команды разрешения записи
        /// </summary>
        /// <returns></returns>
        protected bool writeEnable()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "writeEnable=?"));

            byte[] cmd_write_enable = Command.GetSerialized(Command.CMD_WRITE_ENABLE);
            byte[] rx = new byte[0];

            if (!programmator.sendSPI(cmd_write_enable, 0, ref rx)) { SendDebugMessage(new DebugMessageParam(this.ToString(), "writeEnable=FAIL")); return false; }

            if (getStatusBit(StatusReg.Bit.WEL) != StatusReg.BitState.HI)
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "writeEnable=FAIL"));
                return false;
            }

            SendDebugMessage(new DebugMessageParam(this.ToString(), "writeEnable=OK"));
            return true;
        }

        /// <summary>
        /// Выполнение проверки верного ID микросхемы
        /// </summary>
        /// <returns></returns>
        public bool checkICid()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "checkICid=?"));

            byte[] cmd_read_id = Command.GetSerialized(Command.CMD_READ_ID_MANUFACTURER, 0x04);
            byte[] rcv = new byte[0];

            if (!programmator.sendSPI(cmd_read_id, 0, ref rcv)) { SendDebugMessage(new DebugMessageParam(this.ToString(), "checkICid=FAIL")); return false; }

            // The last byte must be 0xC8 and the one before it 0x01; the trace below labels them
            // ID and Manufacturer.
            if (rcv[rcv.Length - 1] != 0xC8 || rcv[rcv.Length - 2] != 0x01)
            {
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_NOT_DETECTED));
                SendDebugMessage(new DebugMessageParam(this.ToString(), "checkICid=Получен не верный ID или Manufacturer"));
                return false;
            }

            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("ID=0x{0}, Manufacturer=0x{1}", rcv[rcv.Length - 1].ToString("X2"), rcv[rcv.Length - 2].ToString("X2"))));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "checkICid=OK"));
            return true;
        }


        /// <summary>
        /// Выполнить запись в память микросхемы (если запись не получилась, то гарантированно сработает программный сброс)
        /// </summary>
        /// <param name="area">Секция памяти для записи</param>
        /// <param name="data">Массив байт данных</param>
        void writeICMemory(MemoryArea area, byte[] data)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "writeICMemory=?"));

            //Если запись не полулучилась (любая возможная ошибка) вызвать writeError
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_WRITTING_START));
            isRunningFlag = true;

            if (!programmator.Power_ON()) { writeError(); return; }
            if (!checkICid()) { writeError(); return; }
            if (!unprotectSector(area)) { writeError(); return; }
            if (!programmator.OpenAccessToMemory()) { writeError(); return; }

            // These defaults equal the ALL case, and the switch has no default, so an area outside
            // the enum writes the whole chip.
            int memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
            int numberOfSectorsToWrite = Programmator1636PP5.TOTAL_NUMBER_OF_512byte_SECTORS;
            switch (area)
            {
                case MemoryArea.ALL:
                    memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
                    numberOfSectorsToWrite = Programmator1636PP5.TOTAL_NUMBER_OF_512byte_SECTORS;
                    break;
                case MemoryArea.SECTOR1:
                    memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
                    numberOfSectorsToWrite = Programmator1636PP5.NUMBER_512byte_SECTORS_IN_SECTOR1_2;
                    break;
                case MemoryArea.SECTOR2:
                    memoryStart = Programmator1636PP5.SECTOR2_512byte_ADDR;
                    numberOfSectorsToWrite = Programmator1636PP5.NUMBER_512byte_SECTORS_IN_SECTOR1_2;
                    break;
            }

            SendDebugMessage(new DebugMessageParam(this.ToString(), "Номер первого физического сектора(начало записи)=0x" + memoryStart.ToString("X2")));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "Количество записываемых секторов=" + numberOfSectorsToWrite));

            //два захода подряд, чтобы проверить, что все записалось одним заходом - приблизительная стабильность записи!!!
            for (int i = 0; i < 2; i++)//for_6
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "Writting i=" + i.ToString()));
                // The flag is checked at the top of each pass, after a failed write, on a mismatch
                // and after power-off. A Stop arriving between these points takes effect only at
                // the next one.
                if (!isRunningFlag)
                {
                    breakAction();
                    return;
                }

                // A failed write after a Stop is reported as BREAK_DONE rather than
                // IC_WRITTING_FAIL.
                if (!programmator.WriteMemory(data, memoryStart, numberOfSectorsToWrite))
                {
                    if (!isRunningFlag)
                    {
                        breakAction();
                        return;
                    }
                    writeError();
                    return;
                }

                byte[] rcvBytes;
                try
                {
                    // Only IOException from ReadMemory is turned into a write failure here.
                    rcvBytes = programmator.ReadMemory(memoryStart, numberOfSectorsToWrite);
                }
                catch (System.IO.IOException ioe)
                {
                    SendDebugMessage(new DebugMessageParam(this.ToString(), ioe.Message));
                    writeError();
                    return;
                }


                try
                {
                    // Compares data.Length bytes; a shorter readback raises an index exception
                    // that the catch below reports as a write failure. Readback bytes beyond
                    // data.Length are not compared.
                    for (int j = 0; j < data.Length; j++)
                    {
                        if (data[j] != rcvBytes[j])
                        {
                            if (!isRunningFlag)
                            {
                                breakAction();
                                return;
                            }
                            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("data[{0}]!=tmp[{0}]", j)));
                            writeError();
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    writeError();
                    return;
                }
            }//for_6

            // Memory access is closed only after both passes, and power-off follows.
            if (!programmator.CloseAccessToMemory()) { writeError(); return; }

            //После записи выключаем питание
            if (!programmator.Power_OFF()) { writeError(); return; }
            // A Stop arriving during close or power-off still turns the result into BREAK_DONE
            // instead of IC_WRITTING_DONE.
            if (!isRunningFlag) { breakAction(); return; }
            isRunningFlag = false;
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_WRITTING_DONE));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "writeICMemory=OK"));
        }//ENDMETHOD writeICMemory

        /// <summary>
        /// Shared failure exit for writing. It reports IC_WRITTING_FAIL, clears the flag so a new
        /// operation can start, and powers off without checking the result.
        /// </summary>
        void writeError()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "writeICMemory=FAIL"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_WRITTING_FAIL));
            isRunningFlag = false;
            programmator.Power_OFF();
        }

        /// <summary>
        /// Выполнить стирание памяти микросхемы (если стирание не получилось, то гарантированно сработает программный сброс)
        /// </summary>
        /// <param name="area">Секция памяти для стирания</param>
        void eraseICMemory(MemoryArea area)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "eraseICMemory=?"));

            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_ERASE_START));
            isRunningFlag = true;

            if (!programmator.Power_ON()) { eraseError(); return; }
            if (!checkICid()) { eraseError(); return; }
            if (!unprotectSector(area)) { eraseError(); return; }

            byte[] rcv = new byte[0];
            byte[] cmd_read_statusreg = Command.GetSerialized(Command.CMD_READ_STATUS_REGISTER, 0x02);
            // A SECTOR erase frame carries a three-byte address, while chip erase is one byte.
            byte[] cmd_erase = null;

            int memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
            int numberOfSectorsToRead = Programmator1636PP5.TOTAL_NUMBER_OF_512byte_SECTORS;
            switch (area)
            {
                case MemoryArea.ALL:
                    cmd_erase = Command.GetSerialized(Command.CMD_CHIP_ERASE);
                    memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
                    numberOfSectorsToRead = Programmator1636PP5.TOTAL_NUMBER_OF_512byte_SECTORS;
                    break;
                case MemoryArea.SECTOR1:
                    cmd_erase = Command.GetSerialized(Command.CMD_SECTOR_ERASE, 0x00001u);
                    memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
                    numberOfSectorsToRead = Programmator1636PP5.NUMBER_512byte_SECTORS_IN_SECTOR1_2;
                    break;
                case MemoryArea.SECTOR2:
                    cmd_erase = Command.GetSerialized(Command.CMD_SECTOR_ERASE, 0x10001u);
                    memoryStart = Programmator1636PP5.SECTOR2_512byte_ADDR;
                    numberOfSectorsToRead = Programmator1636PP5.NUMBER_512byte_SECTORS_IN_SECTOR1_2;
                    break;
                // The default case chip-erases but leaves memoryStart and the count at their ALL
                // defaults, so the whole chip is checked.
                default:
                    cmd_erase = Command.GetSerialized(Command.CMD_CHIP_ERASE);
                    break;
            }

            //два захода подряд, чтобы проверить, что все стерлось одним заходом - приблизительная стабильность стирания
            for (int i = 0; i < 2; i++)//for_7
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "Erasing i=" + i.ToString()));
                if (!isRunningFlag)
                {
                    breakAction();
                    return;
                }

                // Write enable is repeated on every pass, right before each erase frame; if it
                // fails, the erase frame is not sent.
                if (!writeEnable()) { eraseError(); return; }

                // The erase frame and the status-read frame are handed to the programmer in one
                // call. The last byte of rcv is then taken as the status register.
                if (!programmator.sendSPI(cmd_erase, cmd_read_statusreg, 100, ref rcv))//таймаут 100 мСек
                {
                    eraseError();
                    return;
                }

                // The pass continues only if RDY_BSY reads HI in that single byte; LOW fails the
                // erase at once, with no further polling here.
                if (getStatusBit(rcv[rcv.Length - 1], StatusReg.Bit.RDY_BSY) != StatusReg.BitState.HI)
                {
                    eraseError();
                    return;
                }

                // Memory access is opened on each pass after the erase frame, before the readback.
                if (!programmator.OpenAccessToMemory()) { eraseError(); return; }

                byte[] rcvBytes;
                try
                {
                    rcvBytes = programmator.ReadMemory(memoryStart, numberOfSectorsToRead);
                }
                catch (System.IO.IOException ioe)
                {
                    SendDebugMessage(new DebugMessageParam(this.ToString(), ioe.Message));
                    eraseError();
                    return;
                }

                try
                {
                    // Checks numberOfSectorsToRead × SECTOR_SIZE bytes. A readback shorter than
                    // that throws an index exception, which the catch below turns into an erase
                    // failure.
                    for (int j = 0; j < numberOfSectorsToRead * Programmator1636PP5.SECTOR_SIZE; j++)
                    {
                        if (rcvBytes[j] != 0xFF)
                        {
                            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("tmp[{0}] != 0xFF", j)));
                            eraseError();
                            return;
                        }
                    }//for k
                }
                catch (Exception)
                {
                    eraseError();
                    return;
                }
            }//for_7

            //После стирания выключаем питание
            if (!programmator.Power_OFF()) { eraseError(); return; }
            // As in writing, a Stop noticed after power-off gives BREAK_DONE instead of
            // IC_ERASE_DONE.
            if (!isRunningFlag) { breakAction(); return; }
            isRunningFlag = false;
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_ERASE_DONE));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "eraseICMemory=OK"));
        }//ENDMETHOD eraseICMemory

        /// <summary>
        /// Shared failure exit for erasing. It reports IC_ERASE_FAIL, clears the flag and powers
        /// off without checking the result.
        /// </summary>
        void eraseError()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "eraseICMemory=FAIL"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_ERASE_FAIL));
            isRunningFlag = false;
            programmator.Power_OFF();
        }

        /// <summary>
        /// Прочитать данные из микросхемы
        /// </summary>
        /// <param name="area">Секция памяти для чтения</param>
        /// <param name="data">массив, в который нужно прочитать данные (массив будет иметь длину, соответсвующую возможному количеству данных в выбранной секции)</param>
        /// <returns>true-ok, false-error</returns>
        bool read(MemoryArea area, ref byte[] data)
        {
            if (!programmator.Power_ON()) return false;
            if (!checkICid()) return false;
            if (!unprotectSector(area)) return false;

            // These defaults equal the ALL case, so an area outside the enum reads the whole chip.
            int memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
            int numberOfSectorsToRead = Programmator1636PP5.TOTAL_NUMBER_OF_512byte_SECTORS;
            switch (area)
            {
                case MemoryArea.ALL:
                    memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
                    numberOfSectorsToRead = Programmator1636PP5.TOTAL_NUMBER_OF_512byte_SECTORS;
                    break;
                case MemoryArea.SECTOR1:
                    memoryStart = Programmator1636PP5.SECTOR1_512byte_ADDR;
                    numberOfSectorsToRead = Programmator1636PP5.NUMBER_512byte_SECTORS_IN_SECTOR1_2;
                    break;
                case MemoryArea.SECTOR2:
                    memoryStart = Programmator1636PP5.SECTOR2_512byte_ADDR;
                    numberOfSectorsToRead = Programmator1636PP5.NUMBER_512byte_SECTORS_IN_SECTOR1_2;
                    break;
            }

            if (!programmator.OpenAccessToMemory()) return false;

            try
            {
                // data is replaced only after ReadMemory returns, so on an IOException the
                // caller's array is unchanged. Other exceptions are not caught here.
                byte[] tmp = programmator.ReadMemory(memoryStart, numberOfSectorsToRead);
                data = tmp;
                return true;

            }
            catch (System.IO.IOException ioe)
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), ioe.Message));
                return false;
            }
        }

        /// <summary>
        /// Считать память микросхемы (если чтение не получилось, то гарантированно сработает программный сброс)
        /// </summary>
        /// <param name="area">Секция памяти для чтения</param>
        void readICMemory(MemoryArea area)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "readICMemory=?"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_READING_START));
            isRunningFlag = true;

            byte[] data = new byte[0];
            if (read(area, ref data))
            {
                // A Stop during the read is honoured only after the read finishes: breakAction
                // runs and no data is delivered.
                if (!isRunningFlag) { breakAction(); return; }
                if (!programmator.Power_OFF()) { readError(); return; }
                isRunningFlag = false;
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_READING_DONE, data));
                SendDebugMessage(new DebugMessageParam(this.ToString(), "readICMemory=OK"));
            }
            else
            {
                // A failed read is reported as IC_READING_FAIL even if Stop was requested
                // meanwhile.
                readError();
            }
        }//ENDMETHOD readICMemory

        /// <summary>
        /// Shared failure exit for reading. It reports IC_READING_FAIL, clears the flag and powers
        /// off without checking the result.
        /// </summary>
        void readError()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "readICMemory=FAIL"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_READING_FAIL));
            isRunningFlag = false;
            programmator.Power_OFF();
        }

        /// <summary>
        /// Верифицировать память микросхемы (если чтение не получилось, то гарантированно сработает программный сброс)
        /// </summary>
        /// <param name="area">Секция памяти для верификации</param>
        /// <param name="sampledata">Массив данных с которым сравнивается содержимое памяти</param>
        void verifyICMemory(MemoryArea area, byte[] sampledata)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=?"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_VERIFY_START));
            isRunningFlag = true;

            // Expected length is 131072 for ALL and 65536 for either sector. For example, a
            // 131072-byte sample with SECTOR2 fails before any read is attempted.
            int exp_sampledata_size = TOTAL_MEMORY_SIZE;

            switch (area)
            {
                case MemoryArea.ALL:
                    exp_sampledata_size = TOTAL_MEMORY_SIZE;
                    break;
                case MemoryArea.SECTOR1:
                    exp_sampledata_size = MEMORY_SECTOR_SIZE;
                    break;
                case MemoryArea.SECTOR2:
                    exp_sampledata_size = MEMORY_SECTOR_SIZE;
                    break;
            }

            if (sampledata.Length != exp_sampledata_size) { SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=FAIL (sampledata.Length != exp_sampledata_size)")); verifyError(); return; }

            byte[] rxdata = new byte[0];

            //Забираем данные из памяти
            if (!read(area, ref rxdata))
            {
                verifyError();
                return;
            }

            // The readback must also be exactly the area size, so the loop below can index both
            // arrays by the same i.
            if (rxdata.Length != exp_sampledata_size) { SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=FAIL (rxdata.Length != exp_sampledata_size)")); verifyError(); return; }

            List<VerifyError> verifylist = new List<VerifyError>();
            for (int i = 0; i < sampledata.Length; i++)
            {
                if (rxdata[i] != sampledata[i])
                {
                    // Records the index relative to the start of the chosen area, with the
                    // expected and the read byte. For SECTOR2, index 0 is the first byte of the
                    // second half.
                    verifylist.Add(new VerifyError(i, sampledata[i], rxdata[i])); //записываем ошибку
                }
            }

            // Power-off happens only after the comparison, and its failure turns the result into
            // IC_VERIFY_FAIL.
            if (!programmator.Power_OFF()) { verifyError(); return; }
            isRunningFlag = false;
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_VERIFY_DONE, verifylist));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=OK"));
        }//ENDMETHOD verifyICMemory

        /// <summary>
        /// Shared failure exit for verifying. It reports IC_VERIFY_FAIL, clears the flag and powers
        /// off without checking the result.
        /// </summary>
        void verifyError()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=FAIL"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_VERIFY_FAIL));
            isRunningFlag = false;
            programmator.Power_OFF();
        }

        /// <summary>
        /// Выполнить запись в память микросхемы
        /// </summary>
        /// <param name="area">Секция памяти для записи</param>
        /// <param name="data">Массив байт данных</param>
        public void Write(MemoryArea area, byte[] data)
        {
            if (isRunningFlag) return;
            isRunningFlag = true;
            // A background thread does not keep the process alive, and the call returns
            // immediately; results come only through MessageEvent.
            new Thread(() => writeICMemory(area, data)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Выполнить стирание памяти микросхемы
        /// </summary>
        /// <param name="area">Секция памяти для стирания</param>
        public void Erase(MemoryArea area)
        {
            if (isRunningFlag) return;
            isRunningFlag = true;
            new Thread(() => eraseICMemory(area)) { IsBackground = true }.Start();
        }

        /// <summary>Выполнить чтение памяти микросхемы
        /// <param name="area">Секция памяти для чтения</param>
        /// </summary>
        public void Read(MemoryArea area)
        {
            if (isRunningFlag) return;
            isRunningFlag = true;
            new Thread(() => readICMemory(area)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Выполнить верификацию памяти микросхемы
        /// </summary>
        /// <param name="area">Секция памяти для верификации</param>
        /// <param name="sampledata">Массив данных с которым сравнивается содержимое памяти</param>
        public void Verify(MemoryArea area, byte[] sampledata)
        {
            if (isRunningFlag) return;
            isRunningFlag = true;
            new Thread(() => verifyICMemory(area, sampledata)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Попытаться остановить любое действие
        /// </summary>
        public void Stop()
        {
            this.isRunningFlag = false;//остановит внутренние циклы
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.START_BREAK));
        }

        /// <summary>
        /// Called only after a worker sees the flag cleared; it leaves the flag false, raises
        /// BREAK_DONE and powers off.
        /// </summary>
        void breakAction()
        {
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.BREAK_DONE));
            programmator.Power_OFF();
        }

        /// <summary>
        /// Получить значение регистра статуса
        /// </summary>
        /// <returns>значение регистра статуса</returns>
        public byte GetStatusReg()
        {
            byte[] cmd_read_statusreg = Command.GetSerialized(Command.CMD_READ_STATUS_REGISTER, 0x02);
            byte[] rcv = new byte[0];
            if (!programmator.sendSPI(cmd_read_statusreg, 0, ref rcv))
            {
                throw new Exception("getStatusException");
            }
            return rcv[rcv.Length - 1];
        }

        /// <summary>
        /// With no subscribers this does nothing; handlers run synchronously on the calling thread,
        /// usually a worker.
        /// </summary>
        private void makeMessageEvent(MessageEventParams param)
        {
            if (MessageEvent != null) { MessageEvent(param); }
        }

        /// <summary>
        /// Выполнить разрешение невозможной команды для полного сброса
        /// </summary>
        public void AllowReset()
        {
            bool tmp = writeEnable();
            byte[] rx = new byte[0];
            if (tmp)
            {
                byte[] cmd_allow_reset = Command.GetSerialized(Command.CMD_WRITE_STATUS_REGISTER, (byte)0x40);
                tmp = programmator.sendSPI(cmd_allow_reset, 0, ref rx);
            }
            if (!tmp) throw new Exception("allowResetException");
        }

        /// <summary>
        /// Выполнить программный сброс
        /// </summary>
        public void Reset()
        {
            // Sends the two-byte frame {0xF0, 0xD0} with no power or flag handling, and throws
            // when the exchange fails.
            byte[] cmd_reset = Command.GetSerialized(Command.CMD_RESET, (byte)0xD0);
            byte[] rx = new byte[0];
            if (!programmator.sendSPI(cmd_reset, 0, ref rx)) throw new Exception("resetException");
        }

        public void OnDebugMessageEvent(DebugMessageParam param) { }

        /// <summary>
        /// Public so that code outside the class can add trace text to the same DebugMessageEvent
        /// stream.
        /// </summary>
        public void SendDebugMessage(DebugMessageParam param)
        {
            if (DebugMessageEvent != null) { DebugMessageEvent(param); }
        }
    }//END class IC1636PP5
}
