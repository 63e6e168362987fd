using System;
using System.Drawing;
using System.Windows.Forms;

namespace PointCloudConsole
{
    /// <summary>A button-style radio whose text wraps inside its width.</summary>
    internal sealed class WrappingRadioButton : RadioButton
    {
        /// <summary>The height the wrapped text needs at the given width.</summary>
        internal int HeightForWidth(int width)
        {
            int textWidth = Math.Max(1, width - Padding.Horizontal - 6);
            return TextRenderer.MeasureText(Text, Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + Padding.Vertical + 8;
        }
    }

    /// <summary>A flat button that draws its disabled text in a colour the theme chooses.</summary>
    internal sealed class ThemedButton : Button
    {
        Color disabledForeColor = SystemColors.GrayText;
        internal Color DisabledForeColor { get => disabledForeColor; set { disabledForeColor = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Enabled || FlatStyle != FlatStyle.Flat) return;
            Rectangle face = ClientRectangle;
            using (var back = new SolidBrush(BackColor)) e.Graphics.FillRectangle(back, face);
            if (FlatAppearance.BorderSize > 0)
                using (var border = new Pen(FlatAppearance.BorderColor)) e.Graphics.DrawRectangle(border, 0, 0, face.Width - 1, face.Height - 1);
            TextFormatFlags align = TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter;
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(face, -Padding.Left - 3, 0), disabledForeColor, align | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    /// <summary>A thin progress bar (0 to 100) in the accent colour, on a light or dark track.</summary>
    internal sealed class ThemedProgressBar : Control
    {
        int value;
        bool dark;

        internal ThemedProgressBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        internal int Value { get => value; set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
        internal bool Dark { get => dark; set { dark = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var track = new SolidBrush(dark ? Color.FromArgb(45, 53, 63) : Color.FromArgb(228, 232, 236)))
                e.Graphics.FillRectangle(track, ClientRectangle);
            using (var bar = new SolidBrush(Color.FromArgb(237, 148, 29)))
                e.Graphics.FillRectangle(bar, 0, 0, ClientSize.Width * value / 100, ClientSize.Height);
        }
    }

    /// <summary>A table panel framed by a one-pixel border.</summary>
    internal sealed class BorderedTablePanel : TableLayoutPanel
    {
        Color borderColor = Color.FromArgb(223, 227, 231);

        internal BorderedTablePanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        internal Color BorderColor { get => borderColor; set { borderColor = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(borderColor)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
