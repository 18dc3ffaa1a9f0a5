/*
 * Builds a serial-port configuration window with two sides: a left panel generated from the loaded
 * device protocol's groups, fields and actions, and a right terminal that shows TX and RX traffic.
 * Read, write and action buttons turn fields into command strings and put them in one queue.
 * StartNext sends one command at a time, OnReceived gathers the reply until
 * DeviceProtocol.ResponseState reports ok or error, and FinishCurrent or the command timer ends it
 * and schedules the next. A separate one-shot exchange for entering or leaving serial
 * configuration blocks the queue while _serialConfigurationPending has a value. Received bytes are
 * buffered and flushed in batches to the terminal and the raw log, and window, serial and
 * persistent field values are saved to settings on close and restored at startup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Solnevik.AtConfig
{
    /// <summary>
    /// Holds all UI, queue and serial state. Serial events arrive through RunOnUi and the timers
    /// are WinForms timers, so the queue, buffers and controls are all changed on the UI thread.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Palette shared by the builders and styling helpers below; PanelBack and DisabledBack are
        /// swapped by SetGroupEnabled to show enabled and disabled groups.
        /// </summary>
        private static readonly Color PageBack = Color.FromArgb(236, 242, 248);
        private static readonly Color PanelBack = Color.White;
        private static readonly Color DisabledBack = Color.FromArgb(240, 243, 246);
        private static readonly Color Border = Color.FromArgb(186, 200, 214);
        private static readonly Color Blue = Color.FromArgb(22, 119, 193);
        private static readonly Color DarkBlue = Color.FromArgb(10, 77, 128);
        private static readonly Color TextColor = Color.FromArgb(34, 54, 74);
        private static readonly Color Muted = Color.FromArgb(91, 112, 132);
        private static readonly Color Success = Color.FromArgb(22, 128, 60);
        private static readonly Color Failure = Color.FromArgb(198, 40, 40);

        /// <summary>
        /// Source of ConnectionChanged, Received, Sent and Faulted events, which WireSerialEvents
        /// routes to the handlers below.
        /// </summary>
        private readonly SerialSession _serial = new SerialSession();
        private readonly AppSettings _settings = new AppSettings();
        /// <summary>
        /// Commands waiting to be sent. Only one command is in flight at a time, held in _current,
        /// and StartNext takes the next one only after FinishCurrent clears it.
        /// </summary>
        private readonly Queue<QueuedCommand> _queue = new Queue<QueuedCommand>();
        /// <summary>
        /// Every sent chunk (added in OnSent) and every flushed received batch (added in
        /// FlushRxDisplayBuffer), kept for ExportLog; the terminal's clear button empties only the
        /// RichTextBox, not this list.
        /// </summary>
        private readonly List<RawLogEntry> _rawLog = new List<RawLogEntry>();
        /// <summary>
        /// Received bytes not yet printed. During a serial configuration exchange it also serves as
        /// the reply that SerialConfigurationCommands.ResponseState checks, so flushing it at the
        /// wrong moment would discard that reply.
        /// </summary>
        private readonly List<byte> _rxDisplayBuffer = new List<byte>();
        /// <summary>
        /// Editor control for each field key, compared case-insensitively; its key set also decides
        /// which keys Values, SetValue and imports act on.
        /// </summary>
        private readonly Dictionary<string, Control> _editors = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-field status labels, created only for fields that have a query or a set_template, so
        /// lookups here can miss.
        /// </summary>
        private readonly Dictionary<string, Label> _fieldStates = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GroupBox> _groupBoxes = new Dictionary<string, GroupBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Action buttons by action key; UpdateModeAvailability looks up "tcp_status" and
        /// "mqtt_status" here to enable them by work mode.
        /// </summary>
        private readonly Dictionary<string, Button> _actionButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);

        private DeviceProtocol _protocol;
        /// <summary>
        /// The command sent and awaiting its reply; null means no command is in flight.
        /// </summary>
        private QueuedCommand _current;
        /// <summary>
        /// UTF-8 text of everything received since _current was sent; StartNext resets it so one
        /// reply is never mixed with the previous one.
        /// </summary>
        private string _responseBuffer = string.Empty;
        /// <summary>
        /// Time of the first byte in _rxDisplayBuffer, so a flushed batch is stamped with when it
        /// started arriving rather than when it was printed.
        /// </summary>
        private DateTime _rxDisplayTimestamp;
        /// <summary>
        /// Re-entrancy guard between the work_mode and net_protocol combos, whose change handlers
        /// set each other's value.
        /// </summary>
        private bool _syncingMode;
        /// <summary>
        /// Guard for ResizeLeftChildren, because setting child widths and AutoScroll raises
        /// ClientSizeChanged, which calls it again.
        /// </summary>
        private bool _resizingLeftChildren;
        /// <summary>
        /// Null when no serial configuration exchange is running; true while waiting for the reply
        /// to the enter command, false while waiting for the reply to the exit command.
        /// </summary>
        private bool? _serialConfigurationPending;
        /// <summary>
        /// Stored window size and splitter position are used only when the saved
        /// "window/layoutVersion" equals this value; otherwise defaults apply.
        /// </summary>
        private const int WindowLayoutVersion = 2;
        /// <summary>
        /// Byte totals shown in the status strip; OnSent adds to _txCount and OnReceived to
        /// _rxCount.
        /// </summary>
        private long _txCount;
        private long _rxCount;

        private FlowLayoutPanel _serialBar;
        private ComboBox _portCombo;
        private ComboBox _baudCombo;
        private ComboBox _dataBitsCombo;
        private ComboBox _parityCombo;
        private ComboBox _stopBitsCombo;
        private Button _connectButton;
        private Button _enterConfigurationButton;
        private Button _exitConfigurationButton;
        private SplitContainer _splitter;
        private FlowLayoutPanel _leftFlow;
        private Panel _leftHeader;
        private Label _titleLabel;
        private Label _deviceStatus;
        private RichTextBox _terminal;
        private CheckBox _hexDisplay;
        private CheckBox _timestamps;
        private CheckBox _autoScroll;
        private CheckBox _pauseDisplay;
        private ComboBox _sendCombo;
        private CheckBox _sendHex;
        private CheckBox _appendCrlf;
        private StatusStrip _statusStrip;
        private ToolStripStatusLabel _connectionStatus;
        private ToolStripStatusLabel _queueStatus;
        private ToolStripStatusLabel _counterStatus;
        /// <summary>
        /// Per-command reply timeout; its tick fails the current command through FinishCurrent.
        /// </summary>
        private Timer _commandTimer;
        /// <summary>
        /// Quiet-period timer for idle RX data: printing waits until no bytes arrive for its
        /// interval.
        /// </summary>
        private Timer _rxDisplayTimer;
        /// <summary>
        /// Reply timeout for the serial configuration exchange.
        /// </summary>
        private Timer _serialConfigurationTimer;
        /// <summary>
        /// The one pending timer that restores the connection text after SetStatus; replaced on
        /// every SetStatus call.
        /// </summary>
        private Timer _statusTimer;

        /// <summary>
        /// Order matters: the protocol must load before BuildWindow reads its definition, and
        /// RestoreSettings needs the editors and serial combos BuildWindow creates. RefreshPorts
        /// runs after them and falls back to the stored port name when the combo has no selection
        /// yet.
        /// </summary>
        public MainForm()
        {
            _protocol = DeviceProtocol.LoadBuiltIn();
            BuildWindow();
            WireSerialEvents();
            RestoreSettings();
            RefreshPorts();
            // The splitter is sized only once the form is shown, because its final client width is
            // not known earlier.
            Shown += (_, __) =>
            {
                // Worked example: a client width of 1277 with a 3-pixel splitter gives 1274, so
                // the minimum panel sizes stay 420 and 400, and the default split is round(1274 ×
                // 0.57) = 726. Below 900 the value is raised to 900.
                int availableWidth = Math.Max(900, _splitter.ClientSize.Width - _splitter.SplitterWidth);
                _splitter.Panel1MinSize = Math.Min(420, availableWidth / 2);
                _splitter.Panel2MinSize = Math.Min(400, availableWidth / 2);
                int defaultSplit = (int)Math.Round(availableWidth * 0.57);
                // A stored splitter position is used only when the saved layout version matches;
                // otherwise the 57% default applies.
                int storedSplit = _settings.GetInt("window/layoutVersion", 0) == WindowLayoutVersion
                    ? _settings.GetInt("window/splitter", defaultSplit)
                    : defaultSplit;
                // Clamps the split between Panel1MinSize and the width left after Panel2MinSize;
                // with a client width of 1277 a stored 1000 becomes 1277 − 3 − 400 = 874.
                _splitter.SplitterDistance = Math.Max(_splitter.Panel1MinSize,
                    Math.Min(storedSplit, _splitter.ClientSize.Width - _splitter.SplitterWidth - _splitter.Panel2MinSize));
                // Called again because moving the splitter changed the left panel's width.
                ResizeLeftChildren();
            };
            FormClosing += OnFormClosing;
        }

        private void BuildWindow()
        {
            // The window title comes from the protocol definition; LoadProtocol sets it again when
            // another definition is loaded.
            Text = _protocol.Definition.name;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 811);
            MinimumSize = new Size(1050, 720);
            BackColor = PageBack;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            // Any failure to get the executable's icon is ignored and the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _serialBar = BuildSerialBar();
            _statusStrip = BuildStatusStrip();

            // This SplitterDistance is provisional; the Shown handler replaces it with the stored
            // or computed value.
            _splitter = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 560,
                SplitterWidth = 3,
                BackColor = Color.FromArgb(188, 204, 220)
            };
            _splitter.Panel1.BackColor = PageBack;
            _splitter.Panel2.BackColor = PageBack;

            _leftFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = false,
                FlowDirection = FlowDirection.TopDown,
                BackColor = PageBack,
                Padding = new Padding(4, 3, 3, 3)
            };
            // Children of the flow panel do not stretch themselves, so their widths are recomputed
            // whenever its client area changes.
            _leftFlow.ClientSizeChanged += (_, __) => ResizeLeftChildren();
            _splitter.Panel1.Controls.Add(_leftFlow);
            _splitter.Panel2.Controls.Add(BuildTerminalPanel());

            // The Fill splitter is added before the edge-docked bars; WinForms docks the controls
            // added later first, so the serial bar and status strip claim their edges and the
            // splitter fills what remains.
            Controls.Add(_splitter);
            Controls.Add(_serialBar);
            Controls.Add(_statusStrip);

            // Each tick fails the current command as a timeout. StartNext resets the interval
            // before each send with a 100 ms floor.
            _commandTimer = new Timer { Interval = _protocol.Definition.timeout_ms };
            _commandTimer.Tick += (_, __) => FinishCurrent("error", "等待设备响应超时");
            _rxDisplayTimer = new Timer { Interval = 120 };
            // Each received chunk restarts this one-shot timer while idle, so idle traffic is
            // printed once 120 ms pass with no new bytes. It flushes only when no command or
            // configuration exchange is pending, because those paths flush at their own points.
            _rxDisplayTimer.Tick += (_, __) =>
            {
                _rxDisplayTimer.Stop();
                if (_current == null && !_serialConfigurationPending.HasValue) FlushRxDisplayBuffer();
            };
            // The interval has a floor of 100 ms, so a timeout_ms of 0 still gives 100.
            _serialConfigurationTimer = new Timer { Interval = Math.Max(100, _protocol.Definition.timeout_ms) };
            _serialConfigurationTimer.Tick += (_, __) =>
                CompleteSerialConfiguration(false, "等待回包超时");

            // Builds the left panel from the protocol; it is run again by LoadProtocol when a new
            // definition replaces the current one.
            RebuildConfigurationForm();
        }

        private FlowLayoutPanel BuildSerialBar()
        {
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                BackColor = Color.White,
                Padding = new Padding(6, 5, 4, 3),
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };
            _portCombo = CreateCombo(255);
            // The baud, data-bit and stop-bit items are plain strings, parsed in ToggleConnection
            // with the invariant culture; the defaults are 9600, 8, no parity and 1.
            _baudCombo = CreateCombo(100, new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            _baudCombo.SelectedItem = "9600";
            _dataBitsCombo = CreateCombo(62, new[] { "5", "6", "7", "8" });
            _dataBitsCombo.SelectedItem = "8";
            _parityCombo = CreateCombo(100);
            // Parity items show a label but carry a one-letter value that ToggleConnection and
            // SaveSettings read through ValueItem.Value.
            _parityCombo.Items.Add(new ValueItem("无校验", "N"));
            _parityCombo.Items.Add(new ValueItem("奇校验", "O"));
            _parityCombo.Items.Add(new ValueItem("偶校验", "E"));
            _parityCombo.SelectedIndex = 0;
            _stopBitsCombo = CreateCombo(75, new[] { "1", "1.5", "2" });
            _stopBitsCombo.SelectedItem = "1";
            var refreshButton = CreateButton("刷新", 48);
            refreshButton.Click += (_, __) => RefreshPorts();
            _connectButton = CreateButton("连接", 96, true);
            _connectButton.Height = 32;
            _connectButton.Click += (_, __) => ToggleConnection();

            AddSerialItem(bar, "端口：", _portCombo);
            bar.Controls.Add(refreshButton);
            AddSerialItem(bar, "波特率：", _baudCombo);
            AddSerialItem(bar, "数据位：", _dataBitsCombo);
            AddSerialItem(bar, "校验：", _parityCombo);
            AddSerialItem(bar, "停止位：", _stopBitsCombo);
            bar.Controls.Add(_connectButton);
            // Draws a one-pixel line along the bar's bottom edge to separate it from the content.
            bar.Paint += (_, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(205, 217, 229)))
                    e.Graphics.DrawLine(pen, 0, bar.ClientSize.Height - 1, bar.ClientSize.Width, bar.ClientSize.Height - 1);
            };
            return bar;
        }

        private static void AddSerialItem(FlowLayoutPanel panel, string caption, Control control)
        {
            panel.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 6, 2, 0),
                ForeColor = TextColor,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            });
            panel.Controls.Add(control);
        }

        private StatusStrip BuildStatusStrip()
        {
            var strip = new StatusStrip { Dock = DockStyle.Bottom, BackColor = Color.FromArgb(230, 238, 247), SizingGrip = false };
            // Spring makes this label take the free width; SetStatus also writes messages here,
            // later restored to the connection text.
            _connectionStatus = new ToolStripStatusLabel("未连接") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            _queueStatus = new ToolStripStatusLabel("空闲");
            _counterStatus = new ToolStripStatusLabel("发送 0 B / 接收 0 B");
            strip.Items.Add(_connectionStatus);
            strip.Items.Add(_queueStatus);
            strip.Items.Add(_counterStatus);
            return strip;
        }

        private Control BuildTerminalPanel()
        {
            var container = new Panel { Dock = DockStyle.Fill, BackColor = PageBack, Padding = new Padding(7, 5, 8, 5) };
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 35,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.White,
                Padding = new Padding(4, 1, 2, 0)
            };
            _hexDisplay = CreateCheckBox("HEX 显示");
            _timestamps = CreateCheckBox("时间戳", true);
            _autoScroll = CreateCheckBox("自动滚动", true);
            _pauseDisplay = CreateCheckBox("暂停显示");
            var clearButton = CreateButton("清空显示", 68);
            // Clears only the visible terminal; the raw log behind ExportLog keeps its entries.
            clearButton.Click += (_, __) => _terminal.Clear();
            var exportButton = CreateButton("导出日志", 68);
            exportButton.Click += (_, __) => ExportLog();
            toolbar.Controls.AddRange(new Control[] { _hexDisplay, _timestamps, _autoScroll, _pauseDisplay, clearButton, exportButton });

            var sendBar = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 31,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.White,
                Padding = new Padding(0, 3, 0, 0)
            };
            sendBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sendBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            sendBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            sendBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
            // The send box is editable (DropDown) so text can be typed, while its item list holds
            // the last 30 distinct sent texts from ManualSend.
            _sendCombo = new BorderedComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDown,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 0, 4, 0)
            };
            // Enter sends the text; SuppressKeyPress stops the key from also reaching the combo
            // box.
            _sendCombo.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    ManualSend();
                }
            };
            _sendHex = CreateCheckBox("HEX 发送");
            _appendCrlf = CreateCheckBox("追加 CRLF", true);
            var sendButton = CreateButton("发送", 44);
            sendButton.Dock = DockStyle.Fill;
            sendButton.Click += (_, __) => ManualSend();
            sendBar.Controls.Add(_sendCombo, 0, 0);
            sendBar.Controls.Add(_sendHex, 1, 0);
            sendBar.Controls.Add(_appendCrlf, 2, 0);
            sendBar.Controls.Add(sendButton, 3, 0);

            // Read-only and without word wrap, so each TX or RX batch occupies one terminal line
            // as AppendTerminal formats it.
            _terminal = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(251, 253, 255),
                ForeColor = Color.FromArgb(23, 37, 52),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 10.0F),
                DetectUrls = false,
                WordWrap = false,
                HideSelection = false
            };
            // Same docking order as the form: the Fill terminal is added first so the toolbar and
            // send bar take their edges.
            container.Controls.Add(_terminal);
            container.Controls.Add(toolbar);
            container.Controls.Add(sendBar);
            return container;
        }

        private void RebuildConfigurationForm()
        {
            _leftFlow.SuspendLayout();
            // Controls.Clear does not dispose the removed controls, so the old ones are disposed
            // explicitly before clearing.
            foreach (Control control in _leftFlow.Controls.Cast<Control>().ToList()) control.Dispose();
            _leftFlow.Controls.Clear();
            // These dictionaries point at the controls just disposed, so they are emptied before
            // the new controls register themselves.
            _editors.Clear();
            _fieldStates.Clear();
            _groupBoxes.Clear();
            _actionButtons.Clear();

            _leftHeader = BuildLeftHeader();
            _leftFlow.Controls.Add(_leftHeader);
            // Groups appear in the order of Definition.groups. A field whose group is not listed
            // gets no editor, so GetValue returns empty for its key and SetValue skips it.
            foreach (string groupName in _protocol.Definition.groups)
            {
                List<FieldDefinition> fields = _protocol.Definition.fields.Where(field => field.group == groupName).ToList();
                GroupBox group = BuildFieldGroup(groupName, fields);
                _groupBoxes[groupName] = group;
                _leftFlow.Controls.Add(group);
            }

            var mainActions = new TableLayoutPanel
            {
                Height = 32,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = PageBack,
                Margin = new Padding(4, 0, 4, 2),
                Padding = new Padding(0)
            };
            // Three equal columns so the read-all, write-all and restore buttons share the width.
            for (int i = 0; i < 3; i++) mainActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            var readAll = CreateButton("读取全部");
            var writeAll = CreateButton("写入全部");
            var restore = CreateButton("恢复界面默认值");
            StylePrimaryButton(writeAll);
            mainActions.Controls.Add(readAll, 0, 0);
            mainActions.Controls.Add(writeAll, 1, 0);
            mainActions.Controls.Add(restore, 2, 0);
            foreach (Button button in new[] { readAll, writeAll, restore }) button.Dock = DockStyle.Fill;
            readAll.Click += (_, __) => ReadAll();
            writeAll.Click += (_, __) => WriteAll();
            restore.Click += (_, __) => RestoreDefaults();
            _leftFlow.Controls.Add(mainActions);
            _leftFlow.Controls.Add(BuildActionsGroup());
            // Mode handlers are attached only after every editor exists, and
            // UpdateModeAvailability then sets the initial enabled state of the TCP/UDP and MQTT
            // groups.
            AttachModeEvents();
            ResizeLeftChildren();
            UpdateModeAvailability();
            _leftFlow.ResumeLayout(true);
        }

        private Panel BuildLeftHeader()
        {
            var header = new Panel { Height = 40, BackColor = Color.White, Margin = new Padding(4, 0, 4, 0) };
            var logo = new PictureBox
            {
                Location = new Point(2, 5),
                Size = new Size(32, 32),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = LoadLogo()
            };
            _titleLabel = new Label
            {
                Text = _protocol.Definition.name,
                Location = new Point(42, 7),
                AutoSize = false,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = DarkBlue,
                Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold),
                AutoEllipsis = true
            };
            // Kept in fields so SetSerialConfigurationButtons can highlight whichever direction
            // the device confirmed.
            var enterConfiguration = _enterConfigurationButton = CreateButton("进入串口配置", 104);
            var exitConfiguration = _exitConfigurationButton = CreateButton("退出串口配置", 104);
            var import = CreateButton("导入配置", 84);
            var export = CreateButton("导出配置", 84);
            enterConfiguration.Click += (_, __) => SendSerialConfiguration(true);
            exitConfiguration.Click += (_, __) => SendSerialConfiguration(false);
            // The same context menu serves the logo, title and header background. The header's
            // Disposed handler disposes it, which happens on every rebuild of the left panel.
            var headerMenu = new ContextMenuStrip();
            var loadProtocolMenuItem = new ToolStripMenuItem("加载设备配置…");
            loadProtocolMenuItem.Click += (_, __) => LoadProtocol();
            var exportLogMenuItem = new ToolStripMenuItem("导出串口日志…");
            exportLogMenuItem.Click += (_, __) => ExportLog();
            headerMenu.Items.Add(loadProtocolMenuItem);
            headerMenu.Items.Add(exportLogMenuItem);
            logo.ContextMenuStrip = headerMenu;
            _titleLabel.ContextMenuStrip = headerMenu;
            header.ContextMenuStrip = headerMenu;
            header.Disposed += (_, __) => headerMenu.Dispose();
            import.Click += (_, __) => ImportFormConfiguration();
            export.Click += (_, __) => ExportFormConfiguration();
            header.Controls.Add(logo);
            header.Controls.Add(_titleLabel);
            header.Controls.Add(enterConfiguration);
            header.Controls.Add(exitConfiguration);
            header.Controls.Add(import);
            header.Controls.Add(export);
            header.Paint += (_, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(207, 219, 231)))
                    e.Graphics.DrawLine(pen, 0, header.ClientSize.Height - 1, header.ClientSize.Width, header.ClientSize.Height - 1);
            };
            // Below 680 pixels of width the buttons move to a second row and the header grows to
            // 72. Worked example at width 900, unstacked: export at 816, import at 727, exit at
            // 618, enter at 509, and the title width is 509 − 42 − 5 = 462.
            header.Resize += (_, __) =>
            {
                bool stacked = header.ClientSize.Width < 680;
                header.Height = stacked ? 72 : 40;
                int buttonTop = stacked ? 41 : 7;
                export.Top = import.Top = buttonTop;
                exitConfiguration.Top = enterConfiguration.Top = buttonTop;
                export.Left = header.ClientSize.Width - export.Width;
                import.Left = export.Left - import.Width - 5;
                exitConfiguration.Left = import.Left - exitConfiguration.Width - 5;
                enterConfiguration.Left = exitConfiguration.Left - enterConfiguration.Width - 5;
                _titleLabel.Width = Math.Max(80, (stacked ? header.ClientSize.Width : enterConfiguration.Left) - _titleLabel.Left - 5);
            };
            return header;
        }

        private GroupBox BuildFieldGroup(string groupName, IList<FieldDefinition> fields)
        {
            const int rowHeight = 24;
            // The "基础配置" group has a fixed height of 58; the others take 24 pixels per row plus
            // 28, so five fields give 148.
            int height = groupName == "基础配置" ? 58 : fields.Count * rowHeight + 28;
            var group = new StyledGroupBox
            {
                Text = groupName,
                Height = height,
                BackColor = PanelBack,
                ForeColor = TextColor,
                Padding = new Padding(7, 7, 7, 3),
                Margin = new Padding(4, 2, 4, 2),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = fields.Count * rowHeight,
                ColumnCount = 5,
                RowCount = fields.Count,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Five columns: a 105-pixel label, the editor taking the rest, 51-pixel read and write
            // buttons, and a 43-pixel state label.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 51));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 51));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 43));
            for (int row = 0; row < fields.Count; row++)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
                FieldDefinition field = fields[row];
                var label = new Label
                {
                    Text = field.label + "：",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = TextColor,
                    Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular),
                    Margin = new Padding(2, 0, 2, 0)
                };
                Control editor = CreateEditor(field);
                // Rows outside the "基础配置" group get 1-pixel top and bottom editor margins, keeping
                // the left and right margins CreateEditor set.
                if (groupName != "基础配置")
                    editor.Margin = new Padding(editor.Margin.Left, 1, editor.Margin.Right, 1);
                table.Controls.Add(label, 0, row);
                table.Controls.Add(editor, 1, row);
                // A field with neither a query nor a set_template has no buttons or state, so its
                // editor spans all four remaining columns.
                if (string.IsNullOrWhiteSpace(field.query) && string.IsNullOrWhiteSpace(field.set_template))
                    table.SetColumnSpan(editor, 4);
                if (!string.IsNullOrWhiteSpace(field.query))
                {
                    var readButton = CreateButton("读取", 47);
                    readButton.Dock = DockStyle.Fill;
                    readButton.Margin = new Padding(3, groupName == "基础配置" ? 1 : 2, 1,
                        groupName == "基础配置" ? 1 : 2);
                    // field is declared inside the loop, so each button's handler captures its own
                    // row's definition.
                    readButton.Click += (_, __) => ReadField(field);
                    table.Controls.Add(readButton, 2, row);
                }
                if (!string.IsNullOrWhiteSpace(field.set_template))
                {
                    var writeButton = CreateButton("写入", 47);
                    writeButton.Dock = DockStyle.Fill;
                    writeButton.Margin = new Padding(3, groupName == "基础配置" ? 1 : 2, 1,
                        groupName == "基础配置" ? 1 : 2);
                    writeButton.Click += (_, __) => WriteField(field);
                    table.Controls.Add(writeButton, 3, row);
                }
                // A state label exists only for fields that can be read or written; StartNext and
                // FinishCurrent look it up by key and skip fields without one.
                if (!string.IsNullOrWhiteSpace(field.query) || !string.IsNullOrWhiteSpace(field.set_template))
                {
                    var state = new Label
                    {
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Regular),
                        Margin = new Padding(3, 2, 0, 2),
                        BackColor = Color.Transparent
                    };
                    _fieldStates[field.key] = state;
                    table.Controls.Add(state, 4, row);
                }
            }
            group.Controls.Add(table);
            return group;
        }

        private GroupBox BuildActionsGroup()
        {
            var group = new StyledGroupBox
            {
                Text = "设备操作",
                Height = 90,
                BackColor = PanelBack,
                ForeColor = TextColor,
                Padding = new Padding(10, 7, 10, 1),
                Margin = new Padding(4, 1, 4, 3),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
            // ColumnCount is at least 1 so a protocol with no actions still yields a valid table;
            // each column takes an equal share of the width.
            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 36,
                ColumnCount = Math.Max(1, _protocol.Definition.actions.Count),
                RowCount = 1,
                Padding = new Padding(3, 1, 3, 3)
            };
            for (int i = 0; i < buttons.ColumnCount; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / buttons.ColumnCount));
            for (int index = 0; index < _protocol.Definition.actions.Count; index++)
            {
                ActionDefinition action = _protocol.Definition.actions[index];
                var button = CreateButton(action.label);
                button.Dock = DockStyle.Fill;
                // The action with key "clear" gets the danger style, and RunAction shows extra
                // wording in its confirmation.
                if (action.key == "clear") StyleDangerButton(button);
                button.Click += (_, __) => RunAction(action);
                buttons.Controls.Add(button, index, 0);
                _actionButtons[action.key] = button;
            }
            // Shows the last TCP or MQTT link status parsed in OnReceived;
            // ClearConfigurationAfterFactoryReset puts back this initial look.
            _deviceStatus = new Label
            {
                Text = "连接状态：未查询",
                Dock = DockStyle.Bottom,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                BackColor = Color.FromArgb(235, 245, 253),
                ForeColor = Muted,
                Font = new Font("Microsoft YaHei UI", 8.8F, FontStyle.Regular)
            };
            // The bottom-docked status label is added before the top-docked buttons, so it keeps
            // its edge when docking is laid out.
            group.Controls.Add(_deviceStatus);
            group.Controls.Add(buttons);
            return group;
        }

        private Control CreateEditor(FieldDefinition field)
        {
            Control editor;
            // The field kind picks the editor: "choice" gives a combo of ValueItems, "int" gives a
            // NumericUpDown bounded by the optional minimum and maximum, and any other kind gives
            // a free TextBox.
            if (field.kind == "choice")
            {
                var combo = CreateCombo(100);
                combo.Dock = DockStyle.Fill;
                combo.Margin = new Padding(0, 1, 1, 1);
                foreach (ChoiceDefinition choice in field.choices)
                    combo.Items.Add(new ValueItem(choice.label, choice.value));
                editor = combo;
            }
            else if (field.kind == "int")
            {
                editor = new NumericUpDown
                {
                    Dock = DockStyle.Fill,
                    Minimum = field.minimum ?? int.MinValue,
                    Maximum = field.maximum ?? int.MaxValue,
                    BorderStyle = BorderStyle.FixedSingle,
                    TextAlign = HorizontalAlignment.Left,
                    Margin = new Padding(0, 1, 1, 1),
                    Font = new Font("Microsoft YaHei UI", 9F),
                    BackColor = Color.FromArgb(253, 254, 255),
                    ForeColor = TextColor
                };
            }
            else
            {
                editor = new TextBox
                {
                    Dock = DockStyle.Fill,
                    BorderStyle = BorderStyle.FixedSingle,
                    Margin = new Padding(0, 1, 1, 1),
                    Font = new Font("Microsoft YaHei UI", 9F),
                    BackColor = Color.FromArgb(253, 254, 255),
                    ForeColor = TextColor,
                    UseSystemPasswordChar = false
                };
            }
            // The editor is registered before the default is applied, because SetValue finds the
            // control by key. A default outside the choices or range makes SetValue throw
            // ProtocolException here.
            _editors[field.key] = editor;
            SetValue(field.key, field.DefaultText);
            return editor;
        }

        private void AttachModeEvents()
        {
            // Each handler is wired only if that key exists and its editor is a combo box.
            if (_editors.TryGetValue("work_mode", out Control modeControl) && modeControl is ComboBox modeCombo)
                modeCombo.SelectedIndexChanged += (_, __) => UpdateModeAvailability();
            if (_editors.TryGetValue("net_protocol", out Control protocolControl) && protocolControl is ComboBox protocolCombo)
                protocolCombo.SelectedIndexChanged += (_, __) => SyncModeFromNetworkProtocol();
        }

        private void ResizeLeftChildren()
        {
            if (_leftFlow == null || _resizingLeftChildren) return;
            _resizingLeftChildren = true;
            try
            {
                // Two passes: changing AutoScroll can show or hide the scrollbar and change the
                // client width, so the second pass sizes the children with the new width.
                for (int pass = 0; pass < 2; pass++)
                {
                    // Worked example: a client width of 600 with 7 pixels of horizontal padding
                    // gives 600 − 7 − 8 = 585; narrower panels still give each child 420.
                    int width = Math.Max(420, _leftFlow.ClientSize.Width - _leftFlow.Padding.Horizontal - 8);
                    foreach (Control child in _leftFlow.Controls)
                        child.Width = width;
                    int totalHeight = _leftFlow.Padding.Vertical + _leftFlow.Controls.Cast<Control>().Sum(child => child.Height + child.Margin.Vertical);
                    // The scrollbar is turned on only when the children's heights plus their
                    // vertical margins and the panel padding exceed the visible height.
                    _leftFlow.AutoScroll = totalHeight > _leftFlow.ClientSize.Height;
                }
            }
            finally
            {
                _resizingLeftChildren = false;
            }
        }

        private static ComboBox CreateCombo(int width, IEnumerable<string> items = null)
        {
            var combo = new BorderedComboBox
            {
                Width = width,
                Height = 25,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 1, 4, 0),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular),
                BackColor = Color.FromArgb(253, 254, 255),
                ForeColor = TextColor
            };
            // Items are added as plain strings, so GetValue and SetValue compare their ToString
            // text for these combos.
            if (items != null) combo.Items.AddRange(items.Cast<object>().ToArray());
            return combo;
        }

        private static Button CreateButton(string text, int width = 0, bool primary = false)
        {
            var button = new StyledButton
            {
                Text = text,
                Height = 26,
                Width = width > 0 ? width : 80,
                Cursor = Cursors.Hand,
                Margin = new Padding(2, 0, 2, 0),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular)
            };
            if (primary) StylePrimaryButton(button);
            return button;
        }

        private static void StylePrimaryButton(Button button)
        {
            // These styling helpers change only StyledButton colors and repaint; any other Button
            // is left unchanged.
            if (!(button is StyledButton styled)) return;
            styled.NormalBackColor = Blue;
            styled.HoverBackColor = Color.FromArgb(12, 102, 174);
            styled.PressedBackColor = Color.FromArgb(9, 82, 143);
            styled.NormalForeColor = Color.White;
            styled.NormalBorderColor = Blue;
            styled.Invalidate();
        }

        private static void StyleDisconnectButton(Button button)
        {
            if (!(button is StyledButton styled)) return;
            Color disconnect = Color.FromArgb(210, 57, 45);
            styled.NormalBackColor = disconnect;
            styled.HoverBackColor = Color.FromArgb(190, 43, 33);
            styled.PressedBackColor = Color.FromArgb(160, 34, 26);
            styled.NormalForeColor = Color.White;
            styled.NormalBorderColor = disconnect;
            styled.Invalidate();
        }

        private void SetSerialConfigurationButtons(bool? confirmed)
        {
            // true highlights the enter button, false the exit button, and null shows both as
            // neutral, which is used while waiting and after a mismatch, timeout or disconnect.
            StyleConfigurationButton(_enterConfigurationButton, confirmed == true);
            StyleConfigurationButton(_exitConfigurationButton, confirmed == false);
        }

        private static void StyleConfigurationButton(Button button, bool confirmed)
        {
            if (confirmed)
            {
                StylePrimaryButton(button);
                return;
            }
            if (!(button is StyledButton styled)) return;
            styled.NormalBackColor = Color.FromArgb(244, 248, 252);
            styled.HoverBackColor = Color.FromArgb(225, 239, 252);
            styled.PressedBackColor = Color.FromArgb(204, 226, 246);
            styled.NormalForeColor = Color.FromArgb(36, 56, 75);
            styled.NormalBorderColor = Color.FromArgb(166, 185, 202);
            styled.Invalidate();
        }

        private static void StyleDangerButton(Button button)
        {
            if (!(button is StyledButton styled)) return;
            styled.NormalBackColor = Color.FromArgb(255, 243, 242);
            styled.HoverBackColor = Color.FromArgb(255, 226, 223);
            styled.PressedBackColor = Color.FromArgb(248, 203, 198);
            styled.NormalForeColor = Color.FromArgb(180, 35, 24);
            styled.NormalBorderColor = Color.FromArgb(236, 166, 159);
            styled.Invalidate();
        }

        private static CheckBox CreateCheckBox(string text, bool isChecked = false)
        {
            return new CheckBox { Text = text, Checked = isChecked, AutoSize = true, ForeColor = TextColor, Margin = new Padding(2, 5, 5, 0), Font = new Font("Microsoft YaHei UI", 9F) };
        }

        private static Image LoadLogo()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Solnevik.AtConfig.Resources.logo.png"))
            {
                // Image.FromStream keeps reading from its stream, so a copy is returned before the
                // using block disposes the stream; null is returned when the resource is absent.
                return stream == null ? null : Image.FromStream(stream).Clone() as Image;
            }
        }

        private void WireSerialEvents()
        {
            // Every serial event is marshalled through RunOnUi, so handlers can touch controls and
            // the queue state directly.
            _serial.ConnectionChanged += (_, e) =>
                RunOnUi(() => OnConnectionChanged(e));
            _serial.Received += (_, e) =>
                RunOnUi(() => OnReceived(e.Data));
            _serial.Sent += (_, e) =>
                RunOnUi(() => OnSent(e.Data));
            _serial.Faulted += (_, e) => RunOnUi(() => ShowError(e.Message));
        }

        private void RunOnUi(Action action)
        {
            // Events arriving during or after disposal are dropped.
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                // BeginInvoke queues the action without waiting, so events are handled in arrival
                // order. An InvalidOperationException, raised when the window handle no longer
                // exists, is ignored.
                try { BeginInvoke(action); }
                catch (InvalidOperationException) { }
            }
            else
                action();
        }

        private void RefreshPorts()
        {
            string previous = SelectedPortName();
            // The current selection is preferred; at startup, when nothing is selected yet, the
            // port saved in settings is used.
            if (previous.Length == 0) previous = _settings.GetString("serial/port", "");
            _portCombo.BeginUpdate();
            _portCombo.Items.Clear();
            foreach (PortItem port in PortDiscovery.List())
                _portCombo.Items.Add(port);
            if (_portCombo.Items.Count == 0)
                _portCombo.Items.Add(new PortItem { Name = string.Empty, Description = "未发现串口" });
            int selected = -1;
            for (int i = 0; i < _portCombo.Items.Count; i++)
            {
                // Port names are matched case-insensitively; with no match the first item is
                // selected.
                if (_portCombo.Items[i] is PortItem item && string.Equals(item.Name, previous, StringComparison.OrdinalIgnoreCase))
                { selected = i; break; }
            }
            _portCombo.SelectedIndex = selected >= 0 ? selected : 0;
            _portCombo.EndUpdate();
        }

        private string SelectedPortName()
        {
            return (_portCombo.SelectedItem as PortItem)?.Name ?? string.Empty;
        }

        private void ToggleConnection()
        {
            // When open, the queue and any configuration exchange are abandoned before the port is
            // closed.
            if (_serial.IsOpen) { StopQueue(); _serial.Close(); return; }
            try
            {
                string portName = SelectedPortName();
                int baud = int.Parse(Convert.ToString(_baudCombo.SelectedItem), CultureInfo.InvariantCulture);
                int dataBits = int.Parse(Convert.ToString(_dataBitsCombo.SelectedItem), CultureInfo.InvariantCulture);
                string parity = (_parityCombo.SelectedItem as ValueItem)?.Value ?? "N";
                // Stop bits are parsed as a double so the "1.5" option can be passed through.
                double stopBits = double.Parse(Convert.ToString(_stopBitsCombo.SelectedItem), CultureInfo.InvariantCulture);
                _serial.Open(portName, baud, dataBits, parity, stopBits);
            }
            catch (Exception exception)
            {
                // Parse errors and open failures both end here and are shown as a dialog as well
                // as in the status bar.
                ShowError("打开串口失败：" + exception.Message, true);
            }
        }

        private void OnConnectionChanged(SerialConnectionEventArgs e)
        {
            _connectButton.Text = e.Connected ? "断开" : "连接";
            if (e.Connected) StyleDisconnectButton(_connectButton);
            else StylePrimaryButton(_connectButton);
            _connectionStatus.Text = e.Connected ? "已连接：" + e.PortName : "未连接";
            _portCombo.Enabled = !e.Connected;
            // On disconnect the queue and any pending configuration exchange are cleared and both
            // configuration buttons go back to neutral.
            if (!e.Connected)
            {
                StopQueue();
                SetSerialConfigurationButtons(null);
            }
        }

        private Dictionary<string, string> Values()
        {
            // Snapshot of every editor's current value as a string, keyed case-insensitively; used
            // to build write commands, for export and to roll back a failed import.
            return _editors.Keys.ToDictionary(key => key, GetValue, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An unknown key returns an empty string. Choice combos return their ValueItem value,
        /// plain combos their item text, a NumericUpDown its integer, and text boxes their text.
        /// </summary>
        private string GetValue(string key)
        {
            if (!_editors.TryGetValue(key, out Control control)) return string.Empty;
            if (control is ComboBox combo)
            {
                return (combo.SelectedItem as ValueItem)?.Value ?? Convert.ToString(combo.SelectedItem) ?? string.Empty;
            }
            if (control is NumericUpDown number) return ((int)number.Value).ToString(CultureInfo.InvariantCulture);
            return control.Text ?? string.Empty;
        }

        /// <summary>
        /// An unknown key is ignored; a null value becomes an empty string.
        /// </summary>
        private void SetValue(string key, object value)
        {
            if (!_editors.TryGetValue(key, out Control control)) return;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            if (control is ComboBox combo)
            {
                // Choice values match case-insensitively; a value that matches no item throws
                // ProtocolException rather than leaving the selection unchanged.
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    string itemValue = (combo.Items[i] as ValueItem)?.Value ?? Convert.ToString(combo.Items[i]);
                    if (string.Equals(itemValue, text, StringComparison.OrdinalIgnoreCase)) { combo.SelectedIndex = i; return; }
                }
                throw new ProtocolException(key + " 的选项值无效：" + text);
            }
            if (control is NumericUpDown number)
            {
                // Only whole numbers inside the editor's range are accepted; for example "12.5",
                // or "300" with a maximum of 255, throws ProtocolException.
                if (!decimal.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal parsed)
                    || parsed < number.Minimum || parsed > number.Maximum)
                    throw new ProtocolException(key + " 的数值无效：" + text);
                number.Value = parsed;
                return;
            }
            control.Text = text;
        }

        private bool FieldIsActive(FieldDefinition field)
        {
            // Without a work_mode editor the mode is taken as "0", which leaves the TCP/UDP and
            // MQTT groups inactive.
            string mode = _editors.ContainsKey("work_mode") ? GetValue("work_mode") : "0";
            if (field.group == "基础配置") return true;
            // TCP/UDP fields are active for modes "1" and "2", MQTT fields for mode "3", and
            // fields of any other group are active in every mode.
            if (field.group == "TCP/UDP 配置") return mode == "1" || mode == "2";
            if (field.group == "MQTT 配置") return mode == "3";
            return true;
        }

        private void UpdateModeAvailability()
        {
            // Returns at once while a mode sync is under way, so a change made by
            // SyncModeFromNetworkProtocol does not re-enter here.
            if (_syncingMode || !_editors.ContainsKey("work_mode")) return;
            _syncingMode = true;
            try
            {
                string mode = GetValue("work_mode");
                bool tcpUdpActive = mode == "1" || mode == "2";
                bool mqttActive = mode == "3";
                SetGroupEnabled("TCP/UDP 配置", tcpUdpActive);
                SetGroupEnabled("MQTT 配置", mqttActive);
                // The status actions follow their groups: the tcp_status button is usable only in
                // modes 1 and 2, the mqtt_status button only in mode 3.
                if (_actionButtons.TryGetValue("tcp_status", out Button tcpButton)) tcpButton.Enabled = tcpUdpActive;
                if (_actionButtons.TryGetValue("mqtt_status", out Button mqttButton)) mqttButton.Enabled = mqttActive;
                // Mode 1 forces net_protocol to "TCP" and mode 2 to "UDP"; the _syncingMode flag
                // stops that change from feeding back into work_mode.
                if (tcpUdpActive && _editors.ContainsKey("net_protocol"))
                    SetValue("net_protocol", mode == "1" ? "TCP" : "UDP");
            }
            finally { _syncingMode = false; }
        }

        private void SetGroupEnabled(string name, bool enabled)
        {
            if (!_groupBoxes.TryGetValue(name, out GroupBox group)) return;
            group.Enabled = enabled;
            // A disabled group gets the grey background, and Invalidate repaints the group with
            // its new color.
            group.BackColor = enabled ? PanelBack : DisabledBack;
            group.Invalidate();
        }

        private void SyncModeFromNetworkProtocol()
        {
            if (_syncingMode || !_editors.ContainsKey("net_protocol")) return;
            string protocol = GetValue("net_protocol");
            // Any net_protocol value other than TCP or UDP leaves the work mode unchanged.
            if (protocol != "TCP" && protocol != "UDP") return;
            _syncingMode = true;
            try
            {
                // Trace: choosing "UDP" sets work_mode to "2"; the guard makes the work_mode
                // handler return, and the call below then enables the TCP/UDP group once the guard
                // is cleared.
                SetValue("work_mode", protocol == "TCP" ? "1" : "2");
            }
            finally
            {
                _syncingMode = false;
            }
            UpdateModeAvailability();
        }

        private void ReadField(FieldDefinition field)
        {
            // The query string is sent as it is defined; the reply is parsed in OnReceived because
            // IsQuery is true.
            if (!string.IsNullOrWhiteSpace(field.query))
                Enqueue(new[] { new QueuedCommand(field.query, field.label, field, true) });
        }

        private void WriteField(FieldDefinition field)
        {
            try
            {
                // BuildSet gets the full snapshot of current values rather than only this field's
                // value; a ProtocolException from it is shown and nothing is queued.
                string command = _protocol.BuildSet(field, Values());
                Enqueue(new[] { new QueuedCommand(command, field.label, field, false) });
            }
            catch (ProtocolException exception)
            {
                ShowError(exception.Message);
            }
        }

        private void ReadAll()
        {
            // Only active fields with a query are read, in definition order. The sequence is lazy,
            // so it is evaluated inside Enqueue after the connection checks pass.
            IEnumerable<QueuedCommand> commands = _protocol.Definition.fields
                .Where(field => !string.IsNullOrWhiteSpace(field.query) && FieldIsActive(field))
                .Select(field => new QueuedCommand(field.query, field.label, field, true));
            Enqueue(commands);
        }

        private void WriteAll()
        {
            var commands = new List<QueuedCommand>();
            Dictionary<string, string> values = Values();
            try
            {
                // All commands are built before any is queued, so a ProtocolException from one
                // field leaves the queue unchanged.
                foreach (FieldDefinition field in _protocol.Definition.fields.Where(field => !string.IsNullOrWhiteSpace(field.set_template) && FieldIsActive(field)))
                    commands.Add(new QueuedCommand(_protocol.BuildSet(field, values), field.label, field, false));
                Enqueue(commands);
            }
            catch (ProtocolException exception)
            {
                ShowError(exception.Message);
            }
        }

        private void RunAction(ActionDefinition action)
        {
            // Actions with a confirm text need confirmation; the "clear" action shows an extra
            // warning line and a different confirm button text.
            if (!string.IsNullOrWhiteSpace(action.confirm))
            {
                string detail = action.key == "clear" ? "所有配置参数将被清空，此操作不可撤销。" : string.Empty;
                string acknowledgement = action.key == "clear" ? "确认恢复" : "确认";
                if (!ConfirmationDialog.Show(this, action.label, action.confirm, detail, acknowledgement)) return;
            }
            // Action commands carry no field and are not queries; ActionKey is what lets
            // OnReceived handle status and clear replies.
            Enqueue(new[] { new QueuedCommand(action.command, action.label, null, false, action.key) });
        }

        private void Enqueue(IEnumerable<QueuedCommand> commands)
        {
            // Nothing is queued while the port is closed or a configuration exchange awaits its
            // reply.
            if (!_serial.IsOpen) { ShowError("请先连接串口"); return; }
            if (_serialConfigurationPending.HasValue)
            {
                ShowError("正在等待串口配置切换回包，请稍后操作");
                return;
            }
            int added = 0;
            foreach (QueuedCommand command in commands) { _queue.Enqueue(command); added++; }
            // Zero commands, such as ReadAll in a mode where no active field has a query, gives a
            // message instead of an idle queue run.
            if (added == 0) { ShowError("当前工作模式没有可执行的配置项"); return; }
            _queueStatus.Text = "队列 " + _queue.Count.ToString(CultureInfo.InvariantCulture) + " 项";
            StartNext();
        }

        private void StartNext()
        {
            // Returns while a command is in flight or a configuration exchange is pending;
            // FinishCurrent and the queue's next trigger resume it.
            if (_current != null) return;
            if (_serialConfigurationPending.HasValue) return;
            if (_queue.Count == 0) { _queueStatus.Text = "空闲"; return; }
            _current = _queue.Dequeue();
            _responseBuffer = string.Empty;
            if (_current.Field != null && _fieldStates.TryGetValue(_current.Field.key, out Label state))
                SetFieldState(state, "等待", "waiting");
            _queueStatus.Text = "执行：" + _current.Label + "（剩余 " + _queue.Count.ToString(CultureInfo.InvariantCulture) + "）";
            SendCommand(_current.Command);
            // The timer starts after sending; with timeout_ms below 100 the interval is 100.
            _commandTimer.Interval = Math.Max(100, _protocol.Definition.timeout_ms);
            _commandTimer.Start();
        }

        private void SendCommand(string command)
        {
            // Pending RX bytes are printed first so earlier traffic appears above this TX line.
            FlushRxDisplayBuffer();
            // Each queued command is sent as UTF-8 with CR LF appended; the terminal shows the
            // command text without the line ending.
            byte[] data = Encoding.UTF8.GetBytes(command + "\r\n");
            AppendTerminal("TX", data, command);
            _serial.Send(data);
        }

        private void OnReceived(byte[] data)
        {
            DateTime timestamp = DateTime.Now;
            _rxCount += data.Length;
            BufferRxDisplay(data, timestamp);
            UpdateCounter();
            // During a configuration exchange, received bytes are checked only as the
            // configuration reply and never reach the command queue logic.
            if (_serialConfigurationPending.HasValue)
            {
                // The whole display buffer is checked, which SendSerialConfiguration flushed
                // before sending, so it holds only bytes received since the command; "pending"
                // means keep waiting for more.
                string configurationState = SerialConfigurationCommands.ResponseState(
                    _serialConfigurationPending.Value, _rxDisplayBuffer);
                if (configurationState != "pending")
                    CompleteSerialConfiguration(configurationState == "ok",
                        configurationState == "ok"
                            ? "回包一致，已确认" : "回包与发送指令不一致");
                return;
            }
            // With no command in flight the data is just displayed after the quiet period,
            // restarted on each chunk.
            if (_current == null)
            {
                _rxDisplayTimer.Stop();
                _rxDisplayTimer.Start();
                return;
            }
            // Each chunk is decoded and appended, so ResponseState always sees the whole reply so
            // far; any state other than "ok" or "error" means the reply is incomplete.
            _responseBuffer += Encoding.UTF8.GetString(data);
            string state = DeviceProtocol.ResponseState(_current.Command, _responseBuffer);
            if (state != "ok" && state != "error") return;
            FlushRxDisplayBuffer();
            // A successful query reply is parsed into values for one or more keys. Keys without an
            // editor are skipped, and a ProtocolException from parsing or an invalid value fails
            // the command, keeping the values already applied.
            if (state == "ok" && _current.IsQuery && _current.Field != null)
            {
                try
                {
                    Dictionary<string, string> parsed = _protocol.ParseResponse(_current.Field, _current.Command, _responseBuffer);
                    foreach (KeyValuePair<string, string> item in parsed)
                        if (_editors.ContainsKey(item.Key)) SetValue(item.Key, item.Value);
                    UpdateModeAvailability();
                }
                catch (ProtocolException exception)
                {
                    FinishCurrent("error", exception.Message);
                    return;
                }
            }
            // Status actions parse the link state and signal value from the reply into the device
            // status label; a parse failure fails the command.
            if (state == "ok" && (_current.ActionKey == "tcp_status" || _current.ActionKey == "mqtt_status"))
            {
                try
                {
                    LinkStatus linkStatus = DeviceProtocol.ParseLinkStatus(_responseBuffer, _current.ActionKey);
                    string linkName = _current.ActionKey == "mqtt_status" ? "MQTT" : "TCP";
                    string onlineText = linkStatus.Online ? "已连接" : "未连接";
                    _deviceStatus.Text = linkName + " 状态：" + onlineText + "    信号强度 CSQ：" + linkStatus.Csq.ToString(CultureInfo.InvariantCulture);
                    _deviceStatus.ForeColor = linkStatus.Online ? Success : Failure;
                    _deviceStatus.BackColor = linkStatus.Online
                        ? Color.FromArgb(228, 246, 234) : Color.FromArgb(253, 233, 233);
                    _deviceStatus.Font = new Font(_deviceStatus.Font, FontStyle.Bold);
                }
                catch (ProtocolException exception)
                {
                    FinishCurrent("error", exception.Message);
                    return;
                }
            }
            // A successful factory reset clears the form and the stored field values before the
            // command is marked done.
            if (state == "ok" && _current.ActionKey == "clear")
                ClearConfigurationAfterFactoryReset();
            FinishCurrent(state, state == "ok" ? "完成" : "设备返回错误");
        }

        private void OnSent(byte[] data)
        {
            // The status line is shown only for the configuration command; the byte at index 5
            // picks which wording is used.
            if (_serialConfigurationPending.HasValue
                && SerialConfigurationCommands.IsCommand(data))
                SetStatus((data[5] == 1 ? "进入" : "退出") + "串口配置指令已发送，等待回包确认");
            _txCount += data.Length;
            // TX log entries are added here as the serial session reports them; RX entries are
            // added when a batch is flushed.
            _rawLog.Add(new RawLogEntry(DateTime.Now, "TX", data));
            UpdateCounter();
        }

        private void FinishCurrent(string state, string message)
        {
            // The timeout timer stops first so it cannot fail the command that is being finished.
            _commandTimer.Stop();
            FlushRxDisplayBuffer();
            QueuedCommand finished = _current;
            // _current is cleared before StartNext is scheduled, since StartNext does nothing
            // while it is set.
            _current = null;
            if (finished?.Field != null && _fieldStates.TryGetValue(finished.Field.key, out Label fieldState))
            {
                SetFieldState(fieldState,
                    state == "ok" ? "成功" : "失败", state);
            }
            // Only failures write a status message; success is shown on the field's state label.
            if (state != "ok") SetStatus((finished?.Label ?? "命令") + "：" + message);
            // StartNext is posted instead of called, so the next command is sent after the current
            // receive or timer handler returns.
            BeginInvoke(new Action(StartNext));
        }

        private void StopQueue()
        {
            // Queued commands are dropped without any state change; only the one in flight is
            // marked failed.
            _queue.Clear();
            FlushRxDisplayBuffer();
            // A pending configuration exchange is abandoned and its timer stopped, so a late
            // timeout finds nothing to complete.
            if (_serialConfigurationPending.HasValue)
            {
                _serialConfigurationTimer.Stop();
                _serialConfigurationPending = null;
                SetSerialConfigurationButtons(null);
            }
            if (_current != null)
            {
                QueuedCommand abandoned = _current;
                _current = null;
                _commandTimer.Stop();
                if (abandoned.Field != null && _fieldStates.TryGetValue(abandoned.Field.key, out Label fieldState))
                    SetFieldState(fieldState, "失败", "error");
            }
            _queueStatus.Text = "空闲";
        }

        private void SendSerialConfiguration(bool enter)
        {
            if (!_serial.IsOpen) { ShowError("请先连接串口"); return; }
            // The configuration exchange needs an idle line: no command in flight, none queued and
            // no other exchange pending.
            if (_current != null || _queue.Count > 0 || _serialConfigurationPending.HasValue)
            {
                ShowError("正在执行串口任务，请完成后再切换串口配置");
                return;
            }
            // Flushing empties the display buffer so it will hold only the reply that OnReceived
            // compares.
            FlushRxDisplayBuffer();
            byte[] command = SerialConfigurationCommands.Create(enter);
            // The pending flag is set before sending, so OnSent and OnReceived already treat the
            // traffic as part of this exchange.
            _serialConfigurationPending = enter;
            SetSerialConfigurationButtons(null);
            _serialConfigurationTimer.Interval = Math.Max(100,
                _protocol.Definition.timeout_ms);
            _serialConfigurationTimer.Start();
            _queueStatus.Text = "等待" + (enter ? "进入" : "退出") + "串口配置确认";
            // The binary command is shown in hex regardless of the HEX display option.
            AppendTerminal("TX", command, ToHex(command));
            _serial.Send(command);
        }

        private void CompleteSerialConfiguration(bool matched, string message)
        {
            // Returns if the exchange already ended, for example when a timeout tick comes after a
            // matching reply or after StopQueue.
            if (!_serialConfigurationPending.HasValue) return;
            bool enter = _serialConfigurationPending.Value;
            _serialConfigurationTimer.Stop();
            FlushRxDisplayBuffer();
            _serialConfigurationPending = null;
            // Only a matching reply highlights the confirmed direction; a mismatch or timeout
            // leaves both buttons neutral.
            SetSerialConfigurationButtons(matched ? enter : (bool?)null);
            _queueStatus.Text = "空闲";
            SetStatus((enter ? "进入" : "退出") + "串口配置：" + message);
        }

        /// <summary>
        /// Manual sends go straight to the port and are not queued or matched against replies,
        /// though they are refused during a configuration exchange.
        /// </summary>
        private void ManualSend()
        {
            if (!_serial.IsOpen) { ShowError("请先连接串口"); return; }
            if (_serialConfigurationPending.HasValue)
            {
                ShowError("正在等待串口配置切换回包，请稍后操作");
                return;
            }
            string text = _sendCombo.Text ?? string.Empty;
            if (text.Length == 0) return;
            try
            {
                FlushRxDisplayBuffer();
                byte[] data;
                if (_sendHex.Checked)
                {
                    // Whitespace is removed first, so "41 54 0d 0a" becomes "41540d0a" and then
                    // the four bytes 0x41, 0x54, 0x0D and 0x0A; an odd digit count or any non-hex
                    // character is rejected.
                    string compact = new string(text.Where(character => !char.IsWhiteSpace(character)).ToArray());
                    if ((compact.Length & 1) != 0) throw new ProtocolException("HEX 字节数必须是偶数");
                    if (!Regex.IsMatch(compact, "\\A[0-9A-Fa-f]*\\z")) throw new ProtocolException("HEX 内容包含非法字符");
                    data = Enumerable.Range(0, compact.Length / 2)
                        .Select(index => Convert.ToByte(compact.Substring(index * 2, 2), 16)).ToArray();
                }
                else data = Encoding.UTF8.GetBytes(text);
                // CR LF is appended after HEX parsing too, so it follows raw bytes as well as
                // text.
                if (_appendCrlf.Checked) data = data.Concat(new byte[] { 13, 10 }).ToArray();
                // Sent texts are remembered once each, newest first, and the list is capped at 30
                // by dropping the oldest.
                bool exists = _sendCombo.Items.Cast<object>().Any(item => Convert.ToString(item) == text);
                if (!exists) _sendCombo.Items.Insert(0, text);
                while (_sendCombo.Items.Count > 30)
                    _sendCombo.Items.RemoveAt(_sendCombo.Items.Count - 1);
                // Text sends show the typed text; HEX sends pass no override, so the bytes are
                // formatted by the HEX display option.
                AppendTerminal("TX", data, _sendHex.Checked ? null : text);
                _serial.Send(data);
            }
            catch (Exception exception) when (exception is ProtocolException || exception is FormatException || exception is OverflowException)
            {
                ShowError("发送内容无效：" + exception.Message);
            }
        }

        private void BufferRxDisplay(byte[] data, DateTime timestamp)
        {
            // The timestamp is taken only when the buffer is empty, so a batch keeps the time of
            // its first byte.
            if (_rxDisplayBuffer.Count == 0) _rxDisplayTimestamp = timestamp;
            _rxDisplayBuffer.AddRange(data);
        }

        private void FlushRxDisplayBuffer()
        {
            if (_rxDisplayBuffer.Count == 0) return;
            // The quiet-period timer is stopped because its bytes are being printed now.
            _rxDisplayTimer.Stop();
            byte[] bytes = _rxDisplayBuffer.ToArray();
            DateTime timestamp = _rxDisplayTimestamp;
            _rxDisplayBuffer.Clear();
            // A batch is logged and shown in hex when a configuration exchange is pending or when
            // the bytes are themselves a configuration command.
            bool hexDisplay = _serialConfigurationPending.HasValue || SerialConfigurationCommands.IsCommand(bytes);
            _rawLog.Add(new RawLogEntry(timestamp, "RX", bytes, hexDisplay));
            AppendTerminal("RX", bytes, hexDisplay ? ToHex(bytes) : null, timestamp);
        }

        private void AppendTerminal(string direction, byte[] data, string displayOverride, DateTime? timestamp = null)
        {
            // While paused nothing is printed, but the raw log still records the data.
            if (_pauseDisplay.Checked) return;
            string display = displayOverride ?? (_hexDisplay.Checked ? ToHex(data) : ToTerminalText(data));
            DateTime eventTime = timestamp ?? DateTime.Now;
            // For example a batch starting at 14:03:07.1234 gets the prefix "[14:03:07.1234] ".
            string prefix = _timestamps.Checked ? "[" + eventTime.ToString("HH:mm:ss.ffff", CultureInfo.InvariantCulture) + "] " : string.Empty;
            _terminal.AppendText(prefix + direction + "  " + display + Environment.NewLine);
            // Once the terminal exceeds 1,500,000 characters the oldest 300,000 are removed, so
            // 1,500,040 characters become 1,200,040.
            if (_terminal.TextLength > 1500000)
            {
                _terminal.Select(0, Math.Min(300000, _terminal.TextLength));
                _terminal.SelectedText = string.Empty;
            }
            if (_autoScroll.Checked)
            {
                _terminal.SelectionStart = _terminal.TextLength;
                _terminal.ScrollToCaret();
            }
        }

        private void UpdateCounter()
        {
            _counterStatus.Text = "发送 " + _txCount.ToString(CultureInfo.InvariantCulture) + " B / 接收 " + _rxCount.ToString(CultureInfo.InvariantCulture) + " B";
        }

        private void RestoreDefaults()
        {
            // Every field gets its definition default again and the state labels are cleared; the
            // device is not contacted.
            foreach (FieldDefinition field in _protocol.Definition.fields)
                SetValue(field.key, field.DefaultText);
            ClearFieldStates();
            UpdateModeAvailability();
        }

        private void ClearConfigurationAfterFactoryReset()
        {
            foreach (FieldDefinition field in _protocol.Definition.fields)
            {
                // Stored values are deleted so the reset form is not refilled from settings on the
                // next start.
                _settings.Delete("fields/" + field.key);
                // Text boxes are emptied rather than given their defaults; all other editors go
                // back to their defaults.
                if (_editors[field.key] is TextBox) _editors[field.key].Text = string.Empty;
                else SetValue(field.key, field.DefaultText);
            }
            // work_mode is set to "0" after the loop, so the mode is "0" whatever its definition
            // default is.
            SetValue("work_mode", "0");
            ClearFieldStates();
            UpdateModeAvailability();
            _deviceStatus.Text = "连接状态：未查询";
            _deviceStatus.ForeColor = Muted;
            _deviceStatus.BackColor = Color.FromArgb(235, 245, 253);
            _deviceStatus.Font = new Font(_deviceStatus.Font, FontStyle.Regular);
            SetStatus("恢复出厂完成，所有界面配置参数已清空");
        }

        private void ClearFieldStates()
        {
            foreach (Label label in _fieldStates.Values)
            {
                label.Text = string.Empty;
                label.ForeColor = TextColor;
                label.BackColor = Color.Transparent;
            }
        }

        /// <summary>
        /// "ok" shows green, "waiting" amber, and any other state, such as "error" from
        /// FinishCurrent, red.
        /// </summary>
        private static void SetFieldState(Label label, string text, string state)
        {
            label.Text = text;
            if (state == "ok")
            {
                label.ForeColor = Color.FromArgb(19, 112, 55);
                label.BackColor = Color.FromArgb(225, 245, 232);
                return;
            }
            if (state == "waiting")
            {
                label.ForeColor = Color.FromArgb(151, 91, 0);
                label.BackColor = Color.FromArgb(255, 243, 205);
                return;
            }
            label.ForeColor = Color.FromArgb(185, 32, 32);
            label.BackColor = Color.FromArgb(253, 231, 231);
        }

        private void ImportFormConfiguration()
        {
            using (var dialog = new OpenFileDialog { Title = "导入配置", Filter = "JSON 配置 (*.json)|*.json|所有文件 (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    // JavaScriptSerializer turns a JSON object into Dictionary<string, object>;
                    // anything else becomes null here and is rejected by
                    // ApplyConfigurationDocument.
                    var document = serializer.DeserializeObject(File.ReadAllText(dialog.FileName, Encoding.UTF8)) as Dictionary<string, object>;
                    ApplyConfigurationDocument(document);
                    SetStatus("配置已导入：" + dialog.FileName);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is ProtocolException || exception is InvalidOperationException || exception is FormatException || exception is OverflowException)
                { MessageBox.Show(this, exception.Message, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private void ApplyConfigurationDocument(Dictionary<string, object> document)
        {
            // The document must carry the exact format marker, version 1 and a "values" object; a
            // non-numeric version makes Convert.ToInt32 throw FormatException, which the caller
            // also reports.
            if (document == null || !document.TryGetValue("format", out object format)
                || Convert.ToString(format) != "solnevik-at-form-config")
                throw new ProtocolException("不是有效的山河行 AT 表单配置文件");
            if (!document.TryGetValue("version", out object version)
                || Convert.ToInt32(version, CultureInfo.InvariantCulture) != 1)
                throw new ProtocolException("不支持的配置文件版本");
            if (!document.TryGetValue("values", out object valuesValue)
                || !(valuesValue is Dictionary<string, object> values))
                throw new ProtocolException("配置文件缺少 values 对象");
            // The current values are saved first so that a failure partway through can put every
            // editor back.
            Dictionary<string, string> previous = Values();
            try
            {
                // Keys without an editor are ignored. JSON numbers are converted with the
                // invariant culture, so 5 becomes "5" before SetValue checks it.
                foreach (KeyValuePair<string, object> item in values)
                    if (_editors.ContainsKey(item.Key)) SetValue(item.Key, item.Value);
                UpdateModeAvailability();
            }
            catch (Exception exception) when (exception is ProtocolException || exception is FormatException || exception is OverflowException)
            {
                // Every editor is restored from the snapshot, and the error is rethrown as a
                // ProtocolException to be shown by the import dialog.
                foreach (KeyValuePair<string, string> item in previous) SetValue(item.Key, item.Value);
                UpdateModeAvailability();
                throw new ProtocolException("配置字段值无效：" + exception.Message, exception);
            }
        }

        private void ExportFormConfiguration()
        {
            using (var dialog = new SaveFileDialog { Title = "导出配置", Filter = "JSON 配置 (*.json)|*.json", FileName = "syrodor4G配置-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json", AddExtension = true, DefaultExt = "json" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Export writes the same format marker and version that
                    // ApplyConfigurationDocument requires, so an exported file can be imported
                    // again.
                    var document = new Dictionary<string, object>
                    {
                        ["format"] = "solnevik-at-form-config",
                        ["version"] = 1,
                        ["device"] = _protocol.Definition.name,
                        ["exported_at"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ["values"] = Values()
                    };
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    // The compact serializer output is indented by FormatJson and written as UTF-8
                    // without a byte order mark.
                    File.WriteAllText(dialog.FileName, FormatJson(serializer.Serialize(document)), new UTF8Encoding(false));
                    SetStatus("配置已导出：" + dialog.FileName);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                { MessageBox.Show(this, exception.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private void LoadProtocol()
        {
            using (var dialog = new OpenFileDialog { Title = "加载设备配置", Filter = "JSON 配置 (*.json)|*.json|所有文件 (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The file is loaded before anything changes, so a file that fails to load
                    // leaves the current protocol and form in place.
                    DeviceProtocol protocol = DeviceProtocol.Load(dialog.FileName);
                    StopQueue();
                    _protocol = protocol;
                    _commandTimer.Interval = protocol.Definition.timeout_ms;
                    Text = protocol.Definition.name;
                    // The form is rebuilt from the new definition; editors take the new defaults
                    // and earlier values are not carried over.
                    RebuildConfigurationForm();
                    SetStatus("设备协议已加载：" + dialog.FileName);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ProtocolException)
                { ShowError("配置加载失败：" + exception.Message, true); }
            }
        }

        private void ExportLog()
        {
            // Pending RX bytes are flushed only when idle, because during a configuration exchange
            // the display buffer is the reply being compared.
            if (_current == null && !_serialConfigurationPending.HasValue) FlushRxDisplayBuffer();
            if (_rawLog.Count == 0) { ShowError("当前没有可导出的日志"); return; }
            using (var dialog = new SaveFileDialog { Title = "导出串口日志", Filter = "日志文件 (*.log)|*.log", FileName = "solnevik-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log", AddExtension = true, DefaultExt = "log" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    List<string> lines;
                    lock (_rawLog)
                        lines = _rawLog.Select(entry => entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + " " + entry.Direction + " " + (entry.Hex ? ToHex(entry.Data) : ToLogText(entry.Data)) + " | HEX " + ToHex(entry.Data)).ToList();
                    File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(false));
                    SetStatus("日志已导出：" + dialog.FileName);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                { ShowError("日志保存失败：" + exception.Message, true); }
            }
        }

        private void RestoreSettings()
        {
            try
            {
                // The stored size is applied only for the current layout version and only if the
                // window it gives is not smaller than MinimumSize.
                if (_settings.GetInt("window/layoutVersion", 0) == WindowLayoutVersion)
                {
                    int width = _settings.GetInt("window/width", ClientSize.Width);
                    int height = _settings.GetInt("window/height", ClientSize.Height);
                    // MinimumSize is an outer size, so the stored client size is converted to an
                    // outer size before the comparison.
                    Size outer = SizeFromClientSize(new Size(width, height));
                    if (outer.Width >= MinimumSize.Width && outer.Height >= MinimumSize.Height)
                        ClientSize = new Size(width, height);
                }

                // Serial options are matched by item text or parity value; a stored value with no
                // match leaves the current selection. The port itself is restored later by
                // RefreshPorts.
                SelectComboText(_baudCombo, _settings.GetString("serial/baud", "9600"));
                SelectComboText(_dataBitsCombo, _settings.GetString("serial/dataBits", "8"));
                SelectValueItem(_parityCombo, _settings.GetString("serial/parity", "N"));
                SelectComboText(_stopBitsCombo, _settings.GetString("serial/stopBits", "1"));

                foreach (FieldDefinition field in _protocol.Definition.fields)
                {
                    // Only persistent, non-sensitive fields are restored; a stored value for a
                    // sensitive field is deleted instead.
                    if (field.persist && !field.sensitive && _settings.HasValue("fields/" + field.key))
                        SetValue(field.key, _settings.GetString("fields/" + field.key, ""));
                    else if (field.sensitive)
                        _settings.Delete("fields/" + field.key);
                }
                UpdateModeAvailability();
            }
            catch
            {
                // Any failure while restoring, such as a stored value SetValue rejects, puts the
                // whole form back to defaults.
                RestoreDefaults();
            }
        }

        private void SaveSettings()
        {
            // When the window is maximized or minimized, RestoreBounds supplies the normal size so
            // that size is what is saved.
            Size restored = WindowState == FormWindowState.Normal ? ClientSize : RestoreBounds.Size;
            _settings.SetInt("window/width", restored.Width);
            _settings.SetInt("window/height", restored.Height);
            _settings.SetInt("window/splitter", _splitter.SplitterDistance);
            _settings.SetInt("window/layoutVersion", WindowLayoutVersion);
            _settings.SetString("serial/port", SelectedPortName());
            _settings.SetString("serial/baud", Convert.ToString(_baudCombo.SelectedItem));
            _settings.SetString("serial/dataBits", Convert.ToString(_dataBitsCombo.SelectedItem));
            _settings.SetString("serial/parity", (_parityCombo.SelectedItem as ValueItem)?.Value ?? "N");
            _settings.SetString("serial/stopBits", Convert.ToString(_stopBitsCombo.SelectedItem));
            foreach (FieldDefinition field in _protocol.Definition.fields)
            {
                // Non-persistent and sensitive fields have any stored value deleted, so the
                // settings keep only persistent, non-sensitive fields.
                if (field.persist && !field.sensitive)
                    _settings.SetString("fields/" + field.key, GetValue(field.key));
                else
                    _settings.Delete("fields/" + field.key);
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Settings are saved first, while the controls still hold their values, and then the
            // timers stop and the serial session and settings are disposed.
            SaveSettings();
            _commandTimer?.Stop();
            _serialConfigurationTimer?.Stop();
            _rxDisplayTimer?.Stop();
            _serial.Dispose();
            _settings.Dispose();
        }

        private static void SelectComboText(ComboBox combo, string text)
        {
            // Exact text match; no match leaves the selection as it is.
            int index = combo.FindStringExact(text);
            if (index >= 0) combo.SelectedIndex = index;
        }

        private static void SelectValueItem(ComboBox combo, string value)
        {
            for (int index = 0; index < combo.Items.Count; index++)
                if (combo.Items[index] is ValueItem item && item.Value == value) { combo.SelectedIndex = index; return; }
        }

        private void ShowError(string message, bool dialog = false)
        {
            // Every error goes to the status bar; only callers passing dialog = true also get a
            // message box.
            SetStatus(message);
            if (dialog) MessageBox.Show(this, message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void SetStatus(string message)
        {
            _connectionStatus.Text = message;
            // Each status message reverts to the connection text 6 seconds after the newest one.
            _statusTimer?.Dispose();
            var reset = _statusTimer = new Timer { Interval = 6000 };
            reset.Tick += (_, __) =>
            {
                reset.Stop();
                reset.Dispose();
                // The restored text is built when the timer fires, so it reflects the port state
                // at that moment.
                if (!IsDisposed) _connectionStatus.Text = _serial.IsOpen ? "已连接：" + _serial.PortName : "未连接";
            };
            reset.Start();
        }

        private static string ToHex(byte[] data)
        {
            // For example {0x0D, 0x0A} becomes "0D 0A"; null gives an empty string.
            return BitConverter.ToString(data ?? Array.Empty<byte>()).Replace('-', ' ');
        }

        private static string ToTerminalText(byte[] data)
        {
            // Trace: "AB\r\nCD\r\n" loses its trailing line ending to give "AB\r\nCD", and then
            // inner breaks become spaces: "AB CD". NUL characters are dropped.
            return Encoding.UTF8.GetString(data)
                .Replace("\0", string.Empty)
                .TrimEnd('\r', '\n')
                .Replace("\r\n", " ")
                .Replace('\r', ' ')
                .Replace('\n', ' ');
        }

        private static string ToLogText(byte[] data)
        {
            // Like ToTerminalText but keeps inner breaks as the visible escapes \r and \n, so
            // "AB\r\nCD\r\n" is logged as AB\r\nCD on one line.
            return Encoding.UTF8.GetString(data)
                .Replace("\0", string.Empty)
                .TrimEnd('\r', '\n')
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }

        /// <summary>
        /// Indents JSON by two spaces per nesting level while copying string contents as they are.
        /// Trace: {"a":[1,2]} becomes "{", then "  \"a\": [", "    1,", "    2", "  ]", and "}".
        /// </summary>
        private static string FormatJson(string json)
        {
            var output = new StringBuilder(json.Length * 2);
            bool inString = false;
            bool escaped = false;
            int indent = 0;
            foreach (char character in json)
            {
                // Inside a string every character is copied; escaped tracks a backslash so an
                // escaped quote does not end the string.
                if (inString)
                {
                    output.Append(character);
                    if (escaped) escaped = false;
                    else if (character == '\\') escaped = true;
                    else if (character == '"') inString = false;
                    continue;
                }
                switch (character)
                {
                    case '"': inString = true; output.Append(character); break;
                    case '{':
                    case '[':
                        output.Append(character).AppendLine();
                        indent++;
                        output.Append(' ', indent * 2);
                        break;
                    case '}':
                    case ']':
                        output.AppendLine();
                        indent--;
                        output.Append(' ', indent * 2).Append(character);
                        break;
                    case ',':
                        output.Append(character).AppendLine().Append(' ', indent * 2);
                        break;
                    case ':': output.Append(": "); break;
                    // Whitespace outside strings is dropped, since the layout is produced by the
                    // cases above.
                    default:
                        if (!char.IsWhiteSpace(character)) output.Append(character);
                        break;
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Display label for a list item paired with the value that GetValue, SetValue and settings
        /// use; ToString returns the label so combo boxes show it.
        /// </summary>
        private sealed class ValueItem
        {
            public ValueItem(string label, string value) { Label = label; Value = value; }
            public string Label { get; }
            public string Value { get; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// One queued command: Field is set for field reads and writes, IsQuery is true only for
        /// reads, whose replies are parsed into editors, and ActionKey is set only for action
        /// buttons.
        /// </summary>
        private sealed class QueuedCommand
        {
            public QueuedCommand(string command, string label, FieldDefinition field, bool isQuery, string actionKey = null)
            {
                Command = command;
                Label = label;
                Field = field;
                IsQuery = isQuery;
                ActionKey = actionKey;
            }
            public string Command { get; }
            public string Label { get; }
            public FieldDefinition Field { get; }
            public bool IsQuery { get; }
            public string ActionKey { get; }
        }

        private sealed class RawLogEntry
        {
            public RawLogEntry(DateTime timestamp, string direction, byte[] data, bool hex = false)
            {
                Timestamp = timestamp;
                Direction = direction;
                // The data is copied, so later changes to the caller's array do not alter the
                // logged bytes.
                Data = (byte[])data.Clone();
                // Configuration commands are marked for hex output in the log even when the caller
                // did not ask for it.
                Hex = hex || SerialConfigurationCommands.IsCommand(data);
            }
            public DateTime Timestamp { get; }
            public string Direction { get; }
            public byte[] Data { get; }
            public bool Hex { get; }
        }
    }
}
