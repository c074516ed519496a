/*
 * Test helper that starts a Python stub phone on a port, gathers its output lines and lets tests
 * count matching lines, send Unix signals and poll conditions. The constructor blocks until the
 * stub reports listening, and Dispose blocks until adb's device list no longer shows the serial.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using evritra.mivenor.service.framework.services.Device;

namespace AdbConnectionMonitor.Tests
{
    /// <summary>
    /// Runs stubs/phone.py on a port and collects what it prints.
    /// </summary>
    sealed class Phone : IDisposable
    {
        public const int SIGUSR1 = 10, SIGUSR2 = 12;

        readonly Process m_Process;
        readonly List<string> m_Lines = new List<string>();

        public Phone(int port, params string[] options)
        {
            // The serial is one below the port, so port 5555 gives "emulator-5554".
            Serial = $"emulator-{port - 1}";
            ProcessStartInfo startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            // Climbs four directories up from the test binary folder to reach the stubs folder.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "phone.py"));
            startInfo.ArgumentList.Add("--port");
            startInfo.ArgumentList.Add(port.ToString());
            options.ToList().ForEach(startInfo.ArgumentList.Add);
            m_Process = Process.Start(startInfo);
            m_Process.OutputDataReceived += (sender, e) =>
            {
                lock (m_Lines)
                {
                    // A null line marks the end of the stream and is not stored.
                    if (e.Data != null) m_Lines.Add(e.Data);
                }
            };
            m_Process.BeginOutputReadLine();
            // Waits until exactly one line contains "listening", which fails the test after 30
            // seconds.
            WaitFor(() => Count("listening") == 1);
        }

        public string Serial { get; }

        public int Count(string text)
        {
            lock (m_Lines)
            {
                return m_Lines.Count(line => line.Contains(text));
            }
        }

        public void Signal(int signal) => kill(m_Process.Id, signal);

        [DllImport("libc")]
        static extern int kill(int pid, int signal);

        /// <summary>
        /// Unplugs the phone and waits until adb and the monitor have seen it go.
        /// </summary>
        public void Dispose()
        {
            m_Process.Kill();
            m_Process.WaitForExit();
            // Polls the device list from adb until the serial is absent.
            WaitFor(() => !Device.Instance.DeviceOperator.Command("devices", -1, "").Contains(Serial));
            Thread.Sleep(500);
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs = 30000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                // Rechecks every 100 ms and fails the test once the timeout has elapsed.
                Assert.True(stopwatch.ElapsedMilliseconds < timeoutMs, "timed out waiting");
                Thread.Sleep(100);
            }
        }
    }
}
