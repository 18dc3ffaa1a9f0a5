using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Solnevik.AtConfig
{
    /// <summary>
    /// One serial connection. Events may be raised on any thread: Received and reader faults come
    /// from the session's own reader thread.
    /// </summary>
    internal sealed class SerialSession : IDisposable
    {
        private SerialPort _port;

        public event EventHandler<SerialConnectionEventArgs> ConnectionChanged;
        public event EventHandler<SerialDataEventArgs> Received;
        public event EventHandler<SerialDataEventArgs> Sent;
        public event EventHandler<SerialFaultEventArgs> Faulted;

        public bool IsOpen
        {
            get
            {
                SerialPort port = _port;
                return port != null && port.IsOpen;
            }
        }

        public string PortName { get; private set; } = string.Empty;

        public void Open(string portName, int baudRate, int dataBits, string parity, double stopBits)
        {
            Close();
            // An empty port name, an unknown parity or stop bits value, or a port that cannot be
            // opened all throw to the caller.
            var port = new SerialPort(portName, baudRate, ToParity(parity), dataBits, ToStopBits(stopBits))
            {
                // The reader wakes every 100 ms, so it sees a closed session soon.
                ReadTimeout = 100,
                WriteTimeout = 2000
            };
            port.Open();
            PortName = portName;
            _port = port;
            // Mono never raises DataReceived, so the session reads on a thread of its own.
            new Thread(() => ReadLoop(port)) { IsBackground = true, Name = "串口读取 " + portName }.Start();
            ConnectionChanged?.Invoke(this, new SerialConnectionEventArgs(true, portName));
        }

        public void Close()
        {
            // Only the caller that takes the port closes it and reports the change, whether that
            // is the user, Dispose or a fault on the reader thread.
            SerialPort port = Interlocked.Exchange(ref _port, null);
            if (port == null) return;
            try { port.Close(); } catch (Exception) { }
            ConnectionChanged?.Invoke(this, new SerialConnectionEventArgs(false, PortName));
        }

        public void Send(byte[] data)
        {
            SerialPort port = _port;
            try
            {
                if (port == null) throw new InvalidOperationException("串口未打开");
                port.Write(data, 0, data.Length);
            }
            catch (Exception exception)
            {
                Fail("串口发送失败：" + exception.Message);
                return;
            }
            Sent?.Invoke(this, new SerialDataEventArgs(data));
        }

        public void Dispose()
        {
            Close();
        }

        private void ReadLoop(SerialPort port)
        {
            var buffer = new byte[4096];
            while (ReferenceEquals(_port, port))
            {
                int count;
                try
                {
                    count = port.Read(buffer, 0, buffer.Length);
                    // A serial read waits for at least one byte, so a read of none means the line
                    // has hung up, as a pseudo-terminal does when its device goes away.
                    if (count == 0) throw new IOException("设备已断开");
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception exception)
                {
                    // A read that fails because the session closed the port is not a fault.
                    if (ReferenceEquals(_port, port)) Fail("串口读取失败：" + exception.Message);
                    return;
                }
                if (ReferenceEquals(_port, port))
                    Received?.Invoke(this, new SerialDataEventArgs(buffer.Take(count).ToArray()));
            }
        }

        private void Fail(string message)
        {
            // The port is closed first, so the fault message is the last word the user sees.
            Close();
            Faulted?.Invoke(this, new SerialFaultEventArgs(message));
        }

        private static Parity ToParity(string parity)
        {
            switch (parity)
            {
                case "N": return Parity.None;
                case "O": return Parity.Odd;
                case "E": return Parity.Even;
                default: throw new ArgumentException("未知的校验方式：" + parity);
            }
        }

        private static StopBits ToStopBits(double stopBits)
        {
            if (stopBits == 1) return StopBits.One;
            if (stopBits == 1.5) return StopBits.OnePointFive;
            if (stopBits == 2) return StopBits.Two;
            throw new ArgumentException("未知的停止位：" + stopBits);
        }
    }
}
