using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Solnevik.AtConfig.Tests
{
    /// <summary>
    /// A pseudo-terminal under a ttyUSB name of the test's own, with socat joining it to a peer
    /// program: the device stand-in, or a shell line for a device that misbehaves.
    /// </summary>
    internal sealed class DeviceLine : IDisposable
    {
        private static int _count;
        private readonly Process _socat;

        public DeviceLine(string peer = null)
        {
            Port = "/dev/ttyUSB" + Process.GetCurrentProcess().Id + "x" + Interlocked.Increment(ref _count);
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceStub.exe");
            _socat = Process.Start(new ProcessStartInfo("socat",
                "PTY,link=" + Port + ",raw,echo=0 SYSTEM:'" + (peer ?? "exec mono " + stub) + "'")
            { UseShellExecute = false });
            var watch = Stopwatch.StartNew();
            while (!File.Exists(Port) && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
        }

        public string Port { get; }

        public void Dispose()
        {
            // socat ends its peer when it stops.
            if (!_socat.HasExited) _socat.Kill();
            _socat.WaitForExit(5000);
            File.Delete(Port);
        }
    }
}
