using System;
using System.IO;
using evritra.mivenor.service.common.log;
using evritra.mivenor.service.framework.DeviceOperator;
using evritra.mivenor.service.framework.services.Device;

namespace evritra.mivenor.service.framework.devicemgt
{
    class Program
    {
        /// <summary>
        /// Watches adb until a line (or the end) comes on standard input.
        /// </summary>
        static void Main()
        {
            string adbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb.exe");
            Device.Instance.DeviceOperator = new AdbOperator(adbPath);
            AdbConnectionMonitor monitor = new AdbConnectionMonitor(new CompositListener(), adbPath);
            Device.Instance.TcpStatusChanged += status => LogHelper.LogInstance.Info<Program>("Tcp status: " + status);
            Device.Instance.DeviceReady += ready => LogHelper.LogInstance.Info<Program>("Device ready: " + ready);
            monitor.StartMonitoring();
            Console.ReadLine();
            monitor.StopMonitoring();
        }
    }
}
