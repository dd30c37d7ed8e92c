using System;
using System.Drawing;
using System.Windows.Forms;

namespace Launcher.UI
{
    /// <summary>
    /// The news text over the part of the form's background it covers, scrolled by MainForm's
    /// mouse wheel.
    /// </summary>
    internal sealed class NewsPanel : Control
    {
        private const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.ExpandTabs
            | TextFormatFlags.PreserveGraphicsClipping;
        private const int Inset = 8;
        private static readonly Color TextColor = Color.FromArgb(225, 225, 225);

        private readonly Bitmap background;
        private string text = "";
        private int scroll;

        public NewsPanel(Bitmap background)
        {
            this.background = background;
            Font = new Font("Segoe UI", 9f);
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public bool HasText => text.Length > 0;

        public void SetText(string value)
        {
            text = value ?? "";
            scroll = 0;
            Invalidate();
        }

        /// <summary>
        /// One wheel notch (120) moves three lines; the text stops at its top and at its end.
        /// </summary>
        public void Wheel(int delta)
        {
            var max = Math.Max(0, TextHeight() - TextArea.Height);
            var next = Math.Max(0, Math.Min(max, scroll - delta * 3 * Font.Height / 120));
            if (next == scroll) return;
            scroll = next;
            Invalidate();
        }

        private int TextHeight()
        {
            return TextRenderer.MeasureText(text, Font, new Size(TextArea.Width, int.MaxValue), Flags).Height;
        }

        private Rectangle TextArea => Rectangle.Inflate(ClientRectangle, -Inset, -Inset);

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The form's background under this control, so the panel looks see-through.
            e.Graphics.DrawImage(background, ClientRectangle, Bounds, GraphicsUnit.Pixel);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (text.Length == 0) return;
            var area = TextArea;
            e.Graphics.SetClip(area);
            // The text is laid out from its top, moved up by the scroll, and cut to the area;
            // PreserveGraphicsClipping makes TextRenderer keep that clip.
            TextRenderer.DrawText(e.Graphics, text, Font,
                new Rectangle(area.X, area.Y - scroll, area.Width, TextHeight()), TextColor, Flags);
        }
    }
}
