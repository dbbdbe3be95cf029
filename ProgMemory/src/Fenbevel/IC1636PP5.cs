/*
 * Drives a memory chip through a Programmator1636PP5. Write, Erase, Read and Verify return at once
 * while another operation runs; otherwise each starts a background thread that powers the device
 * on, checks the chip ID, lifts sector protection, does the work and powers off. Commands are
 * built by Command.GetSerialized and sent with programmator.sendSPI, while bulk data moves through
 * WriteMemory and ReadMemory by physical sector number. Outcomes go out as MessageEvent codes and
 * tracing as DebugMessageEvent, both raised on the worker thread. The volatile isRunningFlag is
 * shared with Stop, which clears it so the worker quits at its next check.
 */
using System;
using System.Collections.Generic;

namespace Fenbevel
{
    internal class IC1636PP5
    {

        /// <summary>
        /// Device link used by every step; sendSPI reports success as a bool and hands back
        /// received bytes through its ref argument.
        /// </summary>
        Programmator1636PP5 programmator;

        public IC1636PP5(Programmator1636PP5 prg)
        {
            this.programmator = prg;
        }

        /// <summary>
        /// Carries outcome codes such as IC_WRITTING_DONE or IC_READING_DONE, plus any result data;
        /// handlers run on the operation's background thread, so UI code must marshal to its own
        /// thread.
        /// </summary>
        public event Action<MessageEventParams> MessageEvent;

        /// <summary>
        /// Receives step-by-step trace text tagged with this.ToString(); it is raised only through
        /// SendDebugMessage.
        /// </summary>
        public event Action<DebugMessageParam> DebugMessageEvent;
        public void OnDebugMessageEvent(DebugMessageParam param)
        {
        }

        public void SendDebugMessage(DebugMessageParam param)
        {
            // The null check turns tracing into a no-op when there are no subscribers.
            if (DebugMessageEvent != null)
                DebugMessageEvent(param);
        }

        /// <summary>
        /// 131072 bytes is two sectors of MEMORY_SECTOR_SIZE (2 × 0x10000); verifyICMemory requires
        /// exactly these lengths from both the sample data and the read-back.
        /// </summary>
        public const int TOTAL_MEMORY_SIZE = (131072); //total sectors size in bytes
        public const int MEMORY_SECTOR_SIZE = (0x10000); //memory sector size in bytes
        /// <summary>
        /// Selects which 64 KiB sectors an operation touches; ALL covers both, and each switch on
        /// it maps SECTOR1 to the lower half and SECTOR2 to the upper half.
        /// </summary>
        public enum MemoryArea
        {
            ALL,
            SECTOR1, //65536 байт
            SECTOR2 //65536 байт
        }
        /// <summary>
        /// Opcodes and frame builders; each frame starts with the opcode byte, followed where
        /// needed by a three-byte address (high byte first) and then payload or zero padding.
        /// </summary>
        static class Command
        {
            public const byte CMD_READ_ARRAY_15MHZ = 0x03;
            public const byte CMD_READ_ARRAY_100MHZ = 0x0B;
            public const byte CMD_SECTOR_ERASE = 0xD8;
            public const byte CMD_CHIP_ERASE = 0x60;
            public const byte CMD_BYTE_PROGRAM = 0x02;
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
            /// Frame of 4 + data.Length bytes: opcode, then address bits 23–16, 15–8 and 7–0, then
            /// data; bits above 23 are masked off. Example: code 0x3C, addr 0x010001 and data {0,0}
            /// give {0x3C, 0x01, 0x00, 0x01, 0x00, 0x00}.
            /// </summary>
            public static byte[] GetSerialized(byte code, uint addr, byte[] data)
            {
                byte[] result = new byte[4 + data.Length];
                result[0] = code;
                byte addrH = (byte)((addr & 0xFF0000u) >> 16);
                byte addrL = (byte)((addr & 0x00FF00u) >> 8);
                byte addr0 = (byte)((addr & 0x0000FFu) >> 0);
                result[1] = addrH;
                result[2] = addrL;
                result[3] = addr0;
                for (int i = 0; i < data.Length; i++)
                {
                    result[4 + i] = data[i];
                }
                return result;
            }
            /// <summary>
            /// Same address layout with no payload, always four bytes; for example, addr 0x000001
            /// gives {code, 0x00, 0x00, 0x01}.
            /// </summary>
            public static byte[] GetSerialized(byte code, uint addr)
            {
                byte[] result = { code, 0, 0, 0 };
                byte addrH = (byte)((addr & 0xFF0000u) >> 16);
                byte addrL = (byte)((addr & 0x00FF00u) >> 8);
                byte addr0 = (byte)((addr & 0x0000FFu) >> 0);
                result[1] = addrH;
                result[2] = addrL;
                result[3] = addr0;
                return result;
            }
            /// <summary>
            /// Single-byte frame for opcodes sent without an address, as used here for write enable
            /// and chip erase.
            /// </summary>
            public static byte[] GetSerialized(byte code)
            {
                return new byte[] { code };
            }
            /// <summary>
            /// Opcode followed by datalen zero bytes, which pad the frame so that callers can take
            /// the chip's answer from the last bytes of rxdata. Example: datalen 2 gives {code, 0,
            /// 0}.
            /// </summary>
            public static byte[] GetSerialized(byte code, int datalen)
            {
                byte[] result = new byte[1 + datalen];
                result[0] = code;
                for (int i = 0; i < datalen; i++)
                {
                    result[1 + i] = 0x00;
                }
                return result;
            }
        }
        /// <summary>
        /// Masks for the status register byte. SWP spans two bits (0b1100), so a test against it
        /// reads HI if either bit is set. BitState.ERROR is returned only when the register could
        /// not be read over SPI.
        /// </summary>
        static class StatusReg
        {
            public enum Bit
            {
                RDY_BSY = 0b0000_0001,
                WEL = 0b0000_0010,
                SWP = 0b0000_1100,
                EPE = 0b0010_0000,
                RSTE = 0b0100_0000,
                SPRL = 0b1000_0000,
            }
            public enum BitState
            {
                LOW = 0,
                HI = 1,
                ERROR = -1
            }
        }

        /// <summary>
        /// Получение состояния бита регистра статуса SPI
        /// </summary>
        /// <param name="bit"></param>
        /// <returns></returns>
        StatusReg.BitState getStatusBit(StatusReg.Bit bit)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("getStatusBit {0} =?", bit.ToString())));
            // Sends the opcode plus two zero bytes; the register value is then taken from the last
            // received byte.
            byte[] statreg_cmd = Command.GetSerialized(Command.CMD_READ_STATUS_REGISTER, 2);
            byte[] rxdata = new byte[] { };
            byte statreg = 0x00;
            if (programmator.sendSPI(statreg_cmd, 0x00, ref rxdata))
            {
                statreg = rxdata[rxdata.Length - 1];
                SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("STATUS REGISTER={0}", Convert.ToString(statreg, 2).PadLeft(8, '0'))));
                // Any set bit under the mask counts as HI. Example: register 0b0000_0010 tested
                // with WEL (0b0000_0010) gives HI, and tested with RDY_BSY gives LOW.
                if ((statreg & ((byte)bit)) > 0)
                {
                    SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("getStatusBit {0} ={1}", bit.ToString(), StatusReg.BitState.HI.ToString())));
                    return StatusReg.BitState.HI;
                }
                else
                {
                    SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("getStatusBit {0} ={1}", bit.ToString(), StatusReg.BitState.LOW.ToString())));
                    return StatusReg.BitState.LOW;
                }
            }
            else return StatusReg.BitState.ERROR;
        }
        /// <summary>
        /// Получение бита из запрошенного ранее регистра статуса 
        /// </summary>
        /// <param name="reg">Значение регистра</param>
        /// <param name="bit">Бит регистра</param>
        /// <returns></returns>
        StatusReg.BitState getStatusBit(byte reg, StatusReg.Bit bit)
        {
            // Decodes a register byte that was already received, for example the last byte of the
            // combined erase-and-status transfer, so there is no extra SPI traffic and ERROR
            // cannot result.
            SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit.ToString() + " =?"));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "STATUS REGISTER=" + Convert.ToString(reg, 2).PadLeft(8, '0')));
            if ((reg & ((byte)bit)) > 0)
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit.ToString() + " =" + StatusReg.BitState.HI.ToString()));
                return StatusReg.BitState.HI;
            }
            else
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "getStatusBit " + bit.ToString() + " =" + StatusReg.BitState.LOW.ToString()));
                return StatusReg.BitState.LOW;
            }
        }
        /// <summary>
        /// Снятие защиты от записи с указанных секторов памяти
        /// </summary>
        /// <param name="area"></param>
        /// <returns></returns>
        bool unprotectSector(MemoryArea area)
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =?", area.ToString())));
            // Each unprotect opcode gets its own write enable before it, so ALL sends four frames:
            // enable, unprotect 0x000001, enable, unprotect 0x010001. These addresses lie in the
            // first (0x000000–0x00FFFF) and second (0x010000–0x01FFFF) 64 KiB sectors.
            List<byte[]> unprotect_cmd_list = new List<byte[]>();
            switch (area)
            {
                case MemoryArea.ALL:
                    unprotect_cmd_list.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    unprotect_cmd_list.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, 0x000001u));
                    unprotect_cmd_list.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    unprotect_cmd_list.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, 0x010001u));
                    break;
                case MemoryArea.SECTOR1:
                    unprotect_cmd_list.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    unprotect_cmd_list.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, 0x000001u));
                    break;
                case MemoryArea.SECTOR2:
                    unprotect_cmd_list.Add(Command.GetSerialized(Command.CMD_WRITE_ENABLE));
                    unprotect_cmd_list.Add(Command.GetSerialized(Command.CMD_UNPROTECT_SECTOR, 0x010001u));
                    break;
            }
            // Frames go out in list order, each with a fresh receive buffer, and the first failed
            // transfer ends the method with false.
            foreach (byte[] b in unprotect_cmd_list)
            {
                byte[] rxdata = new byte[] { };
                if (!programmator.sendSPI(b, 0x00, ref rxdata))
                {
                    SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                    return false;
                }
            }
            // Confirms the result by reading the protection register of each affected sector with
            // two padding bytes; the last received byte must be 0x00, otherwise the method returns
            // false.
            byte[] status_cmd;
            byte[] rxdata_ = new byte[] { };
            switch (area)
            {
                case MemoryArea.ALL:
                    status_cmd = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, 0x000001, new byte[] { 0x00, 0x00 });
                    if (!programmator.sendSPI(status_cmd, 0x00, ref rxdata_))
                    {
                        SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                        return false;
                    }
                    else
                    {
                        if (rxdata_[rxdata_.Length - 1] != 0x00)
                        {
                            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                            return false;
                        }
                    }
                    status_cmd = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, 0x010001, new byte[] { 0x00, 0x00 });
                    rxdata_ = new byte[] { };
                    if (!programmator.sendSPI(status_cmd, 0x00, ref rxdata_))
                    {
                        SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                        return false;
                    }
                    else
                    {
                        if (rxdata_[rxdata_.Length - 1] != 0x00)
                        {
                            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                            return false;
                        }
                    }
                    break;
                case MemoryArea.SECTOR1:
                    status_cmd = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, 0x000001, new byte[] { 0x00, 0x00 });
                    rxdata_ = new byte[] { };
                    if (!programmator.sendSPI(status_cmd, 0x00, ref rxdata_))
                    {
                        SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                        return false;
                    }
                    else
                    {
                        if (rxdata_[rxdata_.Length - 1] != 0x00)
                        {
                            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                            return false;
                        }
                    }
                    break;
                case MemoryArea.SECTOR2:
                    status_cmd = Command.GetSerialized(Command.CMD_READ_SECTOR_PROTECTION_REGISTER, 0x010001, new byte[] { 0x00, 0x00 });
                    rxdata_ = new byte[] { };
                    if (!programmator.sendSPI(status_cmd, 0x00, ref rxdata_))
                    {
                        SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                        return false;
                    }
                    else
                    {
                        if (rxdata_[rxdata_.Length - 1] != 0x00)
                        {
                            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =FAIL", area.ToString())));
                            return false;
                        }
                    }
                    break;
            }
            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("unprotectSector {0} =OK", area.ToString())));
            return true;
        }
        /// <summary>
        /// Отправка команды SPI WRITE ENABLE
        /// </summary>
        /// <returns></returns>
        bool writeEnable()
        {
            // Sending the opcode alone is not enough: the status register is read back and the
            // method succeeds only if WEL is HI, so an SPI failure during that read (ERROR) also
            // counts as failure.
            SendDebugMessage(new DebugMessageParam(this.ToString(), "writeEnable=?"));
            byte[] writeenable = Command.GetSerialized(Command.CMD_WRITE_ENABLE);
            byte[] rxdata = new byte[] { };
            if (!programmator.sendSPI(writeenable, 0x00, ref rxdata))
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "writeEnable=FAIL"));
                return false;
            }
            if (getStatusBit(StatusReg.Bit.WEL) != StatusReg.BitState.HI)
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "writeEnable=FAIL"));
                return false;
            }
            else
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "writeEnable=OK"));
                return true;
            }
        }
        /// <summary>
        /// Проверка индентификатора брендов и типа микросхемы
        /// </summary>
        /// <returns></returns>
        public bool checkICid()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "checkICid=?"));
            // Four zero bytes follow the opcode; the check uses only the last two received bytes.
            byte[] READ_ID_MANUFACTURER = Command.GetSerialized(Command.CMD_READ_ID_MANUFACTURER, 4);
            byte[] rxdata = new byte[] { };
            if (!programmator.sendSPI(READ_ID_MANUFACTURER, 0x00, ref rxdata))
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "checkICid=FAIL"));
                return false;
            }
            else
            {
                // The last byte must be 0xC8 and the one before it 0x01; any other pair raises
                // IC_NOT_DETECTED on MessageEvent as well as returning false, whereas an SPI
                // failure returns false without that event.
                if (rxdata[rxdata.Length - 1] != 0xC8 || rxdata[rxdata.Length - 2] != 0x01)
                {
                    makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_NOT_DETECTED));
                    SendDebugMessage(new DebugMessageParam(this.ToString(), "checkICid=Получен не верный ID или Manufacturer"));
                    return false;
                }
                SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("ID=0x{0}, Manufacturer=0x{1}", rxdata[rxdata.Length - 1].ToString("X2"), rxdata[rxdata.Length - 2].ToString("X2"))));
                SendDebugMessage(new DebugMessageParam(this.ToString(), "checkICid=OK"));
                return true;
            }
        }
        /// <summary>
        /// Запись массива data в память МС1636ПП5 в указанные сектора
        /// </summary>
        /// <param name="area"></param>
        /// <param name="data"></param>
        void writeICMemory(MemoryArea area, byte[] data)
        {
            // Runs power on, ID check, unprotect and opening memory access, then two
            // write-and-readback passes, then closing access and power off. Any failing step goes
            // to writeError, which reports IC_WRITTING_FAIL and powers off; a cleared
            // isRunningFlag found at a checkpoint goes to breakAction instead.
            SendDebugMessage(new DebugMessageParam(this.ToString(), "writeICMemory=?"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_WRITTING_START));
            isRunningFlag = true;
            if (!programmator.Power_ON())
            {
                writeError();
                return;
            }
            if (!checkICid())
            {
                writeError();
                return;
            }
            if (!unprotectSector(area))
            {
                writeError();
                return;
            }
            if (!programmator.OpenAccessToMemory())
            {
                writeError();
                return;
            }

            // Start and count are in physical sector units passed to WriteMemory and ReadMemory.
            // SECTOR2 starts at 0x0880, directly after SECTOR1's 0x80 units from 0x0800, and ALL
            // spans both with 0x100.
            const int SECTOR_COUNT_LOGIC = (2);
            // These defaults equal the ALL case and stay in force for any area value the switch
            // does not list.
            int SECTOR_NO_PHYSICAL = 0x0800;
            int SECTOR_NO_RANGE = 0x0100;
            switch (area)
            {
                case MemoryArea.ALL:
                    SECTOR_NO_PHYSICAL = 0x0800;
                    SECTOR_NO_RANGE = 0x0100;
                    break;
                case MemoryArea.SECTOR1:
                    SECTOR_NO_PHYSICAL = 0x0800;
                    SECTOR_NO_RANGE = 0x0080;
                    break;
                case MemoryArea.SECTOR2:
                    SECTOR_NO_PHYSICAL = 0x0880;
                    SECTOR_NO_RANGE = 0x0080;
                    break;
            }
            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("Номер первого физического сектора(начало записи)=0x{0}", SECTOR_NO_PHYSICAL.ToString("X2"))));
            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("Количество записываемых секторов={0}", SECTOR_NO_RANGE.ToString())));

            for (int i = 0; i < SECTOR_COUNT_LOGIC; i++) //Цикл на запись записи по физическим секторам. 
                                                         //Для правильного двойного считывания последний сектор нужно перезаписать, для этого outer-loop на 2 записи
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("Writting i={0}", i)));
                // Stop is honoured at the start of each pass and after a failed write or a data
                // mismatch, but not in the middle of a successful pass.
                if (!isRunningFlag)
                {
                    breakAction();
                    return;
                }
                if (!programmator.WriteMemory(data, SECTOR_NO_PHYSICAL, SECTOR_NO_RANGE))
                {
                    // The flag is checked before reporting, so a write that fails after Stop
                    // cleared the flag is reported as a break rather than an error.
                    if (!isRunningFlag)
                    {
                        breakAction();
                        return;
                    }
                    writeError();
                    return;

                }
                else
                {
                    byte[] tmp;
                    try
                    {
                        // The read-back uses the same start and count as the write; an IOException
                        // from it becomes writeError.
                        tmp = programmator.ReadMemory(SECTOR_NO_PHYSICAL, SECTOR_NO_RANGE);
                    }
                    catch (System.IO.IOException ex)
                    {
                        SendDebugMessage(new DebugMessageParam(this.ToString(), ex.Message));
                        writeError();
                        return;
                    }
                    //проверка на идентичность данных
                    try
                    {
                        // Every byte of data is compared with the read-back, so data may be
                        // shorter than the read range. A read-back shorter than data throws inside
                        // the loop, and the catch below reports that through writeError.
                        for (int j = 0; j < data.Length; j++)
                        {
                            if (data[j] != tmp[j])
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
                }
            }
            // Access is closed and power switched off before the final Stop check, so a break
            // detected here still follows a full power-down; breakAction then powers off once
            // more.
            if (!programmator.CloseAccessToMemory())
            {
                writeError();
                return;
            }
            if (!programmator.Power_OFF())
            {
                writeError();
                return;
            }
            if (!isRunningFlag)
            {
                breakAction();
                return;
            }
            // IC_WRITTING_DONE is raised only after both passes matched and the device was powered
            // off.
            isRunningFlag = false;
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_WRITTING_DONE));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "writeICMemory=OK"));
        }

        /// <summary>
        /// Common failure exit for writes: it reports IC_WRITTING_FAIL, clears the flag so a new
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
        /// Очистка выполняется блоками (стирание сектором CMD=0xD8, стирание всех секторов CMD=0x60)
        /// </summary>
        /// <param name="area"></param>
        void eraseICMemory(MemoryArea area)
        {
            // Runs power on, ID check and unprotect, then two passes of write enable, erase with
            // status read-back, opening access and a blank check, then power off. ALL uses the
            // single-byte chip erase; a single sector uses the sector erase opcode with an address
            // inside that sector.
            SendDebugMessage(new DebugMessageParam(this.ToString(), "eraseICMemory=?"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_ERASE_START));
            isRunningFlag = true;

            if (!programmator.Power_ON())
            {
                eraseError();
                return;
            }
            if (!checkICid())
            {
                eraseError();
                return;
            }
            if (!unprotectSector(area))
            {
                eraseError();
                return;
            }
            byte[] rxdata = new byte[] { };
            // This status-read frame is passed together with the erase frame to the two-frame
            // sendSPI overload, and the last received byte is then tested for RDY_BSY.
            byte[] status_cmd = Command.GetSerialized(Command.CMD_READ_STATUS_REGISTER, 2);
            byte[] erase_cmd = null;
            int SECTOR_NO_PHYSICAL = 0x0800;
            int SECTOR_NO_RANGE = 256;
            switch (area)
            {
                case MemoryArea.ALL:
                    erase_cmd = Command.GetSerialized(Command.CMD_CHIP_ERASE);
                    SECTOR_NO_PHYSICAL = 0x0800;
                    SECTOR_NO_RANGE = 0x0100;
                    break;
                case MemoryArea.SECTOR1:
                    erase_cmd = Command.GetSerialized(Command.CMD_SECTOR_ERASE, 0x000001u);
                    SECTOR_NO_PHYSICAL = 0x0800;
                    SECTOR_NO_RANGE = 0x0080;
                    break;
                case MemoryArea.SECTOR2:
                    erase_cmd = Command.GetSerialized(Command.CMD_SECTOR_ERASE, 0x010001u);
                    SECTOR_NO_PHYSICAL = 0x0880;
                    SECTOR_NO_RANGE = 0x0080;
                    break;
                // Any other area value falls back to chip erase, while start and count keep their
                // ALL-sized defaults.
                default:
                    erase_cmd = Command.GetSerialized(Command.CMD_CHIP_ERASE);
                    break;
            }
            const int SECTOR_COUNT = (2);
            for (int i = 0; i < SECTOR_COUNT; i++) //Цикл обнуления. Для правильного двойного считывания последний сектор нужно перестирать, для этого outer-loop на 2 стирания
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("Erasing i={0}", i)));
                if (!isRunningFlag)
                {
                    breakAction();
                    return;
                }
                // Write enable is sent and confirmed (WEL HI) before each of the two erase
                // commands; a failure here or in the erase transfer ends with eraseError.
                if (!writeEnable())
                {
                    eraseError();
                    return;
                }
                if (!programmator.sendSPI(erase_cmd, status_cmd, 0x64, ref rxdata))
                {
                    eraseError();
                    return;
                }
                // The erase counts as accepted only if RDY_BSY in the last received byte is HI;
                // LOW ends with eraseError.
                StatusReg.BitState readystate = getStatusBit(rxdata[rxdata.Length - 1], StatusReg.Bit.RDY_BSY);
                if (readystate != StatusReg.BitState.HI)
                {
                    eraseError();
                    return;
                }

                // Access is opened on every pass before the blank check reads memory back.
                if (!programmator.OpenAccessToMemory())
                {
                    eraseError();
                    return;
                }

                byte[] tmp;
                try
                {
                    tmp = programmator.ReadMemory(SECTOR_NO_PHYSICAL, SECTOR_NO_RANGE);
                }
                catch (System.IO.IOException ex)
                {
                    SendDebugMessage(new DebugMessageParam(this.ToString(), ex.Message));
                    eraseError();
                    return;
                }
                try
                {
                    // The blank check covers SECTOR_NO_RANGE * 512 bytes: 0x100 × 512 = 131072
                    // (TOTAL_MEMORY_SIZE) for ALL and 0x80 × 512 = 65536 (MEMORY_SECTOR_SIZE) for
                    // one sector. Every byte must be 0xFF, and a shorter read-back throws inside
                    // the loop and is caught as eraseError.
                    const byte ERASE_BYTE = (0xFF);
                    for (int j = 0; j < (SECTOR_NO_RANGE * 512); j++)
                    {
                        if (tmp[j] != ERASE_BYTE)
                        {
                            SendDebugMessage(new DebugMessageParam(this.ToString(), String.Format("tmp[{0}] != 0xFF", j)));
                            eraseError();
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    eraseError();
                    return;

                }
            }
            // As in writeICMemory, power goes off before the final Stop check, and IC_ERASE_DONE
            // follows only if the flag is still set.
            if (!programmator.Power_OFF())
            {
                eraseError();
                return;
            }
            if (!isRunningFlag)
            {
                breakAction();
                return;
            }
            isRunningFlag = false;
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_ERASE_DONE));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "eraseICMemory=OK"));

        }

        /// <summary>
        /// Failure exit for erases: it reports IC_ERASE_FAIL, clears the flag and powers off
        /// without checking the result.
        /// </summary>
        void eraseError()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "eraseICMemory=FAIL"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_ERASE_FAIL));
            isRunningFlag = false;
            programmator.Power_OFF();
        }

        /// <summary>
        /// Shared by readICMemory and verifyICMemory: it powers on, checks the ID, unprotects,
        /// opens access and reads the chosen range. It returns false at the first failed step
        /// without raising events or powering off, so each caller handles failure itself. On
        /// success the device stays powered and data holds the read-back; on failure data is left
        /// unchanged.
        /// </summary>
        bool read(MemoryArea area, ref byte[] data)
        {
            if (!programmator.Power_ON())
            {
                return false;
            }
            if (!checkICid())
            {
                return false;
            }
            if (!unprotectSector(area))
            {
                return false;
            }
            // Uses the same start and count table as writing and erasing, so reads cover exactly
            // the range those operations wrote or checked.
            int SECTOR_COUNT_PHYSICAL = 0x0800;
            int SECTOR_NO_RANGE = 0x0100;
            switch (area)
            {
                case MemoryArea.ALL:
                    SECTOR_COUNT_PHYSICAL = 0x0800;
                    SECTOR_NO_RANGE = 0x0100;
                    break;
                case MemoryArea.SECTOR1:
                    SECTOR_COUNT_PHYSICAL = 0x0800;
                    SECTOR_NO_RANGE = 0x0080;
                    break;
                case MemoryArea.SECTOR2:
                    SECTOR_COUNT_PHYSICAL = 0x0880;
                    SECTOR_NO_RANGE = 0x0080;
                    break;
            }
            if (!programmator.OpenAccessToMemory())
            {
                return false;
            }
            try
            {
                // data is assigned only after ReadMemory returns, and only an IOException is
                // turned into false.
                byte[] p = programmator.ReadMemory(SECTOR_COUNT_PHYSICAL, SECTOR_NO_RANGE);
                data = p;
                return true;
            }
            catch (System.IO.IOException ex)
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), ex.Message));
                return false;
            }
        }
        /// <summary>
        /// Чтение указанных областей памяти
        /// </summary>
        /// <param name="area"></param>
        void readICMemory(MemoryArea area)
        {
            // The read happens first; Stop is checked only once, afterwards, and a break at that
            // point reports BREAK_DONE and discards the data.
            SendDebugMessage(new DebugMessageParam(this.ToString(), "readICMemory=?"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_READING_START));
            isRunningFlag = true;
            byte[] data = new byte[] { };
            if (!read(area, ref data))
            {
                readError();
                return;
            }
            else
            {
                if (!isRunningFlag)
                {
                    breakAction();
                    return;
                }
                // A power-off failure after a good read is reported as IC_READING_FAIL, and the
                // data is not delivered.
                if (!programmator.Power_OFF())
                {
                    readError();
                    return;
                }
                isRunningFlag = false;
                // IC_READING_DONE carries the read-back array to MessageEvent handlers.
                makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_READING_DONE, data));
                SendDebugMessage(new DebugMessageParam(this.ToString(), "readICMemory=OK"));
            }
        }

        /// <summary>
        /// Failure exit for reads: it reports IC_READING_FAIL, clears the flag and powers off.
        /// </summary>
        void readError()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "readICMemory=FAIL"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_READING_FAIL));
            isRunningFlag = false;
            programmator.Power_OFF();
        }
        /// <summary>
        /// Сверка указанных областей памяти и отправленных данных
        /// </summary>
        /// <param name="area"></param>
        /// <param name="sampledata"></param>
        void verifyICMemory(MemoryArea area, byte[] sampledata)
        {
            // The sample length is checked before any hardware access: ALL needs 131072 bytes, and
            // SECTOR1 or SECTOR2 need 65536. The device read must then have the same length,
            // otherwise verifyError follows.
            SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=?"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_VERIFY_START));
            isRunningFlag = true;
            int exp_sampledata_size = TOTAL_MEMORY_SIZE;

            switch (area)
            {
                case MemoryArea.ALL:
                    exp_sampledata_size = TOTAL_MEMORY_SIZE; //total sectors size in bytes
                    break;
                case MemoryArea.SECTOR1:
                    exp_sampledata_size = MEMORY_SECTOR_SIZE;
                    break;
                case MemoryArea.SECTOR2:
                    exp_sampledata_size = MEMORY_SECTOR_SIZE;
                    break;
            }
            if (sampledata.Length != exp_sampledata_size)
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=FAIL (sampledata.Length != exp_sampledata_size)"));
                verifyError();
                return;
            }
            byte[] rxdata = new byte[] { };
            if (!read(area, ref rxdata))
            {
                verifyError();
                return;
            }
            if (rxdata.Length != exp_sampledata_size)
            {
                SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=FAIL (rxdata.Length != exp_sampledata_size)"));
                verifyError();
                return;
            }
            // Every differing byte is collected as VerifyError(i, sampledata[i], rxdata[i])
            // instead of stopping at the first, and an empty list in IC_VERIFY_DONE means the area
            // matched. Example: sample {0x12, 0xFF} against read {0x12, 0x00} yields one entry for
            // index 1 with 0xFF and 0x00.
            List<VerifyError> verifyerr = new List<VerifyError>();
            for (int i = 0; i < sampledata.Length; i++)
            {
                if (rxdata[i] != sampledata[i])
                {
                    verifyerr.Add(new VerifyError(i, sampledata[i], rxdata[i]));
                }
            }
            // Unlike write and erase, verify does not consult isRunningFlag once started, so Stop
            // does not turn it into BREAK_DONE.
            if (!programmator.Power_OFF())
            {
                verifyError();
                return;
            }
            isRunningFlag = false;
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_VERIFY_DONE, verifyerr));
            SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=OK"));
        }
        /// <summary>
        /// Failure exit for verification: it reports IC_VERIFY_FAIL, clears the flag and powers
        /// off.
        /// </summary>
        void verifyError()
        {
            SendDebugMessage(new DebugMessageParam(this.ToString(), "verifyICMemory=FAIL"));
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.IC_VERIFY_FAIL));
            isRunningFlag = false;
            programmator.Power_OFF();
        }
        /// <summary>
        /// Reports BREAK_DONE and powers off. It is reached only after Stop cleared isRunningFlag
        /// and leaves the flag false, so a new operation may start.
        /// </summary>
        void breakAction()
        {
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.BREAK_DONE));
            programmator.Power_OFF();

        }
        void makeMessageEvent(MessageEventParams param)
        {
            if (MessageEvent != null)
                MessageEvent(param);
        }
        /// <summary>
        /// Volatile so that the worker thread sees Stop's write from another thread at its next
        /// check. The public entry points set it true before starting their thread, and every
        /// success path and error helper clears it; while it is true, further Write, Erase, Read or
        /// Verify calls return without doing anything.
        /// </summary>
        volatile bool isRunningFlag = false;
        /// <summary>
        /// Returns immediately and the outcome arrives through MessageEvent. The worker uses the
        /// data array passed in, not a copy, so the caller should leave it unchanged until the
        /// operation finishes.
        /// </summary>
        public void Write(MemoryArea area, byte[] data)
        {
            if (isRunningFlag)
                return;
            isRunningFlag = true;
            // IsBackground lets the process exit without waiting for an unfinished operation.
            new System.Threading.Thread
            (new System.Threading.ThreadStart
            ( () =>
            {
                writeICMemory(area, data);
            }
            )
            ) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Same start pattern as Write; the result arrives as IC_ERASE_DONE, IC_ERASE_FAIL or
        /// BREAK_DONE.
        /// </summary>
        public void Erase(MemoryArea area)
        {
            if (isRunningFlag)
                return;
            isRunningFlag = true;
            new System.Threading.Thread
            (new System.Threading.ThreadStart
            (() =>
            {
                eraseICMemory(area);
            }
            )
            ) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Same start pattern as Write; on success the read-back arrives with IC_READING_DONE.
        /// </summary>
        public void Read(MemoryArea area)
        {
            if (isRunningFlag)
                return;
            isRunningFlag = true;
            new System.Threading.Thread
            (new System.Threading.ThreadStart
            (() =>
            {
                readICMemory(area);
            }
            )
            )
            { IsBackground = true }.Start();
        }
        /// <summary>
        /// sampledata must match the area size (131072 bytes for ALL, 65536 for one sector), or the
        /// worker reports IC_VERIFY_FAIL before touching the device.
        /// </summary>
        public void Verify(MemoryArea area, byte[] sampledata)
        {
            if (isRunningFlag)
                return;
            isRunningFlag = true;
            new System.Threading.Thread
            (new System.Threading.ThreadStart
            (() =>
            {
                verifyICMemory(area, sampledata);
            }
            )
            ) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Only clears the flag and announces START_BREAK, even when nothing is running. The worker
        /// notices at its next checkpoint and raises BREAK_DONE, or finishes normally if it reaches
        /// no further checkpoint.
        /// </summary>
        public void Stop()
        {
            isRunningFlag = false;
            makeMessageEvent(new MessageEventParams(MessageEventParams.Codes.START_BREAK));
        }
    }
}
