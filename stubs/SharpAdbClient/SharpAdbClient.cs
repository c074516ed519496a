/*
 * Stand-in for the SharpAdbClient NuGet package, which NuGet does not serve. It holds only the
 * members the service calls and hands every request on to the real adb server on 127.0.0.1:5037
 * through adb's host protocol (a 4-digit hex length, the request, then OKAY or FAIL).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SharpAdbClient
{
    public enum DeviceState { Offline, BootLoader, Online, Host, Recovery, NoPermissions, Sideload, Unauthorized, Authorizing, Connecting, Unknown }

    public class DeviceData
    {
        public string Serial { get; set; }
        public DeviceState State { get; set; }
        public string Model { get; set; }
    }

    public class DeviceDataEventArgs : EventArgs
    {
        public DeviceDataEventArgs(DeviceData device)
        {
            Device = device;
        }

        public DeviceData Device { get; }
    }

    public enum StartServerResult { AlreadyRunning, Started }

    public class AdbServerStatus
    {
        public bool IsRunning { get; set; }
    }

    public class AdbServer
    {
        public static AdbServer Instance { get; } = new AdbServer();

        string m_AdbPath;

        /// <summary>
        /// Runs adb start-server unless a server answers already; there is only one adb here, so
        /// restartServerIfNewer has nothing to compare.
        /// </summary>
        public StartServerResult StartServer(string adbPath, bool restartServerIfNewer)
        {
            m_AdbPath = adbPath;
            if (GetStatus().IsRunning)
            {
                return StartServerResult.AlreadyRunning;
            }
            using (Process process = Process.Start(adbPath, "start-server"))
            {
                process.WaitForExit();
            }
            return StartServerResult.Started;
        }

        public AdbServerStatus GetStatus()
        {
            try
            {
                using (AdbClient.Open("host:version"))
                {
                    return new AdbServerStatus { IsRunning = true };
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException)
            {
                return new AdbServerStatus { IsRunning = false };
            }
        }

        public void RestartServer()
        {
            try
            {
                AdbClient.Instance.KillAdb();
            }
            catch (SocketException)
            {
            }
            StartServer(m_AdbPath, true);
        }
    }

    public interface IAdbClient
    {
        void KillAdb();
    }

    public class AdbClient : IAdbClient
    {
        public static IAdbClient Instance { get; } = new AdbClient();

        public void KillAdb()
        {
            using (Open("host:kill"))
            {
            }
        }

        /// <summary>
        /// Sends one host request and returns the connection once the server answers OKAY.
        /// </summary>
        internal static TcpClient Open(string request)
        {
            TcpClient client = new TcpClient("127.0.0.1", 5037);
            NetworkStream stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes(request.Length.ToString("x4") + request));
            if (Read(stream, 4) != "OKAY")
            {
                string reason = ReadMessage(stream);
                client.Dispose();
                throw new IOException("adb refused " + request + ": " + reason);
            }
            return client;
        }

        internal static string ReadMessage(Stream stream)
        {
            return Read(stream, Convert.ToInt32(Read(stream, 4), 16));
        }

        static string Read(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            stream.ReadExactly(buffer);
            return Encoding.UTF8.GetString(buffer);
        }
    }

    /// <summary>
    /// Follows adb's host:track-devices-l stream on a background thread and raises an event for
    /// each device that appears, changes state or leaves; it connects again when the server goes.
    /// </summary>
    public class DeviceMonitor
    {
        Dictionary<string, DeviceData> m_Devices = new Dictionary<string, DeviceData>();

        public event EventHandler<DeviceDataEventArgs> DeviceConnected;
        public event EventHandler<DeviceDataEventArgs> DeviceChanged;
        public event EventHandler<DeviceDataEventArgs> DeviceDisconnected;

        public void Start()
        {
            new Thread(Watch) { IsBackground = true }.Start();
        }

        void Watch()
        {
            while (true)
            {
                try
                {
                    using (TcpClient client = AdbClient.Open("host:track-devices-l"))
                    {
                        // adb 29 does not send auth state changes (unauthorized); a quiet stream is opened again for a fresh list.
                        client.ReceiveTimeout = 2000;
                        while (true)
                        {
                            Update(AdbClient.ReadMessage(client.GetStream()));
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException)
                {
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Lines look like "serial   device product:x model:y device:z transport_id:1".
        /// </summary>
        void Update(string list)
        {
            Dictionary<string, DeviceData> devices = new Dictionary<string, DeviceData>();
            foreach (string line in list.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string model = words.FirstOrDefault(word => word.StartsWith("model:"));
                devices[words[0]] = new DeviceData { Serial = words[0], State = ParseState(words[1]), Model = model?.Substring(6) };
            }
            foreach (DeviceData device in devices.Values)
            {
                if (!m_Devices.TryGetValue(device.Serial, out DeviceData old))
                {
                    DeviceConnected?.Invoke(this, new DeviceDataEventArgs(device));
                }
                else if (old.State != device.State)
                {
                    DeviceChanged?.Invoke(this, new DeviceDataEventArgs(device));
                }
            }
            foreach (DeviceData device in m_Devices.Values.Where(device => !devices.ContainsKey(device.Serial)))
            {
                DeviceDisconnected?.Invoke(this, new DeviceDataEventArgs(device));
            }
            m_Devices = devices;
        }

        static DeviceState ParseState(string state)
        {
            switch (state)
            {
                case "device": return DeviceState.Online;
                case "offline": return DeviceState.Offline;
                case "unauthorized": return DeviceState.Unauthorized;
                case "authorizing": return DeviceState.Authorizing;
                case "connecting": return DeviceState.Connecting;
                case "bootloader": return DeviceState.BootLoader;
                case "recovery": return DeviceState.Recovery;
                case "sideload": return DeviceState.Sideload;
                case "host": return DeviceState.Host;
                case "no": return DeviceState.NoPermissions;
                default: return DeviceState.Unknown;
            }
        }
    }
}
