/*
 * Watches adb device-state changes and, for each phone that comes Online, brings up a TCP link to
 * the companion app over forwarded local ports. StartMonitoring starts the adb server and
 * subscribes to the device manager. Online, Offline and Unauthorized events are routed to the
 * composite listener. On Online, under Device.Instance.AsyncLock, the app is reinstalled when its
 * dumpsys versionCode differs from Configurations.AppVersionCode. Free local ports in 10000–20000
 * are then forwarded to the phone's command and data ports, a ping proves the command channel, and
 * appIsReady is polled before the heartbeat starts. Device.Instance is the shared state every step
 * reads and writes, and a one-second timer rebuilds the channel through the same TcpConnectionTask
 * path when the heartbeat socket drops.
 */
using SharpAdbClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Threading.Tasks;
using evritra.mivenor.service.common.log;
using evritra.mivenor.service.common.utilities;
using evritra.mivenor.service.framework.services.Device;
using evritra.mivenor.service.framework.socket;

namespace evritra.mivenor.service.framework.devicemgt
{
    /// <summary>
    /// Keeps only the listener, the adb path and one timer reference; the device ID, status,
    /// managers and endpoints all live in the Device.Instance singleton.
    /// </summary>
    internal class AdbConnectionMonitor : IDisposable
    {
        ICompositListener m_Listener;
        /// <summary>
        /// Path to the adb executable; it is passed to StartServer at startup and again when
        /// ConnectDevice recovers from an unexpected exception.
        /// </summary>
        string m_AdbExeFileFullName;
        /// <summary>
        /// Reconnect timer created on each Online event; TimeoutHandler returns at once when this
        /// field is null, which only StopMonitoring arranges.
        /// </summary>
        private Timer _timer = null;

        #region 命令及端口 定义

        /// <summary>
        /// Ports the app listens on inside the phone; each is reached through an adb forward from a
        /// free local port in 10000–20000.
        /// </summary>
        const int ANDROID_CMD_POINT = 38008;
        const int ANDROID_DATA_POINT = 38011;

        const string LOCAL_IP_ADDRESS = "127.0.0.1";

        /// <summary>
        /// Thrown when a targeted adb command reports device-not-found or returns nothing while adb
        /// still lists the device; ConnectDevice turns it into a false result without restarting
        /// adb.
        /// </summary>
        private class AdbCommandNotExecutedProperly : Exception
        {
        }
        #endregion

        /// <summary>
        /// Only stores the dependencies; no adb work happens until StartMonitoring.
        /// </summary>
        public AdbConnectionMonitor(ICompositListener listener, string adbFileName)
        {
            m_Listener = listener;
            m_AdbExeFileFullName = adbFileName;
        }

        public string TAG => GetType().ToString();

        /// <summary>
        /// The adb server is started first so the device manager has a server to watch, and the
        /// handler is attached before Start so the first status events reach it.
        /// </summary>
        public void StartMonitoring()
        {
            SharpAdbClient.AdbServer.Instance.StartServer(m_AdbExeFileFullName, true);
            DeviceListener.DeviceManager.Instance.AdbDeviceStatusChanged += AdbDeviceStatusChangedHandler;
            DeviceListener.DeviceManager.Instance.Start();
        }

        /// <summary>
        /// Handles each device-state change from DeviceManager; states other than the three below
        /// are ignored. The argument must be a DeviceArgs carrying DeviceData, because the result
        /// of the as-cast is dereferenced directly.
        /// </summary>
        private void AdbDeviceStatusChangedHandler(object sender, object e)
        {
            DeviceData deviceData = (e as DeviceListener.DeviceArgs).Data as DeviceData;
            LogHelper.LogInstance.Info<AdbConnectionMonitor>($"Device Data: [Serial: {deviceData.Serial}] [State: {deviceData.State}] ");
            //android设备断开
            switch (deviceData.State)
            {
                // The reconnect timer is disposed before the disconnect is reported, so
                // TimeoutHandler stops firing for the departed device.
                case DeviceState.Offline:
                    DisposeTimer();
                    OnDeviceDisconnected(this, new DeviceDataEventArgs(deviceData));
                    break;
                //android设备连接成功
                case DeviceState.Online:
                    // Any earlier timer is disposed, then the connection is set up synchronously,
                    // and only then is a one-second timer created. Its state is Device.Instance.ID
                    // read after the connect, which is the serial ConnectDevice stored on success;
                    // TimeoutHandler compares the current ID against it.
                    DisposeTimer();
                    OnDeviceConnected(this, new DeviceDataEventArgs(deviceData));
                    //自动重连定时器
                    _timer = new Timer(TimeoutHandler, Device.Instance.ID, 1000, 1000);
                    break;
                // Only the listener is told; the timer is not touched, so an existing reconnect
                // timer keeps running.
                case DeviceState.Unauthorized:
                    OnDeviceUnauthorized(this, new DeviceDataEventArgs(deviceData));
                    break;
            }
        }
        /// <summary>
        /// Disposes the current timer through a local copy; the field keeps its reference, so only
        /// StopMonitoring sets it to null.
        /// </summary>
        private void DisposeTimer()
        {
            Timer timer = _timer;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// Kills the adb server, then disposes and clears the timer so a late TimeoutHandler call
        /// sees null and returns.
        /// </summary>
        public void StopMonitoring()
        {
            TryKillAdb();
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// A failure to kill adb is logged and swallowed so shutdown carries on.
        /// </summary>
        private void TryKillAdb()
        {
            try
            {
                IAdbClient client = SharpAdbClient.AdbClient.Instance;
                if (client != null)
                {
                    client.KillAdb();
                }
            }
            catch (Exception)
            {
                LogHelper.LogInstance.Info<AdbConnectionMonitor>("Try to kill adb throw exception");
            }
        }

        /// <summary>
        /// The serial is stored as Device.Instance.ID under the shared lock before the listener is
        /// notified, so the ID is already set while the listener runs.
        /// </summary>
        private void OnDeviceUnauthorized(object sender, DeviceDataEventArgs e)
        {
            lock (Device.Instance.AsyncLock)
            {
                Device.Instance.ID = e.Device.Serial;
                m_Listener.OnUnauthorized(e.Device.Serial, e.Device);
            }
        }

        /// <summary>
        /// Logs and forwards to the listener; Device.Instance.ID is not cleared here.
        /// </summary>
        private void OnDeviceDisconnected(object sender, DeviceDataEventArgs e)
        {
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>($"Adb device disconnected[ModelName:{e.Device.Model}],[Serial:{e.Device.Serial}],[State:{e.Device.State}]:");
            DisconnectHandler(e.Device.Serial);
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Disconnect handler event finished");
        }

        private void DisconnectHandler(string serial)
        {
            m_Listener?.OnDisconnect(serial);
        }

        /// <summary>
        /// Runs under Device.Instance.AsyncLock, which serializes connection setup with the
        /// reconnect path in TimeoutHandler.
        /// </summary>
        private void OnDeviceConnected(object sender, DeviceDataEventArgs e)
        {
            lock (Device.Instance.AsyncLock)
            {
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("private void OnDeviceConnected(object sender, DeviceDataEventArgs e) entered");
                #region 如果是手机断开连接或者升级后重新插入手机 跳出

                // Skips setup when an ID is already recorded and no USB type change is pending.
                // For example, with ID set, ChangeID null and any status other than
                // USB_TYPE_CHANGE, the method returns without connecting.
                if (string.IsNullOrEmpty(Device.Instance.ChangeID) && !string.IsNullOrEmpty(Device.Instance.ID) && Device.Instance.CurrentStatus != DeviceStatus.USB_TYPE_CHANGE)
                {
                    return;
                }

                #endregion
                // A pending type change is marked successful as soon as the device reappears,
                // before connecting; a failed attempt below overwrites it with
                // USB_TYPE_CHANGE_FAILED when ChangeID is set.
                if (Device.Instance.CurrentStatus == DeviceStatus.USB_TYPE_CHANGE)
                {
                    Device.Instance.CurrentStatus = DeviceStatus.USB_TYPE_CHANGE_SUCCESS;
                }
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Geted Device.Instance.AsyncLock");
                if (!ConnectDevice(sender, e))
                {
                    //连接android设备失败
                    if (!string.IsNullOrEmpty(Device.Instance.ChangeID))
                    {
                        Device.Instance.CurrentStatus = DeviceStatus.USB_TYPE_CHANGE_FAILED;
                    }
                }
                // ChangeID is cleared on every path past the early return, so the next Online
                // event is judged by the ID alone.
                Device.Instance.ChangeID = null;
            }
        }

        /// <summary>
        /// Returns true only when the app is current or newly installed and the TCP channels reach
        /// ready; in that case it stores the serial and reports ADB_CONNECT to the listener.
        /// </summary>
        private bool ConnectDevice(object sender, DeviceDataEventArgs e)
        {
            try
            {
                string deviceId = e.Device.Serial;
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>($"Found new adb device[ModelName:{e.Device.Model}],[Serial:{e.Device.Serial}],[State:{e.Device.State}]:");
                // A stopped adb server is restarted before any device command is issued.
                if (!AdbServer.Instance.GetStatus().IsRunning)
                {
                    AdbServer.Instance.RestartServer();
                }

                if (InstallApk(deviceId))
                {
                    bool connected = false;
                    try
                    {
                        // On a SocketException, kill-server is issued through the device operator
                        // and the exception is rethrown, so it reaches the general handler below,
                        // which starts adb again.
                        TcpConnectionTask(deviceId, out connected);
                    }
                    catch (SocketException)
                    {
                        try
                        {
                            Device.Instance.DeviceOperator.Command("kill-server", -1, "");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogInstance.Error<AdbConnectionMonitor>("Connect tcp server failed and kill-server failed, throw exception:" + ex.ToString());
                        }
                        throw;
                    }
                    if (connected)
                    {
                        Device.Instance.ID = deviceId;
                        m_Listener?.OnConnect(e.Device.Serial, e.Device, ConnectionSourceFlag.ADB_CONNECT);
                        return true;
                    }
                }
                return false;
            }
            catch (AdbCommandNotExecutedProperly)
            {
                // Failures raised by the install checks mark a pending USB type change as failed
                // and give up without touching the adb server.
                if (!string.IsNullOrEmpty(Device.Instance.ChangeID))
                {
                    Device.Instance.CurrentStatus = DeviceStatus.USB_TYPE_CHANGE_FAILED;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, including the rethrown SocketException, is logged and the adb
                // server is started again; the result stays false.
                LogHelper.LogInstance.Error<AdbConnectionMonitor>("Connect tcp server failed, throw exception:" + ex.ToString());
                try
                {
                    var startAdbServerRes = AdbServer.Instance.StartServer(m_AdbExeFileFullName, true);
                    LogHelper.LogInstance.Debug<AdbConnectionMonitor>($"Try restart adb service,result:{startAdbServerRes}");
                }
                catch (Exception exception)
                {
                    LogHelper.LogInstance.Error<AdbConnectionMonitor>($"Try restart adb service throw exception:{exception}");
                }
                return false;
            }
        }

        private void OnDeviceChanged(object sender, DeviceDataEventArgs e)
        {

        }

        /// <summary>
        /// Reports a disconnect for the stored Device.Instance ID without touching adb or its
        /// forwards; TimeoutHandler calls it after a failed reconnect.
        /// </summary>
        public void DisConnect()
        {
            var device = Device.Instance;
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>($"Adb device manual disconnected[ModelName:{device.AndroidDevice.ModelName}],[Serial:{device.ID}]");
            DisconnectHandler(device.ID);
        }

        /// <summary>
        /// Loops while adb lists the device and the package is present, retrying the uninstall
        /// every second until the output contains SUCCESS. After 10 attempts it gives up and leaves
        /// the rest to install -r.
        /// </summary>
        private void UnInstallApk(string deviceId)
        {
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>(" private void UnInstallApk() entered");
            int times = 0;
            while (times++ < 10 && AdbCommandHandler.CheckDeviceConnectedByDeviceId(deviceId) && ApkIsExistDevice(deviceId))
            {
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("App existed ,try uninstall apk");
                string response = AdbCommandHandler.RunCmdIfDeviceExist(deviceId, $"uninstall com.lmsa.lmsaappclient", 20000);
                LogHelper.LogInstance.Info<AdbConnectionMonitor>("Uninstall apk,command response value:" + response);
                if (response.ToUpper().Contains("SUCCESS"))
                {
                    LogHelper.LogInstance.Debug<AdbConnectionMonitor>(" private void UnInstallApk() exit,uninstall success!");
                    break;
                }
                //fail
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("App existed and uninstall failed,try again");
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Scans pm list packages output line by line for the app package; reading stops at the
        /// first empty line, so text after a blank line is not checked.
        /// </summary>
        private bool ApkIsExistDevice(string deviceId)
        {
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>(" private bool ApkIsExistDevice() entered");
            string command = "shell pm list packages";
            string response = Device.Instance.DeviceOperator.Command(command, -1, deviceId);
            if (string.IsNullOrEmpty(response))
            {
                return false;
            }
            
            using (StringReader stringReader = new StringReader(response))
            {
                string line = string.Empty;
                while (!string.IsNullOrEmpty(line = stringReader.ReadLine()))
                {
                    if (line.Contains("com.lmsa.lmsaappclient"))
                    {
                        LogHelper.LogInstance.Debug<AdbConnectionMonitor>(" private bool ApkIsExistDevice() exit:app existed");
                        return true;
                    }
                }
            }
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>(" private bool ApkIsExistDevice() exit:app did not existed");
            return false;
        }

        /// <summary>
        /// Returns true when no install is needed. Otherwise it uninstalls, installs apk/lmsa.apk
        /// from the base directory with install -r, and returns whether the output contains
        /// SUCCESS; a missing file gives false.
        /// </summary>
        private bool InstallApk(string deviceId)
        {
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>("private void InstallApk() entered");
            if (NeedInstallApk(deviceId))
            {
                UnInstallApk(deviceId);
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apk", "lmsa.apk");
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("LMSA apk path : " + filePath);
                if (File.Exists(filePath))
                {
                    string response = AdbCommandHandler.RunCmdIfDeviceExist(deviceId, $"install -r \"{filePath}\"", 20000);
                    // Empty output while adb still lists the device means the targeted command
                    // could not run, so the whole connect is aborted; empty output with the device
                    // gone falls through and returns false.
                    if (string.IsNullOrEmpty(response) && AdbCommandHandler.CheckDeviceConnectedByDeviceId(deviceId))
                    {
                        //机器人模拟器,存在问题：adb是连上的，但是添加-s指令失败，例如：adb -s 127.0.0.1.5555 uninstall 会提示device无法连接。
                        throw new AdbCommandNotExecutedProperly();
                    }
                    LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Install apk,command response value:" + response);
                    return response.ToUpper().Contains("SUCCESS");
                }
                else
                {
                    LogHelper.LogInstance.Info<AdbConnectionMonitor>("Apk file not existed:" + filePath);
                    return false;
                }
            }
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Do not need install apk");
            return true;
        }

        /// <summary>
        /// Answers true when the package is missing, when no versionCode can be read, or when the
        /// code read differs from Configurations.AppVersionCode.
        /// </summary>
        private bool NeedInstallApk(string deviceId)
        {
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>("private bool NeedInstallApk()");
            string command = "shell pm list packages";
            string response = Device.Instance.DeviceOperator.Command(command, -1, deviceId);
            // A device-not-found error in the output aborts the connect through
            // AdbCommandNotExecutedProperly.
            if (AdbCommandHandler.CheckDeviceNotFoundByResponse(response))
            {
                //机器人模拟器,存在问题：adb是连上的，但是添加-s指令失败，例如：adb -s 127.0.0.1.5555 uninstall 会提示device无法连接。
                throw new AdbCommandNotExecutedProperly();
            }
            // Output that lacks the package name means the app is not installed, so an install is
            // needed.
            if (string.IsNullOrEmpty(response) || !response.Contains("com.lmsa.lmsaappclient"))
            {
                return true;
            }
            command = "shell dumpsys package com.lmsa.lmsaappclient";
            response = Device.Instance.DeviceOperator.Command(command, -1, deviceId);
            if (AdbCommandHandler.CheckDeviceNotFoundByResponse(response))
            {
                //机器人模拟器,存在问题：adb是连上的，但是添加-s指令失败，例如：adb -s 127.0.0.1.5555 uninstall 会提示device无法连接。
                throw new AdbCommandNotExecutedProperly();
            }
            if (!string.IsNullOrEmpty(response))
            {
                using (StringReader stringReader = new StringReader(response))
                {
                    string line = string.Empty;
                    while ((line = stringReader.ReadLine()) != null)
                    {
                        // Lines are trimmed and lowercased before matching, so a line such as
                        // versionCode=1234 minSdk=21 yields the value 1234.
                        Regex regex = new Regex(@"(?<key>versioncode=)(?<value>\d*)(\s*.*)");
                        if (regex.IsMatch(line.Trim().ToLower()))
                        {
                            Match match = regex.Match(line.Trim().ToLower());
                            string value = match.Groups["value"].Value;
                            // An empty digit run moves on to the next line, and the first
                            // non-empty value decides. A value too large for int leaves verCode at
                            // 0, which is compared like any other code.
                            if (!string.IsNullOrEmpty(value))
                            {
                                int verCode = 0;
                                int.TryParse(value, out verCode);
                                bool ret = Configurations.AppVersionCode != verCode;
                                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("private bool NeedInstallApk() exit,return value:" + ret.ToString());
                                return ret;
                            }
                        }
                    }
                }
            }
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>("private bool NeedInstallApk() exit,return value:true");
            return true;
        }

        /// <summary>
        /// 创建命令端口 msgRW,如果成功返回MessageManager,否则返回null
        /// </summary>
        private MessageManager CreateMessageManager(string deviceId, int millisecondsTimeout)
        {
            //端口转换
            int port = NetworkUtility.GetAvailablePort(10000, 20000);
            //手机端
            // Forwards a free local port to the phone's command port, then proves the channel with
            // a ping on a worker task. If no pingResponse arrives within millisecondsTimeout, the
            // manager is disposed and null is returned.
            Device.Instance.DeviceOperator.ForwardPort(deviceId, ANDROID_CMD_POINT, port);

            //Pc端 消息收发者
            MessageManager messageManager = new MessageManager(new IPEndPointInfo(LOCAL_IP_ADDRESS, port));
            using (MessageReaderAndWriter msgRWriter = messageManager.CreateMessageReaderAndWriter())
            {
                using (AutoResetEvent autoResetEvent = new AutoResetEvent(false))
                {
                    Task.Factory.StartNew((object state) =>
                    {
                        AutoResetEvent pingDone = (AutoResetEvent)state;
                        // The task checks the handle first because it may run after the wait has
                        // timed out and the using block has disposed the event.
                        if (pingDone.SafeWaitHandle != null && !pingDone.SafeWaitHandle.IsInvalid && !pingDone.SafeWaitHandle.IsClosed)
                        {
                            string pingReply = string.Empty;
                            if (msgRWriter.SendAndReceiveSync("ping", "pingResponse", null, Sequence.SingleInstance.New(), out pingReply))
                            {
                                pingDone.Set();
                            }
                        }
                    }, autoResetEvent);
                    // A null result lets TcpConnectionTask decide whether to restart the app and
                    // retry.
                    if (!autoResetEvent.WaitOne(millisecondsTimeout))
                    {
                        messageManager.Dispose();
                        return null;
                    }
                }
            }
            return messageManager;
        }

        /// <summary>
        /// Forwards a free local port to the phone's data port and records that endpoint in
        /// Device.Instance; unlike the command channel, no connection test is made.
        /// </summary>
        private FileTransferManager CreateFileTransferManager(string deviceId)
        {
            int port = NetworkUtility.GetAvailablePort(10000, 20000);
            IPEndPointInfo remoteEP = new IPEndPointInfo(LOCAL_IP_ADDRESS, port);
            Device.Instance.FileServiceEndPoint = remoteEP;
            Device.Instance.DeviceOperator.ForwardPort(deviceId, ANDROID_DATA_POINT, port);
            return new FileTransferManager(remoteEP);
        }

        /// <summary>
        /// Force-stops the app and then starts its launch activity; success means the start output
        /// contains neither ERROR nor DOES NOT EXIST, compared case-insensitively.
        /// </summary>
        private bool RestartApp(string deviceId)
        {
            Device.Instance.DeviceOperator.Command("shell am force-stop com.lmsa.lmsaappclient", -1, deviceId);

            string response = Device.Instance.DeviceOperator.Command("shell am start -n com.lmsa.lmsaappclient/com.lmsa.lmsaappclient.ui.FlashActivity", -1, deviceId);
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Start app response:" + response);
            return !response.ToUpper().Contains("ERROR") && !response.ToUpper().Contains("DOES NOT EXIST");
        }

        /// <summary>
        /// Polls dumpsys once a second for the socket service, up to 10 tries, and stops early if
        /// the device or the package disappears. For example, a service that shows up on the fourth
        /// check returns true after three one-second sleeps.
        /// </summary>
        private bool AppSocketServiceIsRunning(string deviceId)
        {
            string condition = "com.lmsa.lmsaappclient/.service.SocketService";
            string response = string.Empty;
            bool bRunning = false;
            int times = 0;
            do
            {
                response = Device.Instance.DeviceOperator.Command($"shell dumpsys activity services | grep \"{condition}\"", -1, deviceId);
                if (!string.IsNullOrEmpty(response) && response.Contains(condition))
                {
                    bRunning = true;
                    break;
                }
                times++;
                Thread.Sleep(1000);
            } while (AdbCommandHandler.CheckDeviceConnectedByDeviceId(deviceId) && ApkIsExistDevice(deviceId) && times < 10);
            return bRunning;
        }

        /// <summary>
        /// Builds both channels for one device. On readiness it sets connected, sends
        /// setConnectStatus with 1 and starts the heartbeat with 1000 and 10000 ms; any other
        /// outcome leaves connected false.
        /// </summary>
        private void TcpConnectionTask(string deviceId, out bool connected)
        {
            LogHelper.LogInstance.Debug<AdbConnectionMonitor>("  private void TcpConnectionTask(out bool connected) entered");
            connected = false;

            // Errors while disposing the old manager are ignored, so a broken channel cannot block
            // the rebuild.
            if (Device.Instance.MessageManager != null)
            {
                try
                {
                    (Device.Instance.MessageManager as IDisposable)?.Dispose();
                }
                catch (Exception)
                {
                }
            }

            //建立命令端口
            MessageManager msgManager = CreateMessageManager(deviceId, 1000);
            // A failed first ping triggers one app restart. If the socket service then appears, up
            // to 10 more pings with a 1000 ms wait each are tried.
            if (msgManager == null)
            {
                if (RestartApp(deviceId) && AppSocketServiceIsRunning(deviceId))
                {
                    int times = 0;
                    while (times++ < 10)
                    {
                        msgManager = CreateMessageManager(deviceId, 1000);
                        if (msgManager != null)
                        {
                            break;
                        }

                    }
                }
            }

            // Without a command channel nothing new is stored in Device.Instance, the forwards made
            // for the pings are removed, and connected stays false.
            if (msgManager == null)
            {
                RemoveForward(deviceId);
                return;
            }

            //建立文件传输通道
            Device.Instance.CommandServiceEndPoint = msgManager.GetRemoteEndPoint();
            // The new manager replaces the old one in Device.Instance before readiness is known,
            // so TimeoutHandler watches this manager even when readiness fails.
            Device.Instance.MessageManager = msgManager;

            FileTransferManager fileTransferManager = CreateFileTransferManager(deviceId);
            Device.Instance.FileServiceEndPoint = fileTransferManager.GetIPEndPointInfo();
            Device.Instance.FileTransferManager = fileTransferManager;

            using (MessageReaderAndWriter msgRWDealer = Device.Instance.MessageManager.CreateMessageReaderAndWriter())
            {
                if (msgRWDealer != null)
                {
                    // Only a ready app marks TCP CONNECTED. Otherwise DISCONNECTED is fired and
                    // every forward for the serial is removed, including the command forward just
                    // created.
                    if (WaitingApkReady(msgRWDealer, deviceId))
                    {
                        Device.Instance.FireTcpStatusChanged(TcpStatus.CONNECTED);
                        connected = true;
                        string response = string.Empty;
                        // The reply to setConnectStatus is not checked, because connected is
                        // already true.
                        msgRWDealer.SendAndReceiveSync("setConnectStatus", "setConnectStatusResponse", new List<string>() { "1" }, Sequence.SingleInstance.New(), out response);
                        //启动心跳
                        msgManager.StartHeartbeat(1000L, 10000L);
                    }
                    else
                    {
                        Device.Instance.FireTcpStatusChanged(TcpStatus.DISCONNECTED);
                        RemoveForward(deviceId);
                    }
                }
                else
                {
                    RemoveForward(deviceId);
                }
            }
        }

        /// <summary>
        /// Polls appIsReady every two seconds while the device and the package remain; a failed
        /// send ends the loop at once with the current result.
        /// </summary>
        private bool WaitingApkReady(MessageReaderAndWriter msgRWDealer, string deviceId)
        {
            bool ret = false;
            string response = string.Empty;
            bool firstSend = false;
            while (!ret && AdbCommandHandler.CheckDeviceConnectedByDeviceId(deviceId) && ApkIsExistDevice(deviceId))
            {
                if (!msgRWDealer.SendAndReceiveSync(
                    "appIsReady",
                    "appIsReadyResponse",
                    new List<string>(),
                    Sequence.SingleInstance.New(),
                    out response))
                {
                    break;
                }

                if (!string.IsNullOrEmpty(response))
                {
                    // The reply is a JSON list of key/value items, and the isReady value compared
                    // case-insensitively with TRUE decides.
                    List<PropItem> propItems = JsonUtils.Parse<List<PropItem>>(response);
                    if (propItems != null)
                    {
                        string value = propItems.Where(m => m.Key.Equals("isReady")).Select(m => m.Value.ToUpper()).FirstOrDefault();
                        ret = "TRUE".Equals(value);
                        // FireDeviceReady is raised for the first parsed reply whatever its value,
                        // and again when readiness turns true. For example, replies false, false,
                        // true raise it with false and then true.
                        if (!firstSend || ret)
                        {
                            firstSend = true;
                            Device.Instance.FireDeviceReady(ret);
                        }
                        if (ret)
                        {
                            break;
                        }
                    }
                }
                Thread.Sleep(2000);
            }
            return ret;
        }

        /// <summary>
        /// Errors while removing forwards are logged so the failure path still returns normally.
        /// </summary>
        private void RemoveForward(string id)
        {
            try
            {
                Device.Instance.DeviceOperator.RemoveAllForward(id);
            }
            catch (Exception ex)
            {
                LogHelper.LogInstance.Error<AdbConnectionMonitor>($"Remove all forward  throw exception:{ex}");
            }
        }

        #region 通道断开自动重连接口
        /// <summary>
        /// Helpers that run adb through cmd.exe or the device operator and interpret the output as
        /// text.
        /// </summary>
        private class AdbCommandHandler
        {

            /// <summary>
            /// Matches an adb error that mentions a device not being found, for example error:
            /// device 'x' not found.
            /// </summary>
            private static Regex sDeviceNotFoundRegex = new Regex(@"error[\s\S]*device[\s\S]*not\s+found\s*");

            /// <summary>
            /// Returns true when the response is that device-not-found error; callers treat true as
            /// a failed command.
            /// </summary>
            public static bool CheckDeviceNotFoundByResponse(string response)
            {
                return sDeviceNotFoundRegex.IsMatch(response);
            }

            /// <summary>
            /// A serial that contains a cmd.exe metacharacter returns an empty result without
            /// running anything.
            /// </summary>
            public static string RunCmdIfDeviceExist(string deviceId, string sourceCommand, int timeout)
            {
                if (deviceId != null && deviceId.IndexOfAny(new[] { '"', '%', '&', '|', '<', '>', '^' }) >= 0)
                {
                    return string.Empty;
                }
                string program = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                // Runs adb.exe from the base directory, not m_AdbExeFileFullName. The -s command
                // runs only when findstr finds the serial in adb devices, so a missing device
                // gives empty output, as does an exception.
                string command = string.Format("/c (\"{0}\" devices | findstr \"{1}\" && \"{0}\" -s \"{1}\" {2})", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb.exe"), deviceId, sourceCommand);
                string response = "";
                try
                {
                    response = DeviceOperator.ProcessHelper.Instance.Do(program, command, timeout);
                }
                catch (Exception)
                {
                    response = "";
                }
                return response;
            }

            /// <summary>
            /// A substring test on adb devices output, so a serial that appears inside another
            /// listed serial also counts as connected.
            /// </summary>
            public static bool CheckDeviceConnectedByDeviceId(string deviceId)
            {
                string response = Device.Instance.DeviceOperator.Command("devices", -1, deviceId);
                return !string.IsNullOrEmpty(response) && response.Contains(deviceId);
            }
        }

        /// <summary>
        /// Fires every second on a pool thread. Cheap checks run first without the lock, and a
        /// reconnect under AsyncLock is tried only for the same booted ADB device whose heartbeat
        /// socket exists but is not connected.
        /// </summary>
        private void TimeoutHandler(object obj)
        {
            string deviceId = Device.Instance.ID;
            string preDeviceId = obj.ToString();
            Timer tempTimer = _timer;
            if (tempTimer == null)
            {
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Timer instance is null,cancel reconnect");
                return;
            }

            // A device missing from adb devices skips this tick; the timer keeps firing.
            if (!AdbCommandHandler.CheckDeviceConnectedByDeviceId(deviceId))
            {
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Usb did not connected,cancel reconnect");
                return;
            }

            IMessageManager messageManager = Device.Instance.MessageManager;
            if (messageManager == null)
            {
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Message manager instance is null,cancel reconnect");
                return;
            }

            //比较设备ID是否相等
            if (!preDeviceId.Equals(deviceId))
            {
                // preDeviceId is the serial captured when the timer was created, so a different
                // current ID means the timer belongs to an earlier device.
                LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Prev id not equals current id,cancel reconnect");
                return;
            }

            SocketWrapper socket = messageManager.GetHeartbeatChannel();
            if (Device.Instance.CurrentStatus != DeviceStatus.BOOT_COMPLETED ||
                Device.Instance.ConnectSource != ConnectionSourceFlag.ADB_CONNECT ||
                socket == null || socket.Connected)
            {
                return;
            }
            // The timer is paused for the attempt and resumed after it, however it ends, so a later
            // drop is reconnected too; a timer disposed meanwhile stays disposed.
            tempTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                lock (Device.Instance.AsyncLock)
                {
                    if (!preDeviceId.Equals(deviceId))
                    {
                        LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Get async lock,but prev id not equals current id,cancel reconnect");
                        return;
                    }

                    // A manually closed channel is not reconnected.
                    if (socket.IsManualClose)
                    {
                        LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Get async lock,but  main channel is manusl close,cancel reconnect");
                        return;
                    }

                    if (!AdbCommandHandler.CheckDeviceConnectedByDeviceId(deviceId))
                    {
                        LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Get async lock,but usb did not connected,cancel reconnect");
                        return;
                    }

                    // The manager and the socket are read again under the lock, so a channel that
                    // another thread rebuilt while this one waited is not rebuilt twice.
                    messageManager = Device.Instance.MessageManager;
                    if (messageManager == null)
                    {
                        LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Get async lock,but message manager instance is null,cancel reconnect");
                        return;
                    }
                    socket = messageManager.GetHeartbeatChannel();
                    if (socket != null && socket.Connected)
                    {
                        LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Get async lock,but message channel is closed,cancel reconnect");
                        return;
                    }

                    try
                    {
                        bool connected;
                        TcpConnectionTask(deviceId, out connected);
                        // A failed rebuild for the same device fires DISCONNECTED and reports a
                        // disconnect to the listener.
                        if (!connected && preDeviceId.Equals(deviceId))
                        {
                            Device.Instance.FireTcpStatusChanged(TcpStatus.DISCONNECTED);
                            DisConnect();

                        }
                        LogHelper.LogInstance.Debug<AdbConnectionMonitor>("Tcp timeout,reconnect tcp server result:{0}" + connected.ToString());
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogInstance.Error<AdbConnectionMonitor>("Reconnect tcp server failed, throw exception:" + ex.ToString());
                    }
                }
            }
            finally
            {
                tempTimer?.Change(1000, 1000);
            }
        }
        #endregion

        /// <summary>
        /// Has no body; cleanup happens only through StopMonitoring.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
