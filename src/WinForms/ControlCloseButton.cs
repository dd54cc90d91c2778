/*
 * A WinForms control that draws itself as a small window close button and raises Click from the
 * keyboard. The mouse and key handlers set or clear bits in one state field and then invalidate,
 * and OnPaint maps those bits to a pushed, hot or normal look. When visual styles are unavailable
 * or the element is undefined, it falls back to classic caption-button drawing. Mouse clicks come
 * from the base class through the StandardClick style.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace RALRAREX.WinForms
{
    /// <summary>
    /// Button with same visual properties as title bar of windows 2000
    /// and windows XP.
    ///
    /// Responsibilities:
    /// - Drawing as a close button.
    /// - Responding to user input as a single control button.
    /// </summary>
    public class ControlCloseButton : Control
    {
        /// <summary>
        /// Distinct bit flags, so several can be combined in _state at once, for example hot plus
        /// mouse-pressed gives 0x03.
        /// </summary>
        private const int STATE_MOUSE_HOT = 0x01;
        private const int STATE_MOUSE_PRESSED = 0x02;
        private const int STATE_FOCUSED = 0x04;
        private const int STATE_PRESSED = 0x08;

        /// <summary>Current state of control.</summary>
        private int _state;

        public ControlCloseButton()
        {
            // Opaque skips background erasing, ResizeRedraw repaints on every resize, and
            // Selectable lets the control take focus so it receives key events.
            SetStyle(ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.StandardClick | ControlStyles.Selectable |
                     ControlStyles.CacheText, true);
            SetStyle(ControlStyles.ContainerControl | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.OptimizedDoubleBuffer, false);
        }

        /// <summary>
        /// Returns the state before the change, so a caller can tell whether the bit was already
        /// set.
        /// </summary>
        private int SetState(int s)
        {
            var original = _state;
            _state = original | s;
            return original;
        }

        /// <summary>
        /// OnKeyUp uses the returned prior state to check whether a matching key press happened.
        /// </summary>
        private int ClearState(int s)
        {
            var original = _state;
            _state = original & ~s;
            return original;
        }

#region Control overrides

        protected override void OnPaint(PaintEventArgs e)
        {
            ButtonState state;
            VisualStyleElement buttonVisualStyle;

            // Pressed is checked first, so hovering while the mouse is held (0x03) draws as
            // pushed, not hot.
            if ((_state & (STATE_PRESSED|STATE_MOUSE_PRESSED)) != 0)
            {
                state = ButtonState.Pushed;
                buttonVisualStyle = VisualStyleElement.Window.SmallCloseButton.Pressed;
            }
            else if ((_state & (STATE_MOUSE_HOT|STATE_FOCUSED)) != 0)
            {
                // Hover and focus share the same hot appearance.
                state = ButtonState.Normal;
                buttonVisualStyle = VisualStyleElement.Window.SmallCloseButton.Hot;
            }
            else
            {
                state = ButtonState.Flat;
                buttonVisualStyle = VisualStyleElement.Window.SmallCloseButton.Normal;
            }

            var bounds = ClientRectangle;

            if (!VisualStyleRenderer.IsSupported ||
                !VisualStyleRenderer.IsElementDefined(buttonVisualStyle))
            {
                var borderSize = SystemInformation.Border3DSize;
                // Negative inflation shrinks the rectangle on every side by the 3D border width
                // and height.
                bounds.Inflate(-borderSize.Width, -borderSize.Height);
                ControlPaint.DrawCaptionButton(e.Graphics, bounds, CaptionButton.Close, state);
            }
            else
            {
                var renderer = new VisualStyleRenderer(buttonVisualStyle);
                // The parent is painted first because Opaque suppresses the background erase and
                // the themed button may not cover every pixel.
                renderer.DrawParentBackground(e.Graphics, bounds, this);
                renderer.DrawBackground(e.Graphics, bounds);
                renderer.DrawEdge(e.Graphics, bounds, Edges.Left | Edges.Top | Edges.Right | Edges.Bottom,
                    EdgeStyle.Etched, EdgeEffects.None);
            }
        }

#region Mouse processing

        protected override void OnMouseEnter(EventArgs e)
        {
            SetState(STATE_MOUSE_HOT);
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            ClearState(STATE_MOUSE_HOT);
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            SetState(STATE_MOUSE_PRESSED);
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            ClearState(STATE_MOUSE_PRESSED);
            Invalidate();
            base.OnMouseUp(e);
        }

#endregion

#region Key processing

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return matches with any modifier through KeyCode, while Space must be pressed with
            // no modifiers because KeyData is compared.
            if (e.KeyCode == Keys.Return || e.KeyData == Keys.Space)
            {
                SetState(STATE_PRESSED);
                e.Handled = true;
                Invalidate();
            }

            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Every key release is marked handled, whichever key it was.
            e.Handled = true;

            var s = ClearState(STATE_PRESSED);
            // Click fires only if a Return or Space press set the pressed bit; a key release with
            // no matching press is ignored.
            if ((s & STATE_PRESSED) != 0)
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                {
                    Invalidate();
                    OnClick(EventArgs.Empty);
                }
            }

            base.OnKeyUp(e);
        }
#endregion

#endregion
    }
}
