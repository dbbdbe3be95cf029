/*
 * Adapts an Ft232DeviceModel to IProgrammator. Almost every member forwards straight to the
 * device, and the device's two connection events are re-raised from this object. SpiTransfer also
 * writes a SpiLogger TX entry before each device transfer and an RX entry after it.
 */
using System;
using System.Runtime.CompilerServices;

namespace ProgMemory.VELLARA.Model.Hardware
{
    public class ProgrammatorNORRORIO2306 : IProgrammator, IDisposable
    {
        private readonly Ft232DeviceModel _device;

        public ProgrammatorNORRORIO2306()
        {
            _device = new Ft232DeviceModel();
            // The lambdas read the event field at raise time, so handlers added after construction
            // are still reached. They pass on the device's sender unchanged.
            _device.DeviceConnected += (s, e) => DeviceConnected?.Invoke(s, e);
            _device.DeviceDisconnected += (s, e) => DeviceDisconnected?.Invoke(s, e);
        }

        public ProgrammatorNORRORIO2306(Ft232DeviceModel device)
        {
            // The injected device is used as given, and the same forwarding handlers are attached
            // as in the parameterless constructor.
            _device = device;
            _device.DeviceConnected += (s, e) => DeviceConnected?.Invoke(s, e);
            _device.DeviceDisconnected += (s, e) => DeviceDisconnected?.Invoke(s, e);
        }

        public bool IsConnected => _device.IsConnected;
        public bool IsPowerOn => _device.IsPowerOn;

        public event EventHandler<DeviceConnectedEventArgs> DeviceConnected;
        public event EventHandler DeviceDisconnected;

        public void Open() => _device.CheckDeviceState();
        /// <summary>
        /// Close and Dispose both dispose the same device.
        /// </summary>
        public void Close() => _device.Dispose();

        public void PowerOn() => _device.PowerOn();
        public void PowerOff() => _device.PowerOff();

        /// <summary>
        /// If the caller argument is omitted, CallerMemberName supplies the calling member's name.
        /// The TX entry is written before the device call, so it still appears if the transfer
        /// throws, but no RX entry does.
        /// </summary>
        public byte[] SpiTransfer(byte[] txData, [CallerMemberName] string caller = null)
        {
            SpiLogger.LogTx(txData, caller);
            byte[] rxData = _device.SpiTransfer(txData);
            SpiLogger.LogRx(rxData, txData, caller);
            return rxData;
        }

        public void SetRst(bool active) => _device.SetRst(active);
        public void SetOe(bool active) => _device.SetOe(active);

        public void BlinkPrgLed(int times = 3, int intervalMs = 150)
            => _device.BlinkPrgLed(times, intervalMs);

        public bool IsUccOutError() => _device.IsUccOutError();
        public bool IsUccInpError() => _device.IsUccInpError();

        public void Dispose()
        {
            _device.Dispose();
        }
    }
}
