/*
 * Draws a small picker of five insertion anchors: a centre point and four points on crossing guide
 * lines, laid out from the current size. A mouse click selects the nearest anchor within reach.
 * Arrow keys select the matching side, and Return or Space select the centre. Every change goes
 * through SelectedAnchor, which repaints and raises SelectedAnchorChanged once per real change.
 * Enabled and focus changes only trigger a repaint, because OnPaint picks its colours and focus
 * rectangle from the current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LanleRel.AutoCAD
{
    internal sealed class ComponentInsertionPointSelector : Control
    {
        /// <summary>
        /// Radius in pixels of an unselected anchor. The selected one is drawn one pixel larger,
        /// and clicks count within twice this radius.
        /// </summary>
        private const float PointRadius = 9F;
        private ComponentInsertionAnchor selectedAnchor;

        public event EventHandler SelectedAnchorChanged;

        public ComponentInsertionPointSelector()
        {
            DoubleBuffered = true;
            // Anchors follow the control's size, so a resize repaints the whole control.
            ResizeRedraw = true;
            TabStop = true;
            Cursor = Cursors.Hand;
            BackColor = Color.White;
            Size = new Size(128, 112);
            MinimumSize = new Size(112, 100);
            AccessibleName = "Component insertion point";
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public ComponentInsertionAnchor SelectedAnchor
        {
            get { return selectedAnchor; }
            set
            {
                // Setting the current value again does nothing, so listeners never get an event
                // without an actual change.
                if (selectedAnchor == value)
                    return;
                selectedAnchor = value;
                Invalidate();
                SelectedAnchorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The whole surface is cleared first because DoubleBuffered and ResizeRedraw repaint
            // the full control each time.
            e.Graphics.Clear(BackColor);

            var points = AnchorPoints();
            using (var guidePen = new Pen(Enabled
                ? Color.FromArgb(222, 226, 231)
                : Color.FromArgb(220, 220, 220), 1F))
            {
                // Guides are drawn before the anchors so the circles cover the line ends.
                e.Graphics.DrawLine(guidePen, points[ComponentInsertionAnchor.Left],
                    points[ComponentInsertionAnchor.Right]);
                e.Graphics.DrawLine(guidePen, points[ComponentInsertionAnchor.Top],
                    points[ComponentInsertionAnchor.Bottom]);

                foreach (var anchor in points)
                {
                    var selected = anchor.Key == selectedAnchor;
                    var radius = selected ? PointRadius + 1F : PointRadius;
                    var bounds = new RectangleF(anchor.Value.X - radius, anchor.Value.Y - radius,
                        radius * 2F, radius * 2F);
                    var fill = !Enabled ? Color.FromArgb(235, 235, 235)
                        : selected ? Color.FromArgb(38, 143, 224) : Color.White;
                    var border = !Enabled ? Color.FromArgb(165, 165, 165)
                        : selected ? Color.FromArgb(20, 100, 170) : Color.FromArgb(65, 70, 76);
                    using (var fillBrush = new SolidBrush(fill))
                    using (var borderPen = new Pen(border, Enabled && selected ? 2F : 1.5F))
                    {
                        e.Graphics.FillEllipse(fillBrush, bounds);
                        e.Graphics.DrawEllipse(borderPen, bounds);
                    }
                }

                if (Focused)
                    ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // The hand cursor only makes sense while clicks can select, and the repaint swaps in
            // the greyed colours.
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // Every anchor is measured by Euclidean distance from the click. With the default
            // 128x112 size, a click at (64,40) is 16 px from the centre (64,56) and 17.6 px from
            // Top (64,22.4), so the centre wins.
            var nearest = AnchorPoints()
                .Select(pair => new
                {
                    pair.Key,
                    Distance = Math.Sqrt(Math.Pow(pair.Value.X - e.X, 2D) +
                                         Math.Pow(pair.Value.Y - e.Y, 2D))
                })
                .OrderBy(item => item.Distance)
                .First();
            // Clicks more than 18 px from every anchor keep the current selection. The control
            // still takes focus, because Focus runs before the distance check.
            if (nearest.Distance <= PointRadius * 2D)
                SelectedAnchor = nearest.Key;
        }

        // Arrow keys and Return belong to this control, not to the form's focus and accept keys.
        protected override bool IsInputKey(Keys keyData)
            => keyData is Keys.Left or Keys.Up or Keys.Right or Keys.Down or Keys.Return || base.IsInputKey(keyData);

        // The focus rectangle is drawn in OnPaint, so it shows and goes with the focus.
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Keys not in the switch leave selected unchanged, so they are not marked handled and
            // fall through to the base handler.
            var selected = selectedAnchor;
            switch (e.KeyCode)
            {
                case Keys.Left:  selected = ComponentInsertionAnchor.Left;   break;
                case Keys.Up:    selected = ComponentInsertionAnchor.Top;    break;
                case Keys.Right: selected = ComponentInsertionAnchor.Right;  break;
                case Keys.Down:  selected = ComponentInsertionAnchor.Bottom; break;
                case Keys.Return:
                case Keys.Space: selected = ComponentInsertionAnchor.Center; break;
            }
            // Return and Space are always marked handled, even when the centre is already
            // selected. An arrow key toward an anchor that is already selected is not marked
            // handled.
            if (selected != selectedAnchor ||
                e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                SelectedAnchor = selected;
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        private Dictionary<ComponentInsertionAnchor, PointF> AnchorPoints()
        {
            // Offsets are clamped so the layout stays readable at any size. At the default
            // 128x112, horizontal is 128*0.29 = 37.12 and vertical is 112*0.30 = 33.6. At the
            // 112x100 minimum they are 32.48 and 30. Wider or taller controls stop at 38 and 36.
            var center = new PointF(Width / 2F, Height / 2F);
            var horizontal = Math.Max(28F, Math.Min(38F, Width * 0.29F));
            var vertical = Math.Max(26F, Math.Min(36F, Height * 0.30F));
            // A new dictionary is built on each call, so painting and hit-testing always use the
            // current size.
            return new Dictionary<ComponentInsertionAnchor, PointF>
            {
                [ComponentInsertionAnchor.Center] = center,
                [ComponentInsertionAnchor.Top] = new PointF(center.X, center.Y - vertical),
                [ComponentInsertionAnchor.Right] = new PointF(center.X + horizontal, center.Y),
                [ComponentInsertionAnchor.Bottom] = new PointF(center.X, center.Y + vertical),
                [ComponentInsertionAnchor.Left] = new PointF(center.X - horizontal, center.Y)
            };
        }
    }
}
