/*
 * Checks DeviceProtocol and SerialConfigurationCommands with no window or port. The tests cover
 * refusing malformed protocol files, building set commands from placeholders, parsing replies by
 * their prefix, telling when a reply is complete, and confirming a configuration switch by its
 * echoed frame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Solnevik.AtConfig.Tests
{
    public class ProtocolTests
    {
        private static readonly DeviceProtocol BuiltIn = DeviceProtocol.LoadBuiltIn();
        /// <summary>
        /// The set template has two placeholders, so this one field stands for two values, host and
        /// port, and a reply must carry both.
        /// </summary>
        private static readonly FieldDefinition Server = new FieldDefinition
        {
            key = "host", label = "服务器", query = "AT+SERVER?", set_template = "AT+SERVER={host},{port}"
        };

        [Theory]
        [InlineData("not json", "设备配置格式无效")]
        [InlineData("{\"name\":\"x\",\"timeout_ms\":1,\"groups\":\"基础配置\",\"fields\":[],\"actions\":[]}", "设备配置格式无效")]
        [InlineData("{\"timeout_ms\":1,\"groups\":[],\"fields\":[],\"actions\":[]}", "设备配置缺少 name")]
        [InlineData("{\"name\":\"x\",\"timeout_ms\":1,\"groups\":[],\"fields\":[]}", "设备配置缺少 groups、fields 或 actions")]
        public void LoadRefusesWhatIsNotAProtocol(string json, string message)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, json);
            ProtocolException exception = Assert.Throws<ProtocolException>(() => DeviceProtocol.Load(path));
            File.Delete(path);
            // Only the start of the message is checked.
            Assert.StartsWith(message, exception.Message);
        }

        [Fact]
        public void SetCommandsAndRepliesFollowThePlaceholders()
        {
            var values = new Dictionary<string, string> { ["host"] = "h.example", ["port"] = "9000" };
            Assert.Equal("AT+SERVER=h.example,9000", BuiltIn.BuildSet(Server, values));
            values.Remove("port");
            // A missing placeholder value is refused, and the message names the field by its
            // label.
            Assert.Equal("服务器 不能为空", Assert.Throws<ProtocolException>(() => BuiltIn.BuildSet(Server, values)).Message);

            // The reply line is found by the +SERVER prefix taken from the query. Its
            // comma-separated values are trimmed and assigned to the placeholders in template
            // order, so "h.example, 9000" gives host=h.example and port=9000. A reply with one
            // value too few, or with a different prefix, throws.
            Dictionary<string, string> parsed = BuiltIn.ParseResponse(Server, "AT+SERVER?", "AT+SERVER?\r\n+SERVER: h.example, 9000\r\nOK\r\n");
            Assert.Equal(new[] { "host=h.example", "port=9000" }, parsed.Select(item => item.Key + "=" + item.Value));
            Assert.Throws<ProtocolException>(() => BuiltIn.ParseResponse(Server, "AT+SERVER?", "+SERVER: h.example\r\nOK\r\n"));
            Assert.Throws<ProtocolException>(() => BuiltIn.ParseResponse(Server, "AT+SERVER?", "+HOST: h.example,1\r\nOK\r\n"));
            // A field without a set template takes the one value itself.
            var imei = new FieldDefinition { key = "imei", label = "IMEI", query = "AT+IMEI?" };
            Assert.Equal("86", BuiltIn.ParseResponse(imei, "AT+IMEI?", "+IMEI: 86\r\nOK\r\n")["imei"]);
        }

        [Theory]
        [InlineData("+HOST: a\r\nOK", "pending")]
        [InlineData("+HOST: a\r\nOK\r\n", "ok")]
        [InlineData("\r\nERROR\r\n", "error")]
        [InlineData("+CME ERROR: 10\r\n", "error")]
        public void ResponsesEndWithAnOkOrErrorLine(string buffer, string state)
        {
            Assert.Equal(state, DeviceProtocol.ResponseState("AT+HOST?", buffer));
        }

        [Fact]
        public void LinkStatusIsReadFromTheActionsReplyLine()
        {
            // The prefix must match the action key, +MQTTSTATUS for mqtt_status. The first value 1
            // reads as online and the second, 17, as the CSQ. A wrong prefix or a non-numeric flag
            // throws.
            LinkStatus status = DeviceProtocol.ParseLinkStatus("+MQTTSTATUS: 1,17\r\nOK\r\n", "mqtt_status");
            Assert.True(status.Online);
            Assert.Equal(17, status.Csq);
            Assert.Throws<ProtocolException>(() => DeviceProtocol.ParseLinkStatus("+TCPSTATUS: 1,17\r\nOK\r\n", "mqtt_status"));
            Assert.Throws<ProtocolException>(() => DeviceProtocol.ParseLinkStatus("+TCPSTATUS: on,17\r\nOK\r\n", "tcp_status"));
        }

        [Fact]
        public void ASwitchIsConfirmedOnlyByTheSameFrame()
        {
            // The received bytes must equal the sent frame exactly. No bytes or a leading part of
            // the frame is pending; the other direction's frame or one extra byte is a mismatch. A
            // cut-off frame is not recognised as a command.
            byte[] enter = SerialConfigurationCommands.Create(true);
            Assert.Equal("pending", SerialConfigurationCommands.ResponseState(true, new List<byte>()));
            Assert.Equal("pending", SerialConfigurationCommands.ResponseState(true, enter.Take(3).ToList()));
            Assert.Equal("ok", SerialConfigurationCommands.ResponseState(true, enter.ToList()));
            Assert.Equal("mismatch", SerialConfigurationCommands.ResponseState(false, enter.ToList()));
            Assert.Equal("mismatch", SerialConfigurationCommands.ResponseState(true, enter.Concat(new byte[] { 13 }).ToList()));
            Assert.True(SerialConfigurationCommands.IsCommand(SerialConfigurationCommands.Create(false)));
            Assert.False(SerialConfigurationCommands.IsCommand(enter.Take(6).ToArray()));
        }
    }
}
