using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace Solnevik.AtConfig
{
    internal static class PortDiscovery
    {
        /// <summary>
        /// The machine's serial ports in name order: COM ports on Windows, /dev/ttyS*, ttyUSB*
        /// and ttyACM* devices under Mono.
        /// </summary>
        public static IList<PortItem> List()
        {
            return SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new PortItem { Name = name })
                .ToList();
        }
    }

    internal sealed class PortItem
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The port combo shows the name, or the description of an entry without a port, such
        /// as 未发现串口.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(Name) ? Description : Name;
        }
    }
}
