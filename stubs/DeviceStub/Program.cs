using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Solnevik.AtConfig.DeviceStub
{
    /// <summary>
    /// Stand-in for the 4G data terminal, which is not on this machine. It reads the serial line
    /// on standard input and answers on standard output; socat joins it to a pseudo-terminal.
    /// It holds the settings that the built-in protocol reads and writes, from its own factory
    /// values, and answers only in serial configuration mode, as the device does.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The signal strength the stand-in reports, as a device with fair reception would.
        /// </summary>
        private const int Csq = 23;
        private const int FrameLength = 7;

        private static readonly Dictionary<string, string> Factory = new Dictionary<string, string>
        {
            ["WORKMODE"] = "0",
            ["NETPROTOCOL"] = "TCP",
            ["HOST"] = "",
            ["PORT"] = "8000",
            ["MQTTHOST"] = "",
            ["MQTTPORT"] = "1883",
            ["MQTTCLIENTID"] = "",
            ["MQTTUSER"] = "",
            ["MQTTPASSWORD"] = ""
        };

        private static Dictionary<string, string> _settings = new Dictionary<string, string>(Factory);
        private static bool _configuring;
        private static Stream _output;

        private static void Main()
        {
            Stream input = Console.OpenStandardInput();
            _output = Console.OpenStandardOutput();
            var pending = new List<byte>();
            var buffer = new byte[256];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending.AddRange(buffer.Take(count));
                Process(pending);
            }
        }

        private static void Process(List<byte> pending)
        {
            while (pending.Count > 0)
            {
                // A configuration frame starts with AA, which no AT text does. A valid one is sent
                // back and switches the mode; anything else of that length is dropped.
                if (pending[0] == 0xAA)
                {
                    if (pending.Count < FrameLength) return;
                    byte[] frame = pending.Take(FrameLength).ToArray();
                    pending.RemoveRange(0, FrameLength);
                    if (IsConfigurationFrame(frame))
                    {
                        _configuring = frame[5] == 1;
                        Write(frame);
                    }
                    continue;
                }
                int end = pending.FindIndex(value => value == '\r' || value == '\n');
                if (end < 0) return;
                string line = Encoding.UTF8.GetString(pending.Take(end).ToArray()).Trim();
                pending.RemoveRange(0, end + 1);
                // Outside configuration mode the line carries data, and the device says nothing.
                if (_configuring && line.Length > 0) Write(Encoding.UTF8.GetBytes(Answer(line)));
            }
        }

        /// <summary>
        /// AA 55 01 00 01, the mode (1 enters, 0 leaves), and the low byte of the sum of the six
        /// bytes before it.
        /// </summary>
        private static bool IsConfigurationFrame(byte[] frame)
        {
            return frame[1] == 0x55 && frame[2] == 0x01 && frame[3] == 0x00 && frame[4] == 0x01
                && frame[5] <= 1 && frame[6] == (byte)frame.Take(6).Sum(value => value);
        }

        private static string Answer(string line)
        {
            Match query = Regex.Match(line, "^AT\\+(\\w+)\\?$", RegexOptions.IgnoreCase);
            Match set = Regex.Match(line, "^AT\\+(\\w+)=(.*)$", RegexOptions.IgnoreCase);
            string name = (query.Success ? query : set).Groups[1].Value.ToUpperInvariant();
            if (string.Equals(line, "AT+RESTORE", StringComparison.OrdinalIgnoreCase))
            {
                _settings = new Dictionary<string, string>(Factory);
                return "OK\r\n";
            }
            if (query.Success && (name == "TCPSTATUS" || name == "MQTTSTATUS"))
                return "+" + name + ": " + (IsOnline(name) ? "1" : "0") + "," + Csq + "\r\nOK\r\n";
            if (query.Success && _settings.TryGetValue(name, out string value))
                return "+" + name + ": " + value + "\r\nOK\r\n";
            if (set.Success && _settings.ContainsKey(name))
            {
                _settings[name] = set.Groups[2].Value;
                return "OK\r\n";
            }
            return "ERROR\r\n";
        }

        /// <summary>
        /// A link is online when the work mode selects it and its server host is set.
        /// </summary>
        private static bool IsOnline(string status)
        {
            string mode = _settings["WORKMODE"];
            if (status == "TCPSTATUS") return (mode == "1" || mode == "2") && _settings["HOST"].Length > 0;
            return mode == "3" && _settings["MQTTHOST"].Length > 0;
        }

        private static void Write(byte[] data)
        {
            _output.Write(data, 0, data.Length);
            _output.Flush();
        }
    }
}
