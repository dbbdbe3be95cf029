/*
 * Drives a USB FTDI FT232H bridge in MPSSE mode to switch a target's supply, read its fault
 * inputs, toggle a reset line and run SPI transfers. A caller polls CheckDeviceState. When a
 * device appears, it reads descriptor and EEPROM strings through a short-lived handle, opens a
 * persistent handle, sets up MPSSE and raises DeviceConnected. When the device vanishes, it closes
 * that handle and raises DeviceDisconnected. Each port change resends a whole byte from a cached
 * copy, and public operations do nothing or report a fault until MPSSE setup has succeeded.
 */
using FTD2XX_NET;
using System;
using System.Threading;
using static FTD2XX_NET.FTDI;

namespace ProgMemory.VELLARA.Model
{
    public class Ft232DeviceModel : IDisposable
    {
        #region Константы

        /// <summary>
        /// In each DIR byte a 1 marks an output, so ACBUS drives only bits 1 and 6 and ADBUS drives
        /// bits 0, 1, 3 and 5.
        /// </summary>
        private const byte
            // ACBUS — порт C
            ACBUS1_OE_SPI = 0x02,   // 0 = OE_SPI неактивен (MDIO=1124..., или MOSI ПЗУ)
            ACBUS2_UCC_INP_ERR = 0x04,   // вход: 0 = в норме, 1 = ошибка (КЗ, U < 3.135 B)
            ACBUS5_UCC_OUT_ERR = 0x20,   // вход: 1 = в норме, 0 = ошибка (КЗ, U < 4.5 B)
            ACBUS6_UCC_OUT_ON = 0x40,   // выход: 1 = +4.5-5.5B ВКЛ; 0 = выкл

            ACBUS_DIR = 0b0100_0010, // уст. входы: PC2, PC5; остальные — выходы
            ACBUS_INIT = 0b0100_0000, // LED выкл (по умолчанию), OE_SPI = 0, остальное 0

            // ADBUS — порт D (только младшие 6 бит)
            ADBUS0_TCK = 0x01,   // TCK (ДУ: VELLARA=SCLK / NORRORIO2306=SCK)
            ADBUS1_TDI = 0x02,   // TDI (ДУ: VELLARA=MOSI / NORRORIO2306=SDI)
            ADBUS2_TDO = 0x04,   // TDO (ДУ: VELLARA=MISO / NORRORIO2306=SDO)
            ADBUS3_TMS = 0x08,   // TMS (ДУ: VELLARA=CSSPI / NORRORIO2306=SSEL)
            ADBUS5_RST = 0x20,   // выход: 1 = линия сброса активна (зависит от кода)

            ADBUS_DIR = 0b0010_1011, // уст. входы: PD2; выходы: PD0, PD1, PD3, PD5
            ADBUS_INIT = 0b0010_1000; // линия сброса OFF, SPI выкл

        // ── MPSSE-команды ──────────────────────────────────────────
        private const byte
            CMD_SET_LOW_BYTE = 0x80,
            CMD_GET_LOW_BYTE = 0x81,
            CMD_SET_HIGH_BYTE = 0x82,
            CMD_GET_HIGH_BYTE = 0x83,
            CMD_LOOPBACK_OFF = 0x85,
            CMD_SET_CLK_DIV = 0x86,
            CMD_DIS_DIV_BY5 = 0x8A,
            CMD_SPI_RW_MSB = 0x31; // SPI-транзакция MSB first (PD1→PD2)

        private const byte
            CLK_DIV_L = 0x01,  // LOW  байт 0x0001 → SCL ≈ 3 МГц
            CLK_DIV_H = 0x00;  // HIGH байт

        private const uint FT_PURGE_RX_TX = 3;

        #endregion

        #region Приватные поля

        /// <summary>
        /// Cached last byte written to each port; the set-byte commands replace all pins at once,
        /// so single-bit changes edit this copy and resend it.
        /// </summary>
        private byte
            _acbusOut = ACBUS_INIT,
            _adbusOut = ADBUS_INIT;

        private FTDI _ftdi;
        private bool _isConnected;
        private bool _isMpsseReady;
        private bool _disposed;

        #endregion

        #region События

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler DeviceDisconnected;

        #endregion

        #region Публичные свойства

        public bool IsConnected => _isConnected;
        public bool IsPowerOn { get; private set; }

        #endregion

        #region Мониторинг подключения

        /// <summary>
        /// Acts only on a change between the device count and _isConnected: count 0→1 while
        /// disconnected takes the connect path, 1→0 while connected takes the disconnect path,
        /// anything else does nothing.
        /// </summary>
        public void CheckDeviceState()
        {
            try
            {
                var probe = new FTDI();
                uint count = 0;
                FT_STATUS st = probe.GetNumberOfDevices(ref count);
                probe.Close();

                // A failed count is treated as no news, not as a disconnect.
                if (st != FT_STATUS.FT_OK) return;

                bool isPresent = count > 0;

                if (isPresent && !_isConnected)
                {
                    _isConnected = true;
                    // ReadDeviceInfo opens index 0 with its own handle and closes it in finally,
                    // before InitializeMpsse opens index 0 again.
                    var info = ReadDeviceInfo();
                    InitializeMpsse();
                    // Reverting the flag lets the next poll see a present but disconnected device
                    // and retry the whole setup.
                    if (!_isMpsseReady) { _isConnected = false; return; }
                    DeviceConnected?.Invoke(this, info);
                }
                else if (!isPresent && _isConnected)
                {
                    _isConnected = false;
                    IsPowerOn = false;
                    CloseFtdi();
                    DeviceDisconnected?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception) { /* устройство временно недоступно — ждём следующего цикла */ }
        }

        /// <summary>
        /// Type and ID come from list entry 0, and strings come from the FT232H EEPROM; any step
        /// that fails leaves its fields at their defaults instead of aborting.
        /// </summary>
        private DeviceConnectedEventArgs ReadDeviceInfo()
        {
            var infoArgs = new DeviceConnectedEventArgs();
            var probe = new FTDI();
            try
            {
                uint listCount = 0;

                if (probe.GetNumberOfDevices(ref listCount) == FT_STATUS.FT_OK && listCount > 0)
                {
                    var list = new FT_DEVICE_INFO_NODE[listCount];
                    if (probe.GetDeviceList(list) == FT_STATUS.FT_OK)
                    {
                        infoArgs.Type = list[0].Type;
                        infoArgs.Id = list[0].ID;
                    }
                }

                if (probe.OpenByIndex(0) == FT_STATUS.FT_OK)
                {
                    var eeprom = new FT232H_EEPROM_STRUCTURE();
                    var st     = probe.ReadFT232HEEPROM(eeprom);

                    if (st == FT_STATUS.FT_OK)
                    {

                        infoArgs.Description  = eeprom.Description;
                        infoArgs.SerialNumber = eeprom.SerialNumber;
                        infoArgs.Manufacturer = eeprom.Manufacturer;
                        Console.WriteLine($"Данные успешно прочитаны из EEPROM!");
                    }
                    else
                    {
                        Console.WriteLine($"Ошибка чтения EEPROM. Статус: {st}");
                    }
                }
            }
            catch { /* не удалось прочитать данные */ }
            finally { probe.Close(); }
            return infoArgs;
        }

        #endregion

        #region Инициализация MPSSE

        /// <summary>
        /// Any CheckFt failure or other exception lands in the catch, which closes the handle and
        /// leaves _isMpsseReady false; the final batch writes cached port values with their DIR
        /// bytes so pins become outputs already at their initial levels.
        /// </summary>
        private void InitializeMpsse()
        {
            try
            {
                _ftdi = new FTDI();

                CheckFt(_ftdi.OpenByIndex(0), "OpenByIndex");
                _ftdi.ResetDevice();
                _ftdi.Purge(FT_PURGE_RX_TX);
                _ftdi.SetTimeouts(3000, 3000);
                _ftdi.SetLatency(2);   // 2 мс, обязательно для MPSSE

                // Порядок важен: смена режима ДО записи команд
                CheckFt(_ftdi.SetBitMode(0x00, 0x00), "Reset mode");
                // Mode 0x00 resets the bit-mode engine and 0x02 selects MPSSE; the pauses let the
                // chip switch before commands arrive.
                Thread.Sleep(20);
                CheckFt(_ftdi.SetBitMode(0x00, 0x02), "MPSSE mode");
                Thread.Sleep(20);

                SyncMpsse();

                MpsseWrite(new byte[] {
                    CMD_LOOPBACK_OFF,                        // отключить loopback TDI>>TDO (обязательно)
                    CMD_DIS_DIV_BY5,                         // отключить делитель /5 (обязательно для 3-5 МГц)
                    CMD_SET_CLK_DIV, CLK_DIV_L, CLK_DIV_H,  // SCL ≈ 3 МГц
                    CMD_SET_HIGH_BYTE, _acbusOut, ACBUS_DIR,
                    CMD_SET_LOW_BYTE, _adbusOut, ADBUS_DIR
                });

                _isMpsseReady = true;
            }
            catch (Exception)
            {
                CloseFtdi();
            }
        }

        /// <summary>
        /// Sends 0xAA, an opcode the MPSSE does not recognise and answers with an error reply.
        /// Whatever has arrived after 20 ms is discarded and both buffers are purged, so later
        /// reads in ReadAcbus and SpiTransfer are not offset by stale bytes.
        /// </summary>
        private void SyncMpsse()
        {
            _ftdi.Purge(FT_PURGE_RX_TX);
            MpsseWrite(new byte[] { 0xAA });
            Thread.Sleep(20);
            uint avail = 0;
            _ftdi.GetRxBytesAvailable(ref avail);
            if (avail > 0)
            {
                byte[] dummy = new byte[avail];
                uint r = 0;
                _ftdi.Read(dummy, avail, ref r);
            }
            _ftdi.Purge(FT_PURGE_RX_TX);
        }
        #endregion

        #region Управление питанием

        /// <summary>
        /// Writes ACBUS as exactly 0x02, bit 1 high and bit 6 low, replacing the cached bits
        /// instead of merging with them.
        /// </summary>
        public void PowerOn()
        {
            if (!_isMpsseReady) return;
            SetAcbusOut(ACBUS1_OE_SPI);
            IsPowerOn = true;
        }

        public void PowerOff()
        {
            if (!_isMpsseReady) return;
            SetAcbusOut(ACBUS6_UCC_OUT_ON);
            IsPowerOn = false;
        }

        public void SetOe(bool active)
        {
            if (!_isMpsseReady) return;

            byte value = active
                ? (byte)(_acbusOut | ACBUS1_OE_SPI)
                : (byte)(_acbusOut & ~ACBUS1_OE_SPI);
            SetAcbusOut(value);
        }

        /// <summary>true при обнаружении короткого замыкания по каналу +4.5-5.5B.</summary>
        public bool IsUccOutError()
        {
            // Bit 5 low means fault. If ReadAcbus gets no byte it returns 0xFF, whose bit 5 is
            // set, so no fault is reported then; IsUccInpError treats the same 0xFF as a fault.
            if (!_isMpsseReady) return true;
            return (ReadAcbus() & ACBUS5_UCC_OUT_ERR) == 0;
        }

        /// <summary>true при обнаружении короткого замыкания по каналу +3.3B.</summary>
        public bool IsUccInpError()
        {
            if (!_isMpsseReady) return true;
            return (ReadAcbus() & ACBUS2_UCC_INP_ERR) != 0;
        }

        // ── Внутренние хелперы порта C ─────────────────────────────

        private void SetAcbusOut(byte value)
        {
            // Masking drops input bits: 0xFF & 0x42 = 0x42, so only bits 1 and 6 are ever stored
            // or sent.
            _acbusOut = (byte)(value & ACBUS_DIR);
            MpsseWrite(new byte[] { CMD_SET_HIGH_BYTE, _acbusOut, ACBUS_DIR });
        }

        private byte ReadAcbus()
        {
            MpsseWrite(new byte[] { CMD_GET_HIGH_BYTE });
            byte[] buf = new byte[1];
            uint read = 0;
            _ftdi.Read(buf, 1, ref read);
            return read == 1 ? buf[0] : (byte)0xFF;
        }

        #endregion

        #region Управление порта D (SPI + сброс)

        // Только младшие 6 бит порта D
        private void SetAdbusOut(byte value)
        {
            _adbusOut = (byte)(value & ADBUS_DIR);
            MpsseWrite(new byte[] { CMD_SET_LOW_BYTE, _adbusOut, ADBUS_DIR });
        }

        /// <summary>
        /// Pulses ACBUS bit 6 times times, blocking 2 × intervalMs per pulse (0.9 s with defaults).
        /// Then it applies the PowerOn pattern if IsPowerOn was true, else the PowerOff pattern;
        /// IsPowerOn itself is untouched.
        /// </summary>
        public void BlinkPrgLed(int times = 3, int intervalMs = 150)
        {
            if (!_isMpsseReady) return;
            bool wasOn = IsPowerOn;

            for (int i = 0; i < times; i++)
            {
                SetAcbusOut((byte)(_acbusOut | ACBUS6_UCC_OUT_ON));
                Thread.Sleep(intervalMs);
                SetAcbusOut((byte)(_acbusOut & ~ACBUS6_UCC_OUT_ON));
                Thread.Sleep(intervalMs);
            }

            // Восстановить по фактическому состоянию UCC, не реле
            if (wasOn)
                SetAcbusOut((byte)((_acbusOut & ~ACBUS6_UCC_OUT_ON) | ACBUS1_OE_SPI));
            else
                SetAcbusOut(ACBUS6_UCC_OUT_ON);  // выключить, LED выкл
        }

        // ── ADBUS5_RST: сброс процессора ────────────────────────────
        public void SetRst(bool active)
        {
            // Only bit 5 changes; the other ADBUS bits keep their cached levels.
            if (!_isMpsseReady) return;
            byte value = active
                ? (byte)(_adbusOut & ~ADBUS5_RST)   // активная низка → сброс ВКЛ
                : (byte)(_adbusOut | ADBUS5_RST);   // → отпускаем
            SetAdbusOut(value);
        }

        /// <summary>
        /// Pulls PD3 low, clocks n bytes out while n are clocked in, raises PD3, and only then
        /// reads. The MPSSE holds the input bytes in its read buffer, so they are still returned
        /// after deselect.
        /// </summary>
        public byte[] SpiTransfer(byte[] txData)
        {
            if (!_isMpsseReady || txData == null || txData.Length == 0)
                return Array.Empty<byte>();

            int n = txData.Length;
            // The command takes length minus one, low byte first: n = 300 gives 299 = 0x012B, so
            // lo = 0x2B and hi = 0x01; n = 1 gives 0x0000.
            byte lo = (byte)((n - 1) & 0xFF);
            byte hi = (byte)(((n - 1) >> 8) & 0xFF);

            // ── Выбор ПЗУ ────────────────────────────────────────────
            // SOE_CSROMn = PD3: 0 = выбрано, 1 = не выбрано.
            // CMD 0x31 управляет только TMS (TCK idle=1 всегда).
            // Перед транзакцией: PD3 = 0 (CS активен)
            // После транзакции:  PD3 = 1 (CS деактивирован)
            SetAdbusOut((byte)(_adbusOut & ~ADBUS3_TMS));   // PD3 = 0 (низкий) — выбрать

            byte[] cmdBuf = new byte[3 + n];
            cmdBuf[0] = CMD_SPI_RW_MSB;
            cmdBuf[1] = lo;
            cmdBuf[2] = hi;
            Array.Copy(txData, 0, cmdBuf, 3, n);
            MpsseWrite(cmdBuf);

            SetAdbusOut((byte)(_adbusOut | ADBUS3_TMS));    // PD3 = 1 (высокий) — отпустить

            byte[] rx = new byte[n];
            uint read = 0;
            _ftdi.Read(rx, (uint)n, ref read);
            return rx;
        }
        #endregion

        #region Вспомогательные методы

        private void MpsseWrite(byte[] data)
        {
            uint written = 0;
            _ftdi.Write(data, data.Length, ref written);
        }

        /// <summary>
        /// InitializeMpsse relies on this throw to stop setup at the first failed step, with the
        /// step name in the message.
        /// </summary>
        private static void CheckFt(FT_STATUS st, string context)
        {
            if (st != FT_STATUS.FT_OK)
                throw new Exception($"{context}: {st}");
        }

        /// <summary>
        /// If MPSSE was up, ACBUS goes back to ACBUS_INIT and the bit mode is reset before closing.
        /// Errors are swallowed, and finally clears the handle and ready flag in every case.
        /// </summary>
        private void CloseFtdi()
        {
            try
            {
                if (_ftdi != null)
                {
                    if (_isMpsseReady)
                    {
                        SetAcbusOut(ACBUS_INIT);
                        _ftdi.SetBitMode(0x00, 0x00);
                    }
                    _ftdi.Close();
                }
            }
            catch { }
            finally
            {
                _ftdi = null;
                _isMpsseReady = false;
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Repeat calls return at once; disposing raises no DeviceDisconnected and leaves
        /// IsConnected as it was.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            CloseFtdi();
            _disposed = true;
        }

        #endregion
    }

    /// <summary>
    /// Fields stay null or zero when the device list or EEPROM read failed.
    /// </summary>
    public class DeviceConnectedEventArgs : EventArgs
    {
        public string Manufacturer { get; set; }
        public string Description { get; set; }
        public string SerialNumber { get; set; }
        public FT_DEVICE Type { get; set; }
        public uint Id { get; set; }
    }
}
