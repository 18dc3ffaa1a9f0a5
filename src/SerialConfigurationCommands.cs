using System.Collections.Generic;
using System.Linq;

namespace Solnevik.AtConfig
{
    /// <summary>
    /// The binary frame that switches the device's serial configuration mode:
    /// AA 55 (header, which no AT text starts with), 01 (serial configuration), 00 01 (one data
    /// byte follows), the mode at byte 5 (1 enters, 0 leaves) and a check byte, the low byte of
    /// the sum of bytes 0 to 5. The device confirms by sending the same frame back.
    /// </summary>
    internal static class SerialConfigurationCommands
    {
        private const int Length = 7;

        public static byte[] Create(bool enter)
        {
            var frame = new byte[] { 0xAA, 0x55, 0x01, 0x00, 0x01, (byte)(enter ? 1 : 0), 0 };
            frame[Length - 1] = (byte)frame.Take(Length - 1).Sum(value => value);
            return frame;
        }

        public static bool IsCommand(byte[] data)
        {
            return data != null && data.Length == Length
                && (data.SequenceEqual(Create(true)) || data.SequenceEqual(Create(false)));
        }

        /// <summary>
        /// "pending" while received is empty or still a beginning of the frame sent, "ok" when it
        /// is the whole frame, and "mismatch" as soon as it differs.
        /// </summary>
        public static string ResponseState(bool enter, IList<byte> received)
        {
            byte[] expected = Create(enter);
            if (received.Count > expected.Length || !received.SequenceEqual(expected.Take(received.Count)))
                return "mismatch";
            return received.Count == expected.Length ? "ok" : "pending";
        }
    }
}
