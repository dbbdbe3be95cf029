namespace ProgMemory.Common.USB
{
    /// <summary>
    /// Получает уведомление о подключении/отключении USB-устройства (WindowService.WndProc)
    /// </summary>
    public interface IUsbListener
    {
        /// <summary>
        /// Called for every device change; the device is not identified.
        /// </summary>
        void onUsbDeviceChanged();
    }
}
