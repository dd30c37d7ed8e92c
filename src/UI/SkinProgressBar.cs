/*
 * Paints a flat progress bar whose filled width is Percent of the control's width in BarColor,
 * with the remainder in a dark track; both setters ignore unchanged values so only real changes
 * repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Launcher.UI
{
    /// <summary>
    /// A flat bar: the filled part in BarColor over a dark track.
    /// </summary>
    internal sealed class SkinProgressBar : Control
    {
        public static readonly Color Verify = Color.FromArgb(230, 180, 60);
        public static readonly Color Download = Color.FromArgb(60, 200, 110);
        private static readonly Color Track = Color.FromArgb(18, 20, 26);

        private int percent;
        private Color barColor = Download;

        public SkinProgressBar()
        {
            DoubleBuffered = true;
            // Filled width depends on Width, so a resize must repaint the whole control.
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public int Percent
        {
            get { return percent; }
            set
            {
                // Out-of-range reports are clamped, e.g. 150 becomes 100 and -5 becomes 0.
                value = Math.Max(0, Math.Min(100, value));
                // Progress reports arrive often; only a changed value repaints.
                if (value == percent) return;
                percent = value;
                Invalidate();
            }
        }

        public Color BarColor
        {
            get { return barColor; }
            set
            {
                if (value == barColor) return;
                barColor = value;
                Invalidate();
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // OnPaint covers every pixel, so the background is not painted first.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Multiplying before dividing keeps integer precision: Width 250 at 33 percent gives
            // 8250 / 100 = 82 pixels.
            var filled = Width * percent / 100;
            using (var track = new SolidBrush(Track))
            using (var bar = new SolidBrush(barColor))
            {
                // Track and bar together span the full width, which is why OnPaintBackground may
                // stay empty.
                e.Graphics.FillRectangle(track, filled, 0, Width - filled, Height);
                e.Graphics.FillRectangle(bar, 0, 0, filled, Height);
            }
        }
    }
}
