using System.Drawing;
using System.Windows.Forms;

namespace Solnevik.AtConfig
{
    /// <summary>
    /// A combo box with a thin one-pixel border drawn over its own frame after every paint.
    /// </summary>
    internal sealed class BorderedComboBox : ComboBox
    {
        private const int WmPaint = 0x000F;
        private static readonly Color Border = Color.FromArgb(186, 200, 214);

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WmPaint) return;
            using (Graphics graphics = CreateGraphics())
            using (var pen = new Pen(Border))
                graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
