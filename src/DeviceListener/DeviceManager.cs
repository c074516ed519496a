using System;
using SharpAdbClient;

namespace evritra.mivenor.service.framework.DeviceListener
{
    public class DeviceArgs
    {
        public object Data { get; set; }
    }

    /// <summary>
    /// Watches adb's device list and reports each device that appears or changes state, and each
    /// one that leaves as Offline.
    /// </summary>
    public class DeviceManager
    {
        public static DeviceManager Instance { get; } = new DeviceManager();

        public event EventHandler<object> AdbDeviceStatusChanged;

        public void Start()
        {
            DeviceMonitor monitor = new DeviceMonitor();
            monitor.DeviceConnected += (sender, e) => Raise(e.Device);
            monitor.DeviceChanged += (sender, e) => Raise(e.Device);
            monitor.DeviceDisconnected += (sender, e) =>
            {
                e.Device.State = DeviceState.Offline;
                Raise(e.Device);
            };
            monitor.Start();
        }

        void Raise(DeviceData device)
        {
            AdbDeviceStatusChanged?.Invoke(this, new DeviceArgs { Data = device });
        }
    }
}
