// Stand-in for the Windows API (user32, comctl32): each call acts on the WinForms control found
// for the window handle, through managed WinForms.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RALRAREX.WinAPI
{
    public static class USER32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct NMHDR
        {
            public IntPtr hwndFrom;
            public IntPtr idFrom;
            public int code;
        }

        [Flags]
        public enum CommonControlTypes
        {
            ICC_TAB_CLASSES = 0x0008,
        }

        public enum WindowShowStyle
        {
            Hide = 0,
            ShowNormal = 1,
            ShowMinimized = 2,
            ShowMaximized = 3,
            ShowNoActivate = 4,
            Show = 5,
            Minimize = 6,
            Restore = 9,
        }

        [Flags]
        public enum SetWindowPosFlags
        {
            SWP_NOSIZE = 0x0001,
            SWP_NOMOVE = 0x0002,
            SWP_NOZORDER = 0x0004,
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
            switch (nCmdShow)
            {
                case WindowShowStyle.Hide:
                    form.Hide();
                    break;
                case WindowShowStyle.ShowMinimized:
                case WindowShowStyle.Minimize:
                    form.WindowState = FormWindowState.Minimized;
                    break;
                case WindowShowStyle.ShowMaximized:
                    form.WindowState = FormWindowState.Maximized;
                    break;
                case WindowShowStyle.ShowNormal:
                case WindowShowStyle.Restore:
                case WindowShowStyle.ShowNoActivate:
                    if (form.WindowState == FormWindowState.Minimized)
                    {
                        form.WindowState = FormWindowState.Normal;
                    }
                    form.Visible = true;
                    break;
                default:
                    form.Visible = true;
                    break;
            }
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
        /// Move, size and place the window in the z-order just behind hWndInsertAfter.
        /// </summary>
        public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags flags)
        {
            Control control = Control.FromHandle(hWnd);
            if (control == null)
            {
                return false;
            }
            if ((flags & SetWindowPosFlags.SWP_NOMOVE) == 0)
            {
                control.Location = new System.Drawing.Point(x, y);
            }
            if ((flags & SetWindowPosFlags.SWP_NOSIZE) == 0)
            {
                control.Size = new System.Drawing.Size(cx, cy);
            }
            if ((flags & SetWindowPosFlags.SWP_NOZORDER) == 0)
            {
                control.BringToFront();
                Control after = Control.FromHandle(hWndInsertAfter);
                if (after != null && after != control)
                {
                    after.BringToFront();
                }
            }
            if ((flags & SetWindowPosFlags.SWP_NOACTIVATE) == 0 && control is Form form)
            {
                form.Activate();
            }
            return true;
        }
    }
}
