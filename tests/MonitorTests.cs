using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using SharpAdbClient;
using Xunit;
using evritra.mivenor.service.common.utilities;
using evritra.mivenor.service.framework.devicemgt;
using evritra.mivenor.service.framework.DeviceOperator;
using evritra.mivenor.service.framework.services.Device;
using static AdbConnectionMonitor.Tests.Phone;

namespace AdbConnectionMonitor.Tests
{
    /// <summary>
    /// Starts the monitor as Program does, against the real adb server, with no server running
    /// before it.
    /// </summary>
    public sealed class MonitorFixture : IDisposable
    {
        public readonly string AdbPath = Path.Combine(AppContext.BaseDirectory, "adb.exe");
        public readonly List<TcpStatus> TcpStatuses = new List<TcpStatus>();
        internal readonly evritra.mivenor.service.framework.devicemgt.AdbConnectionMonitor Monitor;

        public MonitorFixture()
        {
            Device.Instance.DeviceOperator = new AdbOperator(AdbPath);
            Device.Instance.DeviceOperator.Command("kill-server", -1, "");
            Device.Instance.TcpStatusChanged += status =>
            {
                lock (TcpStatuses) TcpStatuses.Add(status);
            };
            Monitor = new evritra.mivenor.service.framework.devicemgt.AdbConnectionMonitor(new CompositListener(), AdbPath);
            Monitor.StartMonitoring();
        }

        public void Dispose() => Monitor.StopMonitoring();
    }

    /// <summary>
    /// One test at a time, since they share Device.Instance and the adb server; each phone has its
    /// own port.
    /// </summary>
    public class MonitorTests : IClassFixture<MonitorFixture>
    {
        const string SET_CONNECT_STATUS = "app: setConnectStatus [\"1\"]";
        readonly MonitorFixture m_Fixture;

        public MonitorTests(MonitorFixture fixture)
        {
            m_Fixture = fixture;
            lock (fixture.TcpStatuses) fixture.TcpStatuses.Clear();
            Device device = Device.Instance;
            (device.MessageManager as IDisposable)?.Dispose();
            device.MessageManager = null;
            device.ID = string.Empty;
            device.ChangeID = null;
            device.CurrentStatus = DeviceStatus.NONE;
            device.ConnectSource = ConnectionSourceFlag.NONE;
        }

        bool Saw(TcpStatus status)
        {
            lock (m_Fixture.TcpStatuses) return m_Fixture.TcpStatuses.Contains(status);
        }

        [Fact]
        public void StartMonitoringStartsAdbAndStopMonitoringKillsIt()
        {
            Assert.True(AdbServer.Instance.GetStatus().IsRunning);
            m_Fixture.Monitor.StopMonitoring();
            WaitFor(() => !AdbServer.Instance.GetStatus().IsRunning);
            AdbServer.Instance.StartServer(m_Fixture.AdbPath, true);
        }

        [Fact]
        public void PhoneWithCurrentAppConnects()
        {
            using (Phone phone = new Phone(5601, "--version", Configurations.AppVersionCode.ToString()))
            {
                WaitFor(() => phone.Count("app: heartbeat") >= 2);
                Assert.Equal(phone.Serial, Device.Instance.ID);
                Assert.Equal(ConnectionSourceFlag.ADB_CONNECT, Device.Instance.ConnectSource);
                Assert.Equal("Stub_Phone", Device.Instance.AndroidDevice.ModelName);
                Assert.True(Saw(TcpStatus.CONNECTED));
                Assert.Equal(1, phone.Count(SET_CONNECT_STATUS));
                Assert.Equal(0, phone.Count("shell: pm install"));
            }
        }

        [Fact]
        public void PhoneWithOtherVersionGetsTheShippedApp()
        {
            using (Phone phone = new Phone(5603, "--version", "1"))
            {
                WaitFor(() => Device.Instance.ID == phone.Serial);
                Assert.Equal(1, phone.Count("shell: pm 'uninstall'"));
                string dumpsys = Device.Instance.DeviceOperator.Command("shell dumpsys package com.lmsa.lmsaappclient", -1, phone.Serial);
                Assert.Contains($"versionCode={Configurations.AppVersionCode} ", dumpsys);
                Assert.Equal(1, phone.Count(SET_CONNECT_STATUS));
            }
            using (Phone phone = new Phone(5623, "--version", "1", "--keep-app"))
            {
                WaitFor(() => Device.Instance.ID == phone.Serial);
                Assert.Equal(10, phone.Count("shell: pm 'uninstall'"));
            }
        }

        [Fact]
        public void AppNotAnsweringThePingIsRestarted()
        {
            using (Phone phone = new Phone(5605, "--version", Configurations.AppVersionCode.ToString()))
            {
                phone.Signal(SIGUSR1);
                WaitFor(() => Device.Instance.ID == phone.Serial);
                Assert.Equal(1, phone.Count("shell: am force-stop"));
                Assert.Equal(1, phone.Count("app: ping"));
                Assert.Equal(1, phone.Count(SET_CONNECT_STATUS));
            }
        }

        [Fact]
        public void SetupThatFailsRemovesTheForwards()
        {
            using (Phone phone = new Phone(5607, "--version", Configurations.AppVersionCode.ToString(), "--not-ready", "1000"))
            {
                WaitFor(() => phone.Count("app: appIsReady") >= 1);
                Assert.Contains(phone.Serial, Device.Instance.DeviceOperator.Command("forward --list", -1, ""));
                phone.Signal(SIGUSR2);
                WaitFor(() => Saw(TcpStatus.DISCONNECTED));
                Thread.Sleep(500);
                Assert.DoesNotContain(phone.Serial, Device.Instance.DeviceOperator.Command("forward --list", -1, ""));
                Assert.Equal(string.Empty, Device.Instance.ID);
                Assert.Equal(ConnectionSourceFlag.NONE, Device.Instance.ConnectSource);
            }
        }

        [Fact]
        public void UnpluggedPhoneIsForgottenAndConnectsWhenPluggedAgain()
        {
            using (Phone phone = new Phone(5609, "--version", Configurations.AppVersionCode.ToString()))
            {
                WaitFor(() => Device.Instance.ID == phone.Serial);
            }
            WaitFor(() => Device.Instance.ID == string.Empty);
            using (Phone phone = new Phone(5609, "--version", Configurations.AppVersionCode.ToString()))
            {
                WaitFor(() => Device.Instance.ID == phone.Serial);
                Assert.Equal(1, phone.Count(SET_CONNECT_STATUS));
            }
        }

        [Fact]
        public void UnauthorizedPhoneIsRecordedButNotConnected()
        {
            using (Phone phone = new Phone(5611, "--unauthorized"))
            {
                WaitFor(() => Device.Instance.ID == phone.Serial);
                Thread.Sleep(1500);
                Assert.Equal(0, phone.Count("shell:"));
                Assert.Empty(m_Fixture.TcpStatuses);
            }
        }

        [Fact]
        public void CrashedAppIsReconnectedAndBrokenAppDisconnected()
        {
            using (Phone phone = new Phone(5613, "--version", Configurations.AppVersionCode.ToString()))
            {
                WaitFor(() => phone.Count("app: heartbeat") >= 1);
                phone.Signal(SIGUSR1);
                WaitFor(() => phone.Count(SET_CONNECT_STATUS) == 2);
                Assert.Equal(phone.Serial, Device.Instance.ID);
                int beats = phone.Count("app: heartbeat");
                WaitFor(() => phone.Count("app: heartbeat") > beats);
                phone.Signal(SIGUSR1);
                WaitFor(() => phone.Count(SET_CONNECT_STATUS) == 3);
            }
            using (Phone phone = new Phone(5615, "--version", Configurations.AppVersionCode.ToString()))
            {
                WaitFor(() => phone.Count("app: heartbeat") >= 1);
                phone.Signal(SIGUSR2);
                WaitFor(() => Saw(TcpStatus.DISCONNECTED));
                WaitFor(() => Device.Instance.ID == string.Empty);
                Assert.Equal(1, phone.Count(SET_CONNECT_STATUS));
            }
        }

        [Fact]
        public void DeviceNotFoundResponseIsRecognised()
        {
            MethodInfo check = typeof(evritra.mivenor.service.framework.devicemgt.AdbConnectionMonitor)
                .GetNestedType("AdbCommandHandler", BindingFlags.NonPublic)
                .GetMethod("CheckDeviceNotFoundByResponse");
            string notFound = Device.Instance.DeviceOperator.Command("shell pm list packages", -1, "emulator-5999");
            Assert.True((bool)check.Invoke(null, new object[] { notFound }));
            Assert.False((bool)check.Invoke(null, new object[] { "package:com.lmsa.lmsaappclient\n" }));
        }

        [Fact]
        public void StoredIdWithoutTypeChangeSkipsTheConnect()
        {
            Device.Instance.ID = "another-phone";
            using (Phone phone = new Phone(5617, "--version", Configurations.AppVersionCode.ToString()))
            {
                WaitFor(() => Device.Instance.DeviceOperator.Command("devices", -1, "").Contains(phone.Serial + "\tdevice"));
                Thread.Sleep(1500);
                Assert.Equal(0, phone.Count("shell:"));
                Assert.Equal("another-phone", Device.Instance.ID);
            }
        }

        [Fact]
        public void UsbTypeChangeSucceedsOrFailsWithTheConnect()
        {
            List<DeviceStatus> statuses = new List<DeviceStatus>();
            Action<bool> ready = isReady => statuses.Add(Device.Instance.CurrentStatus);
            Device.Instance.DeviceReady += ready;
            try
            {
                Device.Instance.ID = Device.Instance.ChangeID = "emulator-5618";
                Device.Instance.CurrentStatus = DeviceStatus.USB_TYPE_CHANGE;
                using (Phone phone = new Phone(5619, "--version", Configurations.AppVersionCode.ToString(), "--not-ready", "1"))
                {
                    WaitFor(() => Device.Instance.ChangeID == null);
                    Assert.Equal(1, phone.Count(SET_CONNECT_STATUS));
                    Assert.Equal(DeviceStatus.USB_TYPE_CHANGE_SUCCESS, statuses[0]);
                }
                Device.Instance.ChangeID = "emulator-5620";
                Device.Instance.CurrentStatus = DeviceStatus.USB_TYPE_CHANGE;
                using (Phone phone = new Phone(5621, "--version", Configurations.AppVersionCode.ToString()))
                {
                    phone.Signal(SIGUSR2);
                    WaitFor(() => Device.Instance.ChangeID == null);
                    Assert.Equal(DeviceStatus.USB_TYPE_CHANGE_FAILED, Device.Instance.CurrentStatus);
                    Assert.Equal(0, phone.Count(SET_CONNECT_STATUS));
                }
            }
            finally
            {
                Device.Instance.DeviceReady -= ready;
            }
        }
    }
}
