/*
 * Runs the form against DeviceLine, whose Port the form connects to; by default it answers like
 * the device, and a shell command given to its constructor replaces that behaviour. The tests
 * cover connecting, switching configuration mode with a byte frame that must come back unchanged,
 * and reading and writing fields one at a time or all at once. They also cover link queries,
 * factory reset, timeouts, manual sending, the log, and ports that vanish. Waits go through
 * WaitFor, and each assertion passes the status or terminal text as its failure message.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Solnevik.AtConfig.Tests
{
    public class SerialTests
    {
        [Fact]
        public void ConnectsAndSwitchesTheConfigurationMode()
        {
            using (var device = new DeviceLine())
            using (var driver = new FormDriver())
            {
                driver.Connect(device.Port);
                Assert.Equal("断开", driver.All<Button>().First(button => button.Text == "断开").Text);
                driver.Click("进入串口配置");
                Assert.True(driver.WaitFor(() => driver.Status == "进入串口配置：回包一致，已确认"), driver.Status);
                // The device echoes the switch frame, so the same bytes appear once as sent and
                // once as received.
                Assert.Contains("TX  AA 55 01 00 01 01 02", driver.Terminal);
                Assert.Contains("RX  AA 55 01 00 01 01 02", driver.Terminal);
                driver.Click("退出串口配置");
                Assert.True(driver.WaitFor(() => driver.Status == "退出串口配置：回包一致，已确认"), driver.Status);
                driver.Click("断开");
                Assert.True(driver.WaitFor(() => driver.Status == "未连接"), driver.Status);
            }
        }

        /// <summary>
        /// Returns a connected driver that is already in configuration mode, and the caller
        /// disposes it. Checking only the status suffix accepts any confirmed switch.
        /// </summary>
        private static FormDriver Configuring(DeviceLine device)
        {
            var driver = new FormDriver();
            driver.Connect(device.Port);
            driver.Click("进入串口配置");
            Assert.True(driver.WaitFor(() => driver.Status.EndsWith("已确认")), driver.Status);
            return driver;
        }

        [Fact]
        public void WritesAFieldAndReadsItBack()
        {
            using (var device = new DeviceLine())
            using (FormDriver driver = Configuring(device))
            {
                // Column 3 of a field's row is its write button and column 2 its read button. The
                // read replaces the local change with the value that was written.
                driver.Editor("服务器地址").Text = "device.example";
                ((Button)driver.Cell("服务器地址", 3)).PerformClick();
                Assert.True(driver.WaitFor(() => driver.State("服务器地址") == "成功"), driver.Terminal);
                driver.Editor("服务器地址").Text = "changed";
                ((Button)driver.Cell("服务器地址", 2)).PerformClick();
                Assert.True(driver.WaitFor(() => driver.Editor("服务器地址").Text == "device.example"), driver.Terminal);
                Assert.Equal("成功", driver.State("服务器地址"));
            }
        }

        [Fact]
        public void WritesAllReadsAllAndQueriesTheLink()
        {
            using (var device = new DeviceLine())
            using (FormDriver driver = Configuring(device))
            {
                driver.Editor("服务器地址").Text = "device.example";
                driver.Click("写入全部");
                // An idle queue together with success on the server port field means the whole
                // write batch has run.
                Assert.True(driver.WaitFor(() => driver.Queue == "空闲" && driver.State("服务器端口") == "成功"), driver.Terminal);
                driver.Click("查询 TCP 状态");
                Assert.True(driver.WaitFor(() => driver.Find<Label>("TCP 状态：已连接    信号强度 CSQ：23") != null), driver.Terminal);
                driver.Editor("服务器地址").Text = "changed";
                // The device still holds TCP from the write, so reading all returns the work mode
                // to TCP even though UDP was chosen locally.
                driver.Choose("工作模式", "UDP");
                driver.Click("读取全部");
                Assert.True(driver.WaitFor(() => driver.Queue == "空闲" && driver.Editor("服务器地址").Text == "device.example"), driver.Terminal);
                Assert.Equal("TCP", driver.Editor("工作模式").Text);
                // The MQTT group is off in TCP mode, so its fields were neither written nor read.
                Assert.Equal("", driver.State("MQTT 端口"));
            }
        }

        [Fact]
        public void FactoryResetClearsTheDeviceAndTheForm()
        {
            using (var device = new DeviceLine())
            using (FormDriver driver = Configuring(device))
            {
                driver.Editor("服务器地址").Text = "device.example";
                driver.Click("写入全部");
                Assert.True(driver.WaitFor(() => driver.Queue == "空闲"));
                // Accept answers the confirmation box that the reset shows before acting.
                driver.OnDialog(FormDriver.Accept);
                driver.Click("恢复出厂");
                Assert.True(driver.WaitFor(() => driver.Status == "恢复出厂完成，所有界面配置参数已清空"), driver.Status);
                Assert.Contains("确定要将设备恢复出厂设置吗？", driver.Dialogs.Single());
                Assert.Equal("无", driver.Editor("工作模式").Text);
                Assert.Equal("", driver.Editor("服务器地址").Text);
                // The device's own host is gone too.
                driver.Choose("工作模式", "TCP");
                // Reading into a non-empty editor succeeds and leaves it empty, which shows the
                // reply carried no host.
                driver.Editor("服务器地址").Text = "stale";
                ((Button)driver.Cell("服务器地址", 2)).PerformClick();
                Assert.True(driver.WaitFor(() => driver.State("服务器地址") == "成功"), driver.Terminal);
                Assert.Equal("", driver.Editor("服务器地址").Text);
            }
        }

        [Fact]
        public void AnEmptyFieldIsNotWritten()
        {
            using (var device = new DeviceLine())
            using (FormDriver driver = Configuring(device))
            {
                // The terminal text is saved first. If it is unchanged after a 200 ms pump,
                // neither the single write nor write all sent anything.
                string terminal = driver.Terminal;
                ((Button)driver.Cell("服务器地址", 3)).PerformClick();
                Assert.Equal("服务器地址 不能为空", driver.Status);
                driver.Click("写入全部");
                Assert.Equal("服务器地址 不能为空", driver.Status);
                FormDriver.Pump(200);
                Assert.Equal(terminal, driver.Terminal);
            }
        }

        [Fact]
        public void ADeviceOutsideConfigurationModeTimesOut()
        {
            using (var device = new DeviceLine())
            using (var driver = new FormDriver())
            {
                // Configuration mode is never entered here, and the read goes from waiting to
                // failed on the timeout.
                driver.Connect(device.Port);
                ((Button)driver.Cell("工作模式", 2)).PerformClick();
                Assert.Equal("等待", driver.State("工作模式"));
                Assert.True(driver.WaitFor(() => driver.State("工作模式") == "失败"));
                Assert.Equal("工作模式：等待设备响应超时", driver.Status);
            }
        }

        [Fact]
        public void SendsByHandAndKeepsTheLog()
        {
            using (var device = new DeviceLine())
            using (FormDriver driver = Configuring(device))
            {
                // The send box is the only combo box that accepts typed text.
                ComboBox send = driver.All<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDown);
                // With timestamps off, terminal lines start with the direction, so plain Contains
                // checks work.
                driver.Check("时间戳", false);
                send.Text = "AT+PORT?";
                driver.Click("发送");
                Assert.True(driver.WaitFor(() => driver.Terminal.Contains("RX  +PORT: 8000 OK")), driver.Terminal);
                Assert.Contains("TX  AT+PORT?", driver.Terminal);
                // HEX input ignores spaces; CR LF is still appended.
                driver.Check("HEX 发送", true);
                driver.Check("HEX 显示", true);
                send.Text = "41 54 2B 50 4F 52 54 3F";
                driver.Click("发送");
                Assert.True(driver.WaitFor(() => driver.Terminal.Contains("RX  2B 50 4F 52 54 3A 20 38 30 30 30 0D 0A 4F 4B 0D 0A")), driver.Terminal);
                Assert.Contains("TX  41 54 2B 50 4F 52 54 3F 0D 0A", driver.Terminal);
                // The history lists the newest entry first and keeps HEX input as it was typed.
                Assert.Equal(new[] { "41 54 2B 50 4F 52 54 3F", "AT+PORT?" }, send.Items.Cast<string>());
                // An odd digit count and a non-hex character are each refused before anything is
                // sent.
                send.Text = "415";
                driver.Click("发送");
                Assert.Equal("发送内容无效：HEX 字节数必须是偶数", driver.Status);
                send.Text = "4G";
                driver.Click("发送");
                Assert.Equal("发送内容无效：HEX 内容包含非法字符", driver.Status);
                // Only valid sends are counted. Sent: the 7-byte frame plus two sends of 8 bytes
                // and CR LF, 7 + 10 + 10 = 27. Received: the echoed frame plus two 17-byte
                // replies, 7 + 17 + 17 = 41.
                Assert.Equal("发送 27 B / 接收 41 B", driver.Counters);
                // With the display paused and the terminal cleared, the next send leaves the
                // terminal empty. The exported log still holds seven lines, starting with the
                // frame sent before the clear.
                driver.Check("暂停显示", true);
                driver.Click("清空显示");
                send.Text = "0D0A";
                driver.Click("发送");
                Assert.Equal("", driver.Terminal);
                string log = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log");
                driver.OnDialog(dialog => FormDriver.ChooseFile(dialog, log));
                driver.Click("导出日志");
                string[] lines = File.ReadAllLines(log);
                File.Delete(log);
                Assert.Equal(7, lines.Length);
                // Log lines carry a prefix before the direction, so only their ends are compared.
                // Each line pairs readable text, with CR LF written as escapes, and the hex bytes.
                Assert.EndsWith(" TX AA 55 01 00 01 01 02 | HEX AA 55 01 00 01 01 02", lines[0]);
                Assert.EndsWith(" RX +PORT: 8000\\r\\nOK | HEX 2B 50 4F 52 54 3A 20 38 30 30 30 0D 0A 4F 4B 0D 0A", lines[3]);
            }
        }

        [Fact]
        public void ASwitchNeedsTheSameFrameBack()
        {
            // A device that answers the frame with something else, and one that says nothing.
            using (var wrong = new DeviceLine("head -c 7 >/dev/null; printf OK; cat >/dev/null"))
            using (var silent = new DeviceLine("cat >/dev/null"))
            using (var driver = new FormDriver())
            {
                // The first device swallows the 7-byte frame and replies OK, which differs from
                // the frame. The second reads everything and never replies.
                driver.Connect(wrong.Port);
                driver.Click("进入串口配置");
                Assert.True(driver.WaitFor(() => driver.Status == "进入串口配置：回包与发送指令不一致"), driver.Status);
                driver.Click("断开");
                driver.Connect(silent.Port);
                driver.Click("退出串口配置");
                // With no reply the switch stays pending, and until it times out both reading all
                // and sending by hand are refused with the same status.
                Assert.Equal("退出串口配置指令已发送，等待回包确认", driver.Status);
                driver.Click("读取全部");
                Assert.Equal("正在等待串口配置切换回包，请稍后操作", driver.Status);
                driver.All<ComboBox>().Single(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = "AT";
                driver.Click("发送");
                Assert.Equal("正在等待串口配置切换回包，请稍后操作", driver.Status);
                // An explicit 4000 ms wait is given for the switch timeout.
                Assert.True(driver.WaitFor(() => driver.Status == "退出串口配置：等待回包超时", 4000), driver.Status);
            }
        }

        [Fact]
        public void ConnectingToAPortThatIsGoneFails()
        {
            using (var driver = new FormDriver())
            {
                using (var device = new DeviceLine())
                {
                    // The port is listed and selected while the device exists, and the device is
                    // disposed before connecting. Opening the port therefore fails, and the button
                    // keeps its connect label.
                    driver.Click("刷新");
                    ComboBox ports = driver.All<ComboBox>().First(box => box.Items.Cast<object>().Any(item => item.ToString() == device.Port));
                    ports.SelectedIndex = ports.FindStringExact(device.Port);
                }
                driver.Click("连接");
                Assert.True(driver.WaitFor(() => driver.Dialogs.Count == 1));
                Assert.Contains("打开串口失败：", driver.Dialogs[0]);
                Assert.Equal("连接", driver.Find<Button>("连接").Text);
            }
        }

        [Fact]
        public void ALostDeviceClosesTheConnection()
        {
            using (var driver = new FormDriver())
            {
                // Disposing the device right after connecting makes the next read fail, which
                // closes the connection and returns the button to its connect label.
                using (var device = new DeviceLine())
                    driver.Connect(device.Port);
                Assert.True(driver.WaitFor(() => driver.Status.StartsWith("串口读取失败：")), driver.Status);
                Assert.Equal("连接", driver.Find<Button>("连接").Text);
            }
        }
    }
}
