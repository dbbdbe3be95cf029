namespace ProgMemory.VELLARA.Model.Hardware
{
    /// <summary>
    /// Контракт: программатор для 1636РР15
    /// </summary>
    public interface IProgrammator
    {
        /// <summary>
        /// Both flags are read-only here; through this interface they change only via Open/Close
        /// and PowerOn/PowerOff.
        /// </summary>
        bool IsConnected { get; }
        bool IsPowerOn { get; }

        // Подключение
        void Open();
        /// <summary>
        /// Close and PowerOff are separate members; closing the connection is not declared to
        /// switch power off.
        /// </summary>
        void Close();

        // Питание
        void PowerOn();
        void PowerOff();

        // ===== Протокол исполнительного устройства =====

        /// <summary>
        /// Передать данные в соответствии с протоколом программатора (4 байта)
        /// </summary>
        /// <param name="txData"></param>
        /// <returns></returns>
        byte[] SpiTransfer(byte[] txData,
            [System.Runtime.CompilerServices.CallerMemberName] string caller = null);

        /// <summary>
        /// Установить состояние сигнала OE
        /// </summary>
        /// <param name="active"></param>
        void SetOe(bool active);

        /// <summary>
        /// Установить состояние сигнала RST
        /// </summary>
        /// <param name="active"></param>
        void SetRst(bool active);

        // ===== Синхронизация =====

        /// <summary>
        /// Мигнуть светодиодом программы
        /// </summary>
        /// <param name="times"></param>
        /// <param name="intervalMs"></param>
        void BlinkPrgLed(int times = 3, int intervalMs = 150);

        /// <summary>
        /// Проверить ошибку UCC OUT
        /// </summary>
        /// <returns></returns>
        bool IsUccOutError();

        /// <summary>
        /// Проверить ошибку UCC INP
        /// </summary>
        /// <returns></returns>
        bool IsUccInpError();

        event System.EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        /// <summary>
        /// Uses plain EventHandler, so handlers get EventArgs with no connection data, unlike
        /// DeviceConnected.
        /// </summary>
        event System.EventHandler DeviceDisconnected;
    }
}
