using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solnevik.AtConfig.Tests
{
    /// <summary>
    /// Drives the real MainForm through its own controls, as a user would, pumping its message
    /// loop on the test's thread.
    /// </summary>
    internal sealed class FormDriver : IDisposable
    {
        public FormDriver(bool clearSettings = true)
        {
            if (clearSettings) Registry.CurrentUser.DeleteSubKeyTree(@"Software\brideno\OBVINEX", false);
            _dialogs.Tick += (_, __) => AnswerDialogs();
            _dialogs.Start();
            Form = new MainForm();
            Form.Show();
            Pump(200);
        }

        private readonly Queue<Action<Form>> _answers = new Queue<Action<Form>>();
        private readonly System.Windows.Forms.Timer _dialogs = new System.Windows.Forms.Timer { Interval = 30 };
        private readonly HashSet<Form> _seen = new HashSet<Form>();

        public MainForm Form { get; }

        public string Status => Form.Controls.OfType<StatusStrip>().Single().Items[0].Text;
        public string Queue => Form.Controls.OfType<StatusStrip>().Single().Items[1].Text;
        public string Counters => Form.Controls.OfType<StatusStrip>().Single().Items[2].Text;
        public string Terminal => All<RichTextBox>().Single().Text;

        public IEnumerable<T> All<T>() where T : Control
        {
            var pending = new Stack<Control>(new[] { (Control)Form });
            while (pending.Count > 0)
            {
                Control control = pending.Pop();
                if (control is T match) yield return match;
                foreach (Control child in control.Controls) pending.Push(child);
            }
        }

        public T Find<T>(string text) where T : Control => All<T>().FirstOrDefault(control => control.Text == text);

        public void Click(string text)
        {
            Find<Button>(text).PerformClick();
            Pump(50);
        }

        public void Check(string text, bool value) => Find<CheckBox>(text).Checked = value;

        /// <summary>
        /// A field's row: the editor, the read and write buttons and the state label, found
        /// from the label that MainForm puts before them.
        /// </summary>
        public Control Cell(string fieldLabel, int column)
        {
            Label label = Find<Label>(fieldLabel + "：");
            var table = (TableLayoutPanel)label.Parent;
            return table.GetControlFromPosition(column, table.GetRow(label));
        }

        public Control Editor(string fieldLabel) => Cell(fieldLabel, 1);
        public string State(string fieldLabel) => Cell(fieldLabel, 4).Text;

        public void Choose(string fieldLabel, string choice)
        {
            var combo = (ComboBox)Editor(fieldLabel);
            combo.SelectedIndex = combo.FindStringExact(choice);
            Pump(20);
        }

        public void Connect(string port)
        {
            Click("刷新");
            var combo = (ComboBox)All<ComboBox>().First(box => box.Items.Cast<object>().Any(item => item.ToString() == port));
            combo.SelectedIndex = combo.FindStringExact(port);
            Click("连接");
            Assert.True(WaitFor(() => Status == "已连接：" + port), Status);
        }

        /// <summary>
        /// Answers the next modal dialog that opens, from inside its own message loop. A dialog
        /// that no test answers is closed at once, so none can hang a test; Dialogs keeps what
        /// every dialog said.
        /// </summary>
        public void OnDialog(Action<Form> answer) => _answers.Enqueue(answer);

        public List<string> Dialogs { get; } = new List<string>();

        private void AnswerDialogs()
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form != Form && form.Visible && form.Modal);
            if (dialog == null || !_seen.Add(dialog)) return;
            Dialogs.Add(DialogText(dialog));
            (_answers.Count > 0 ? _answers.Dequeue() : form => form.Close())(dialog);
        }

        /// <summary>
        /// Answers a file dialog with a path, through its file name box and its accept button.
        /// </summary>
        public static void ChooseFile(Form dialog, string path)
        {
            dialog.Controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            ((Button)dialog.AcceptButton).PerformClick();
        }

        public static void Accept(Form dialog) => ((Button)dialog.AcceptButton).PerformClick();

        /// <summary>
        /// The caption and every text a dialog holds, labels and Mono's message box fields alike.
        /// </summary>
        private static string DialogText(Form dialog)
        {
            IEnumerable<string> fields = dialog.GetType()
                .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(field => field.FieldType == typeof(string))
                .Select(field => (string)field.GetValue(dialog));
            return string.Join("\n", new[] { dialog.Text }.Concat(fields).Concat(dialog.Controls.OfType<Label>().Select(label => label.Text)));
        }

        public bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Pump(10);
            }
            return true;
        }

        public static void Pump(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            while (watch.ElapsedMilliseconds < milliseconds);
        }

        public void Dispose()
        {
            _dialogs.Dispose();
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            Pump(20);
        }
    }
}
