using System;
using System.Drawing;
using System.Windows.Forms;

namespace Launcher.UI
{
    /// <summary>
    /// A button drawn from bitmaps, one per state, the size of its normal image.
    /// </summary>
    internal sealed class SkinButton : Control
    {
        private readonly Bitmap normal;
        private readonly Bitmap hover;
        private readonly Bitmap pushed;
        private readonly Bitmap disabled;
        private bool over;
        private bool down;
        private bool flashed;

        public SkinButton(Bitmap normal, Bitmap hover, Bitmap pushed, Bitmap disabled)
        {
            this.normal = normal;
            this.hover = hover;
            this.pushed = pushed;
            this.disabled = disabled;
            Size = normal.Size;
            DoubleBuffered = true;
            // Focus would show nothing on a bitmap button, so it is not taken.
            SetStyle(ControlStyles.Selectable, false);
        }

        /// <summary>
        /// Toggles the highlight: every other call shows the hover image in place of the normal
        /// one, so an even number of calls ends unhighlighted.
        /// </summary>
        public void Flash()
        {
            flashed = !flashed;
            Invalidate();
        }

        private Bitmap Current
        {
            get
            {
                // Without a disabled image a disabled button looks normal.
                if (!Enabled) return disabled ?? normal;
                if (down && over) return pushed;
                return over || flashed ? hover : normal;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The image covers the whole control.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImageUnscaled(Current, 0, 0);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            down = false;
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            SetState(true, down);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            SetState(false, down);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The control keeps the mouse captured while the button is held, so leaving is seen
            // here.
            SetState(ClientRectangle.Contains(e.Location), down);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) SetState(over, true);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            SetState(over, false);
            base.OnMouseUp(e);
        }

        protected override void OnClick(EventArgs e)
        {
            if (Enabled) base.OnClick(e);
        }

        private void SetState(bool isOver, bool isDown)
        {
            if (isOver == over && isDown == down) return;
            over = isOver;
            down = isDown;
            Invalidate();
        }
    }
}
