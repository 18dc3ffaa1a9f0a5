/*
 * Shows a modal confirmation with a warning badge, a bold message, an optional red detail line and
 * confirm and cancel buttons. It returns true only when the confirm button closes it. The private
 * constructor builds the fixed-pixel layout, and the static Show creates, shows and disposes one
 * instance per call. Enter and Escape act as confirm and cancel through AcceptButton and
 * CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Solnevik.AtConfig
{
    internal sealed class ConfirmationDialog : Form
    {
        private ConfirmationDialog(string title, string message, string detail, string confirmText)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // The height is 165 when there is detail text and 135 otherwise, so room for the
            // detail line is reserved only when it is shown.
            ClientSize = new Size(430, string.IsNullOrWhiteSpace(detail) ? 135 : 165);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);

            var icon = new Label
            {
                Text = "!",
                Location = new Point(18, 21),
                Size = new Size(38, 38),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(232, 145, 17),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 18f, FontStyle.Bold)
            };
            var label = new Label
            {
                Text = message,
                Location = new Point(70, 18),
                Size = new Size(340, 38),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(36, 56, 75),
                Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold)
            };
            var detailLabel = new Label
            {
                Text = detail,
                Location = new Point(70, 55),
                Size = new Size(340, 35),
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = Color.FromArgb(198, 40, 40)
            };
            var ok = new Button
            {
                Text = confirmText,
                DialogResult = DialogResult.OK,
                Size = new Size(90, 29),
                BackColor = Color.FromArgb(38, 120, 184),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // A flat button draws a border, and giving it the fill colour makes the border blend
            // in.
            ok.FlatAppearance.BorderColor = Color.FromArgb(38, 120, 184);
            var cancel = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Size = new Size(80, 29),
                BackColor = Color.FromArgb(238, 241, 244),
                ForeColor = Color.FromArgb(36, 56, 75),
                FlatStyle = FlatStyle.Flat
            };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(174, 184, 194);
            // Both buttons sit 45 px above the bottom edge, at y 120 or 90, and are right-aligned.
            // For example, cancel's left edge is 430 - 80 - 16 = 334, and ok's left edge is 334 -
            // 90 - 8 = 236.
            var top = ClientSize.Height - 45;
            cancel.Location = new Point(ClientSize.Width - cancel.Width - 16, top);
            ok.Location = new Point(cancel.Left - ok.Width - 8, top);

            Controls.Add(icon);
            Controls.Add(label);
            // The detail label is always built but is added only when the detail is not blank,
            // matching the shorter height.
            if (!string.IsNullOrWhiteSpace(detail))
            {
                Controls.Add(detailLabel);
            }
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public static bool Show(IWin32Window owner, string title, string message, string detail,
            string confirmText)
        {
            using (var dialog = new ConfirmationDialog(title, message, detail, confirmText))
            {
                // Closing with the title bar's close box or Escape gives Cancel, so the result is
                // false.
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
