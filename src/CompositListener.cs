using SharpAdbClient;
using evritra.mivenor.service.common.log;
using evritra.mivenor.service.framework.services.Device;

namespace evritra.mivenor.service.framework.devicemgt
{
    public class CompositListener : ICompositListener
    {
        public void OnConnect(string serial, DeviceData device, ConnectionSourceFlag flag)
        {
            Device.Instance.ConnectSource = flag;
            Device.Instance.AndroidDevice.ModelName = device.Model;
            LogHelper.LogInstance.Info<CompositListener>($"Device connected [Serial:{serial}] [Model:{device.Model}] [Source:{flag}]");
        }

        /// <summary>
        /// Forgets the stored ID of that phone, so it is connected again when it comes back.
        /// </summary>
        public void OnDisconnect(string serial)
        {
            if (serial == Device.Instance.ID)
            {
                Device.Instance.ID = string.Empty;
            }
            LogHelper.LogInstance.Info<CompositListener>($"Device disconnected [Serial:{serial}]");
        }

        public void OnUnauthorized(string serial, DeviceData device)
        {
            LogHelper.LogInstance.Info<CompositListener>($"Device unauthorized [Serial:{serial}] [Model:{device.Model}]");
        }
    }
}
