/*
 * Drives the configuration window through FormDriver and checks what a user sees. The tests cover
 * the layout built from the built-in protocol, settings that a restart restores, export and import
 * of field values, the work mode enabling groups, and loading another protocol file. Dialogs are
 * answered by a handler registered with OnDialog before the click that opens them, and their
 * messages are read back from Dialogs.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Solnevik.AtConfig.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Returns a random .json path in the temp folder and writes content only when it is given.
        /// Calling TempFile() with no argument therefore yields a path with no file yet, for an
        /// export to create. The caller deletes the file.
        /// </summary>
        private static string TempFile(string content = null)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
            if (content != null) File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void OpensTheFormOfTheBuiltInProtocol()
        {
            using (var driver = new FormDriver())
            {
                Assert.Equal("syrodor4G 配置工具", driver.Form.Text);
                foreach (string text in new[] { "端口：", "波特率：", "数据位：", "校验：", "停止位：" })
                    Assert.NotNull(driver.Find<Label>(text));
                foreach (string text in new[] { "刷新", "连接", "读取全部", "写入全部", "恢复界面默认值", "进入串口配置", "导入配置", "发送", "清空显示", "导出日志" })
                    Assert.NotNull(driver.Find<Button>(text));
                // Groups are ordered by vertical position, so this checks both their titles and
                // their top-to-bottom order.
                Assert.Equal(new[] { "基础配置", "TCP/UDP 配置", "MQTT 配置", "设备操作" },
                    driver.All<GroupBox>().OrderBy(group => group.Top).Select(group => group.Text));
                Assert.Equal("未连接", driver.Status);
                Assert.Equal("发送 0 B / 接收 0 B", driver.Counters);
            }
        }

        [Fact]
        public void TheNextStartRestoresWhatClosingSaved()
        {
            using (var driver = new FormDriver())
            {
                // The first window is changed and then disposed. The second, opened with
                // clearSettings: false, must show what the first one saved.
                driver.Form.ClientSize = new Size(1100, 760);
                FormDriver.Pump(50);
                driver.All<SplitContainer>().Single().SplitterDistance = 600;
                driver.Find<ComboBox>("9600").SelectedItem = "115200";
                // Index 2 of the parity list is the entry the reopened form is expected to show,
                // found below by its text.
                driver.Find<ComboBox>("无校验").SelectedIndex = 2;
                driver.Choose("工作模式", "MQTT");
                driver.Editor("MQTT 服务器").Text = "broker.example";
                driver.Editor("密码").Text = "secret";
            }
            using (var driver = new FormDriver(clearSettings: false))
            {
                Assert.Equal(new Size(1100, 760), driver.Form.ClientSize);
                Assert.Equal(600, driver.All<SplitContainer>().Single().SplitterDistance);
                Assert.NotNull(driver.Find<ComboBox>("115200"));
                Assert.NotNull(driver.Find<ComboBox>("偶校验"));
                Assert.Equal("MQTT", driver.Editor("工作模式").Text);
                Assert.Equal("broker.example", driver.Editor("MQTT 服务器").Text);
                // The password is sensitive and never stored.
                Assert.Equal("", driver.Editor("密码").Text);
            }
        }

        [Fact]
        public void ExportedValuesImportBack()
        {
            string path = TempFile();
            using (var driver = new FormDriver())
            {
                driver.Choose("工作模式", "UDP");
                driver.Editor("服务器地址").Text = "server.example";
                // The handler answers the next file dialog with path, so the export writes there.
                // The same handler is registered again before the import.
                driver.OnDialog(dialog => FormDriver.ChooseFile(dialog, path));
                driver.Click("导出配置");
                Assert.Contains("\"format\": \"solnevik-at-form-config\"", File.ReadAllText(path));
                // Resetting to defaults brings back TCP and an empty server address, so the values
                // checked after the import can only come from the file.
                driver.Click("恢复界面默认值");
                Assert.Equal("TCP", driver.Editor("工作模式").Text);
                Assert.Equal("", driver.Editor("服务器地址").Text);
                driver.OnDialog(dialog => FormDriver.ChooseFile(dialog, path));
                driver.Click("导入配置");
                Assert.Equal("UDP", driver.Editor("工作模式").Text);
                Assert.Equal("UDP", driver.Editor("网络协议").Text);
                Assert.Equal("server.example", driver.Editor("服务器地址").Text);
                // Only the two file dialogs appeared, so no message box followed either the export
                // or the import.
                Assert.Empty(driver.Dialogs.Skip(2));
            }
            File.Delete(path);
        }

        /// <summary>
        /// Each row is a file the import must refuse, with the message it must show: a wrong format
        /// name, version 2, a version that is not a number (reported only as a failed import), no
        /// values object, and an option value outside the list.
        /// </summary>
        [Theory]
        [InlineData("{\"format\":\"other\",\"version\":1,\"values\":{}}", "不是有效的山河行 AT 表单配置文件")]
        [InlineData("{\"format\":\"solnevik-at-form-config\",\"version\":2,\"values\":{}}", "不支持的配置文件版本")]
        [InlineData("{\"format\":\"solnevik-at-form-config\",\"version\":\"one\",\"values\":{}}", "导入失败")]
        [InlineData("{\"format\":\"solnevik-at-form-config\",\"version\":1}", "配置文件缺少 values 对象")]
        [InlineData("{\"format\":\"solnevik-at-form-config\",\"version\":1,\"values\":{\"server_host\":\"x\",\"work_mode\":\"9\"}}", "配置字段值无效：work_mode 的选项值无效：9")]
        public void ImportRefusesWhatIsNotAFormConfiguration(string content, string message)
        {
            string path = TempFile(content);
            using (var driver = new FormDriver())
            {
                driver.OnDialog(dialog => FormDriver.ChooseFile(dialog, path));
                driver.Click("导入配置");
                // The refusal is read from the last dialog, which comes after the file chooser. In
                // the last row server_host "x" is given along with the invalid work_mode "9", so
                // the empty server address checked next shows that nothing from the file stayed.
                Assert.Contains(message, driver.Dialogs.Last());
                // A half-applied import is rolled back.
                Assert.Equal("", driver.Editor("服务器地址").Text);
            }
            File.Delete(path);
        }

        [Fact]
        public void TheWorkModeChoosesTheActiveGroups()
        {
            using (var driver = new FormDriver())
            {
                GroupBox network = driver.Find<GroupBox>("TCP/UDP 配置");
                GroupBox mqtt = driver.Find<GroupBox>("MQTT 配置");
                // UDP enables the network group, MQTT the MQTT group, and 无 neither. The status
                // query button of a disabled group is disabled with it.
                driver.Choose("工作模式", "UDP");
                Assert.True(network.Enabled);
                Assert.False(mqtt.Enabled);
                Assert.Equal("UDP", driver.Editor("网络协议").Text);
                Assert.False(driver.Find<Button>("查询 MQTT 状态").Enabled);
                driver.Choose("工作模式", "MQTT");
                Assert.False(network.Enabled);
                Assert.True(mqtt.Enabled);
                Assert.False(driver.Find<Button>("查询 TCP 状态").Enabled);
                driver.Choose("工作模式", "无");
                Assert.False(network.Enabled || mqtt.Enabled);
                Assert.False(driver.Find<Button>("查询 TCP 状态").Enabled || driver.Find<Button>("查询 MQTT 状态").Enabled);
                // The link works both ways: with the work mode on TCP, choosing UDP as the network
                // protocol moves the work mode to UDP.
                driver.Choose("工作模式", "TCP");
                driver.Choose("网络协议", "UDP");
                Assert.Equal("UDP", driver.Editor("工作模式").Text);
            }
        }

        [Fact]
        public void LoadsAProtocolFileAndKeepsTheFormOnABrokenOne()
        {
            // A protocol with timeout_ms 0 must be refused. The valid one has a single group,
            // field and action, so the form it builds lacks the built-in MQTT group.
            string broken = TempFile("{\"name\":\"坏\",\"timeout_ms\":0,\"groups\":[],\"fields\":[],\"actions\":[]}");
            string valid = TempFile("{\"name\":\"测试终端\",\"timeout_ms\":500,\"groups\":[\"基础配置\"],"
                + "\"fields\":[{\"key\":\"apn\",\"label\":\"接入点\",\"group\":\"基础配置\",\"query\":\"AT+APN?\"}],"
                + "\"actions\":[{\"key\":\"reboot\",\"label\":\"重启\",\"command\":\"AT+REBOOT\"}]}");
            using (var driver = new FormDriver())
            {
                // The first item of the title label's context menu opens a protocol file through a
                // file dialog.
                ToolStripItem load = driver.Find<Label>("syrodor4G 配置工具").ContextMenuStrip.Items[0];
                driver.OnDialog(dialog => FormDriver.ChooseFile(dialog, broken));
                load.PerformClick();
                Assert.Contains("配置加载失败：设备配置的 timeout_ms 必须大于 0", driver.Dialogs.Last());
                // After the refused load, the built-in form and its MQTT group are still in place.
                Assert.NotNull(driver.Find<GroupBox>("MQTT 配置"));
                driver.OnDialog(dialog => FormDriver.ChooseFile(dialog, valid));
                load.PerformClick();
                Assert.Equal("测试终端", driver.Form.Text);
                Assert.Null(driver.Find<GroupBox>("MQTT 配置"));
                Assert.NotNull(driver.Editor("接入点"));
                Assert.NotNull(driver.Find<Button>("重启"));
            }
            File.Delete(broken);
            File.Delete(valid);
        }
    }
}
