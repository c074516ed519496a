using System;
using SharpAdbClient;
using evritra.mivenor.service.framework.DeviceOperator;
using evritra.mivenor.service.framework.socket;

namespace evritra.mivenor.service.framework.services.Device
{
    public enum DeviceStatus { NONE, USB_TYPE_CHANGE, USB_TYPE_CHANGE_SUCCESS, USB_TYPE_CHANGE_FAILED, BOOT_COMPLETED }

    public enum ConnectionSourceFlag { NONE, ADB_CONNECT }

    public enum TcpStatus { CONNECTED, DISCONNECTED }

    public class AndroidDevice
    {
        public string ModelName { get; set; }
    }

    public interface IMessageManager
    {
        SocketWrapper GetHeartbeatChannel();
        MessageReaderAndWriter CreateMessageReaderAndWriter();
    }

    public interface ICompositListener
    {
        void OnConnect(string serial, DeviceData device, ConnectionSourceFlag flag);
        void OnDisconnect(string serial);
        void OnUnauthorized(string serial, DeviceData device);
    }

    /// <summary>
    /// The state of the one phone the service works with, shared by every step.
    /// </summary>
    public class Device
    {
        public static Device Instance { get; } = new Device();

        public string ID { get; set; } = string.Empty;
        public string ChangeID { get; set; }
        public object AsyncLock { get; } = new object();
        public DeviceStatus CurrentStatus { get; set; }
        public ConnectionSourceFlag ConnectSource { get; set; }
        public AdbOperator DeviceOperator { get; set; }
        public IMessageManager MessageManager { get; set; }
        public IPEndPointInfo CommandServiceEndPoint { get; set; }
        public IPEndPointInfo FileServiceEndPoint { get; set; }
        public FileTransferManager FileTransferManager { get; set; }
        public AndroidDevice AndroidDevice { get; } = new AndroidDevice();

        public event Action<TcpStatus> TcpStatusChanged;
        public event Action<bool> DeviceReady;

        public void FireTcpStatusChanged(TcpStatus status)
        {
            TcpStatusChanged?.Invoke(status);
        }

        public void FireDeviceReady(bool ready)
        {
            if (ready)
            {
                CurrentStatus = DeviceStatus.BOOT_COMPLETED;
            }
            DeviceReady?.Invoke(ready);
        }
    }
}
