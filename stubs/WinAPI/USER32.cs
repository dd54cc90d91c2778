// Stand-in for the Windows API (user32, comctl32): each call acts on the WinForms control found
// for the window handle, through managed WinForms.
using System;
using System.Windows.Forms;

namespace RALRAREX.WinAPI
{
    public static class USER32
    {
        public struct NMHDR
        {
        }

        [Flags]
        public enum CommonControlTypes
        {
            ICC_TAB_CLASSES = 0x0008,
        }

        public enum WindowShowStyle
        {
            ShowNoActivate = 4,
            Restore = 9,
        }

        [Flags]
        public enum SetWindowPosFlags
        {
            SWP_NOSIZE = 0x0001,
            SWP_NOMOVE = 0x0002,
            SWP_NOACTIVATE = 0x0010,
        }

        /// <summary>
        /// Managed WinForms registers no native window classes, so there is nothing to initialize.
        /// </summary>
        public static bool InitCommonControls(CommonControlTypes types)
        {
            return true;
        }

        public static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam)
        {
            return SendMessage(hWnd, msg, new UIntPtr((uint)wParam), new IntPtr(lParam));
        }

        /// <summary>
        /// Deliver a message to the window procedure of the control that owns the handle.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, int msg, UIntPtr wParam, IntPtr lParam)
        {
            Control control = Control.FromHandle(hWnd);
            if (control == null || control.WindowTarget == null)
            {
                return IntPtr.Zero;
            }
            Message m = Message.Create(hWnd, msg, new IntPtr((long)wParam.ToUInt64()), lParam);
            control.WindowTarget.OnMessage(ref m);
            return m.Result;
        }

        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            return ShowWindow(hWnd, (WindowShowStyle)nCmdShow);
        }

        public static bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
            {
                return false;
            }
            bool wasVisible = form.Visible;
            // Restore and ShowNoActivate, the styles the callers pass, both show a minimized window normal.
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
            form.Visible = true;
            return wasVisible;
        }

        public static bool SetWindowText(IntPtr hWnd, string text)
        {
            Control control = Control.FromHandle(hWnd);
            if (control == null)
            {
                return false;
            }
            control.Text = text;
            return true;
        }

        /// <summary>
        /// Place the window in the z-order just behind hWndInsertAfter; the callers keep its place and size
        /// and do not activate it (SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE).
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags flags)
        {
            Control control = Control.FromHandle(hWnd);
            if (control == null)
            {
                return false;
            }
            control.BringToFront();
            Control after = Control.FromHandle(hWndInsertAfter);
            if (after != null && after != control)
            {
                after.BringToFront();
            }
            return true;
        }
    }
}
