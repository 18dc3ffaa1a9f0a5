using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Solnevik.AtConfig
{
    internal sealed class DeviceProtocol
    {
        /// <summary>
        /// A {key} placeholder in a set template, such as {host} in AT+HOST={host}.
        /// </summary>
        private static readonly Regex Placeholder = new Regex("\\{(\\w+)\\}");

        private DeviceProtocol(Definition definition)
        {
            Definition = definition;
        }

        public Definition Definition { get; }

        public static DeviceProtocol LoadBuiltIn()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Solnevik.AtConfig.Resources.protocol.json"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return Parse(reader.ReadToEnd());
            }
        }

        public static DeviceProtocol Load(string path)
        {
            // Read failures stay IOException or UnauthorizedAccessException; only the content is
            // judged here.
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        private static DeviceProtocol Parse(string json)
        {
            Definition definition;
            try
            {
                definition = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Definition>(json);
            }
            catch (Exception exception)
            {
                // Bad JSON and JSON of the wrong shape fail in several exception types, and all of
                // them mean the file is not a protocol definition.
                throw new ProtocolException("设备配置格式无效：" + exception.Message, exception);
            }
            if (definition == null || string.IsNullOrWhiteSpace(definition.name))
                throw new ProtocolException("设备配置缺少 name");
            if (definition.groups == null || definition.fields == null || definition.actions == null)
                throw new ProtocolException("设备配置缺少 groups、fields 或 actions");
            if (definition.timeout_ms <= 0)
                throw new ProtocolException("设备配置的 timeout_ms 必须大于 0");
            return new DeviceProtocol(definition);
        }

        public string BuildSet(FieldDefinition field, IDictionary<string, string> values)
        {
            // Every placeholder takes its key's current value. A missing or empty value stops the
            // whole command, so nothing half-filled is sent.
            return Placeholder.Replace(field.set_template ?? string.Empty, match =>
            {
                if (!values.TryGetValue(match.Groups[1].Value, out string value) || string.IsNullOrEmpty(value))
                    throw new ProtocolException(field.label + " 不能为空");
                return value;
            });
        }

        /// <summary>
        /// "ok" once a line OK has arrived, "error" once a line ERROR or +CME ERROR: has, and
        /// "pending" before either.
        /// </summary>
        public static string ResponseState(string command, string buffer)
        {
            foreach (string line in CompleteLines(buffer))
            {
                if (line == "OK") return "ok";
                if (line == "ERROR" || line.StartsWith("+CME ERROR:", StringComparison.Ordinal)) return "error";
            }
            return "pending";
        }

        public Dictionary<string, string> ParseResponse(FieldDefinition field, string command, string buffer)
        {
            // AT+HOST? is answered by "+HOST: value". Its values go, in order, to the set
            // template's placeholders, or to the field itself when it has no set template.
            Match query = Regex.Match(command ?? string.Empty, "^AT\\+(.+)\\?$", RegexOptions.IgnoreCase);
            string prefix = "+" + query.Groups[1].Value + ":";
            string line = query.Success ? FindLine(buffer, prefix) : null;
            if (line == null) throw new ProtocolException(field.label + " 的回复中没有 " + prefix);
            string[] values = line.Substring(prefix.Length).Split(',').Select(value => value.Trim()).ToArray();
            List<string> keys = string.IsNullOrWhiteSpace(field.set_template)
                ? new List<string> { field.key }
                : Placeholder.Matches(field.set_template).Cast<Match>().Select(match => match.Groups[1].Value).ToList();
            if (values.Length != keys.Count)
                throw new ProtocolException(field.label + " 的回复值个数不符：" + line);
            var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < keys.Count; index++) parsed[keys[index]] = values[index];
            return parsed;
        }

        /// <summary>
        /// tcp_status is answered by "+TCPSTATUS: &lt;0|1&gt;,&lt;csq&gt;", mqtt_status by
        /// "+MQTTSTATUS: …": the action key upper-cased without its underscore.
        /// </summary>
        public static LinkStatus ParseLinkStatus(string buffer, string actionKey)
        {
            string prefix = "+" + actionKey.Replace("_", string.Empty).ToUpperInvariant() + ":";
            string[] values = FindLine(buffer, prefix)?.Substring(prefix.Length).Split(',') ?? new string[0];
            if (values.Length != 2
                || !int.TryParse(values[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int online)
                || !int.TryParse(values[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int csq))
                throw new ProtocolException("无法解析状态回复 " + prefix);
            return new LinkStatus(online == 1, csq);
        }

        private static string FindLine(string buffer, string prefix)
        {
            return CompleteLines(buffer).FirstOrDefault(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<string> CompleteLines(string buffer)
        {
            // Only lines already ended by CR LF count. The text after the last CR LF may still be
            // arriving.
            string[] parts = (buffer ?? string.Empty).Split(new[] { "\r\n" }, StringSplitOptions.None);
            return parts.Take(parts.Length - 1).Select(line => line.Trim());
        }
    }
}
