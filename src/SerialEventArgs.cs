using System;

namespace Solnevik.AtConfig
{
    internal sealed class SerialConnectionEventArgs : EventArgs
    {
        public SerialConnectionEventArgs(bool connected, string portName)
        {
            Connected = connected;
            PortName = portName;
        }

        public bool Connected { get; }
        public string PortName { get; }
    }

    internal sealed class SerialDataEventArgs : EventArgs
    {
        public SerialDataEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    internal sealed class SerialFaultEventArgs : EventArgs
    {
        public SerialFaultEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
