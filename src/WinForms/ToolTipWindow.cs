/*
 * Wraps a native Win32 tooltip control in a NativeWindow so that Windows Forms controls can show
 * hints. CreateHandle creates the popup window lazily, and both AddTool overloads call it first.
 * DeleteTool, UpdateText, Update and Pop do nothing until a handle exists. A tool is identified
 * either by a control handle alone (hwnd and uId are both that handle, with TTF_IDISHWND) or by a
 * control handle plus a caller-chosen uid and a rectangle. Each text string lives in unmanaged
 * memory only for the duration of one SendMessage call, and the ANSI or wide message variant is
 * chosen from the system character size.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RALRAREX.WinAPI;

namespace RALRAREX.WinForms
{
   public class ToolTipWindow : NativeWindow
   {
      public const string WINDOW_CLASS = "tooltips_class32";

      /// <summary>
      /// Passed as the text pointer in place of a real string when the tip text is null or empty,
      /// so the control asks for text through a notification. The cleanup blocks compare against
      /// this value so that it never reaches FreeHGlobal.
      /// </summary>
      private const int LPSTR_TEXTCALLBACK = -1;

      private const int TTS_ALWAYSTIP = 0x01;
      private const int TTS_NOPREFIX = 0x02;
      private const int TTS_NOANIMATE = 0x10;
      private const int TTS_NOFADE = 0x20;
      private const int TTS_BALLOON = 0x40;

      private const int TTI_NONE = 0;
      private const int TTI_INFO = 1;
      private const int TTI_WARNING = 2;
      private const int TTI_ERROR = 3;

      private const int TTF_IDISHWND = 0x0001;
      private const int TTF_RTLREADING = 0x0004;
      private const int TTF_TRACK = 0x0020;
      private const int TTF_CENTERTIP = 0x0002;
      private const int TTF_SUBCLASS = 0x0010;
      private const int TTF_TRANSPARENT = 0x0100;
      private const int TTF_ABSOLUTE = 0x0080;

      private const int TTDT_AUTOMATIC = 0;
      private const int TTDT_RESHOW = 1;
      private const int TTDT_AUTOPOP = 2;
      private const int TTDT_INITIAL = 3;

      private const int TTM_TRACKACTIVATE = 1041;
      private const int TTM_TRACKPOSITION = 1042;
      private const int TTM_ACTIVATE = 1025;
      private const int TTM_POP = 1052;
      private const int TTM_ADJUSTRECT = 1055;
      private const int TTM_SETDELAYTIME = 1027;

      private const int TTM_ADDTOOLA = 1028;
      private const int TTM_ADDTOOLW = 1074;
      private const int TTM_DELTOOLA = 1029;
      private const int TTM_DELTOOLW = 1075;
      private const int TTM_NEWTOOLRECTA = 1030;
      private const int TTM_NEWTOOLRECTW = 1076;
      private const int TTM_RELAYEVENT = 1031;
      private const int TTM_GETTIPBKCOLOR = 1046;
      private const int TTM_SETTIPBKCOLOR = 1043;
      private const int TTM_SETTIPTEXTCOLOR = 1044;
      private const int TTM_GETTIPTEXTCOLOR = 1047;
      private const int TTM_GETTOOLINFOA = 1032;
      private const int TTM_GETTOOLINFOW = 1077;
      private const int TTM_SETTOOLINFOA = 1033;
      private const int TTM_SETTOOLINFOW = 1078;
      private const int TTM_HITTESTA = 1034;
      private const int TTM_HITTESTW = 1079;
      private const int TTM_GETTEXTA = 1035;
      private const int TTM_GETTEXTW = 1080;
      private const int TTM_UPDATE = 1053;
      private const int TTM_UPDATETIPTEXTA = 1036;
      private const int TTM_UPDATETIPTEXTW = 1081;
      private const int TTM_ENUMTOOLSA = 1038;
      private const int TTM_ENUMTOOLSW = 1082;
      private const int TTM_GETCURRENTTOOLA = 1039;
      private const int TTM_GETCURRENTTOOLW = 1083;
      private const int TTM_WINDOWFROMPOINT = 1040;
      private const int TTM_GETDELAYTIME = 1045;
      private const int TTM_SETMAXTIPWIDTH = 1048;

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
      public class TOOLTIPTEXT
      {
         public USER32.NMHDR hdr;
         public IntPtr lpszText;
         [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
         public string szText;
         public IntPtr hinst;
         public int uFlags;

         /// <summary>
         /// This buffer is static, so every TOOLTIPTEXT instance and every window share it. Each
         /// PinToolTipText call frees the previous string, which means only the most recently
         /// pinned text stays valid until UnpinToolTipText.
         /// </summary>
         private static IntPtr _pinnedText;
         public static void UnpinToolTipText()
         {
            if (_pinnedText != IntPtr.Zero)
            {
               Marshal.FreeHGlobal(_pinnedText);
               _pinnedText = IntPtr.Zero;
            }
         }
         /// <summary>
         /// The string is kept in unmanaged memory after this call returns, so lpszText still
         /// points at live memory when the control reads it later.
         /// </summary>
         public void PinToolTipText (string text)
         {
            if (_pinnedText != IntPtr.Zero)
               Marshal.FreeHGlobal(_pinnedText);
            _pinnedText = Marshal.StringToHGlobalAuto(text);
            this.lpszText = _pinnedText;
         }
      }

      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
      private class TOOLINFO_TOOLTIP
      {
         /// <summary>
         /// cbSize is taken from the marshaled size of this class, so the control can tell which
         /// structure layout it received.
         /// </summary>
         public int cbSize = Marshal.SizeOf(typeof(TOOLINFO_TOOLTIP));
         public int uFlags;
         public IntPtr hwnd;
         public IntPtr uId;
         public RECT rect;
         public IntPtr hinst = IntPtr.Zero;
         public IntPtr lpszText;
         public IntPtr lParam = IntPtr.Zero;
      }

      /// <summary>
      /// Declared locally so a TOOLINFO_TOOLTIP instance can be passed as lParam; because it is a
      /// formatted class, it is marshaled as a pointer to its field layout.
      /// </summary>
      [DllImport("user32.dll", CharSet = CharSet.Auto)]
      private static extern IntPtr SendMessage (IntPtr hWnd, int msg, int wParam, TOOLINFO_TOOLTIP lParam);

      public ToolTipWindow()
      {
      }

      public void CreateHandle()
      {
         // Returns early once a handle exists, which is why the AddTool overloads can call this on
         // every use.
         if (Handle != IntPtr.Zero)
            return;

         // The tooltip window class must be registered before CreateHandle can create a window of
         // it.
         USER32.InitCommonControls(USER32.CommonControlTypes.ICC_TAB_CLASSES);

         CreateParams cp = new CreateParams();
         cp.ClassName = WINDOW_CLASS;
         cp.ClassStyle |= 0x0800; // CS_SAVEBITS
         // TTS_ALWAYSTIP shows tips even when the owner window is inactive, and TTS_NOPREFIX keeps
         // ampersands in the text literal.
         cp.Style = unchecked((int)0x80000000) | TTS_ALWAYSTIP | TTS_NOPREFIX; // WS_POPUP
         CreateHandle(cp);

         USER32.SendMessage(Handle, TTM_ACTIVATE, 1, 0);
      }

      public void AddTool(IWin32Window ctl, string tip)
      {
         CreateHandle();

         TOOLINFO_TOOLTIP ti = new TOOLINFO_TOOLTIP();
         ti.hwnd = ti.uId = ctl.Handle;
         // TTF_SUBCLASS lets the tooltip hook the control's mouse messages itself, so no event
         // relay is needed. TTF_TRANSPARENT passes mouse messages through the tip to the window
         // beneath it.
         ti.uFlags = TTF_IDISHWND | TTF_SUBCLASS | TTF_TRANSPARENT;
         ti.lpszText = string.IsNullOrEmpty(tip) ? new System.IntPtr(LPSTR_TEXTCALLBACK) : Marshal.StringToHGlobalAuto(tip);

         try
         {
            // The control copies the string while handling the add, which is why the finally block
            // can free it right after the send.
            SendMessage(Handle, UseAnsiString ? TTM_ADDTOOLA : TTM_ADDTOOLW, 0, ti);
         }
         finally
         {
            if (ti.lpszText != new System.IntPtr(LPSTR_TEXTCALLBACK))
               Marshal.FreeHGlobal(ti.lpszText);
         }
      }

      /// <summary>
      /// The rectangle is in the client coordinates of ctl. For example, x=10, y=20, width=50,
      /// height=15 gives a rectangle from 10,20 to 60,35. The same uid must later be passed to the
      /// uid overloads of DeleteTool and UpdateText.
      /// </summary>
      public void AddTool(IWin32Window ctl, System.IntPtr uid, int x, int y, int width, int height, string tip)
      {
         CreateHandle();

         TOOLINFO_TOOLTIP ti = new TOOLINFO_TOOLTIP();
         ti.hwnd = ctl.Handle;
         ti.uId = uid;
         ti.rect = new RECT { Left = x, Top = y, Right = x + width, Bottom = y + height };
         ti.uFlags = TTF_SUBCLASS | TTF_TRANSPARENT;
         ti.lpszText = string.IsNullOrEmpty(tip) ? new System.IntPtr(LPSTR_TEXTCALLBACK) : Marshal.StringToHGlobalAuto(tip);

         try
         {
            SendMessage(Handle, UseAnsiString ? TTM_ADDTOOLA : TTM_ADDTOOLW, 0, ti);
         }
         finally
         {
            if (ti.lpszText != new System.IntPtr(LPSTR_TEXTCALLBACK))
               Marshal.FreeHGlobal(ti.lpszText);
         }
      }

      public void DeleteTool(IWin32Window ctl)
      {
         if (Handle == IntPtr.Zero)
            return;

         // The tool is matched the same way it was added: hwnd and uId are both the control
         // handle, with TTF_IDISHWND set.
         TOOLINFO_TOOLTIP ti = new TOOLINFO_TOOLTIP();
         ti.hwnd = ti.uId = ctl.Handle;
         ti.uFlags |= TTF_IDISHWND;
         SendMessage(Handle, UseAnsiString ? TTM_DELTOOLA : TTM_DELTOOLW, 0, ti);
      }

      public void DeleteTool(IWin32Window ctl, System.IntPtr uid)
      {
         if (Handle == IntPtr.Zero)
            return;

         // Without TTF_IDISHWND, the hwnd and uid pair is matched as an application-defined id, as
         // registered by the rectangle overload of AddTool.
         TOOLINFO_TOOLTIP ti = new TOOLINFO_TOOLTIP();
         ti.hwnd = ctl.Handle;
         ti.uId = uid;
         SendMessage(Handle, UseAnsiString ? TTM_DELTOOLA : TTM_DELTOOLW, 0, ti);
      }

      public void UpdateText(IWin32Window ctl, string tip)
      {
         if (Handle == IntPtr.Zero)
            return;

         TOOLINFO_TOOLTIP ti = new TOOLINFO_TOOLTIP();
         ti.hwnd = ti.uId = ctl.Handle;
         ti.uFlags |= TTF_IDISHWND;
         // A null or empty tip turns the tool over to callback text rather than clearing it.
         ti.lpszText = string.IsNullOrEmpty(tip) ? new System.IntPtr(LPSTR_TEXTCALLBACK) : Marshal.StringToHGlobalAuto(tip);

         try
         {
            SendMessage(Handle, UseAnsiString ? TTM_UPDATETIPTEXTA : TTM_UPDATETIPTEXTW, 0, ti);
         }
         finally
         {
            if (ti.lpszText != new System.IntPtr(LPSTR_TEXTCALLBACK))
               Marshal.FreeHGlobal(ti.lpszText);
         }
      }

      public void UpdateText(IWin32Window ctl, System.IntPtr uid, string tip)
      {
         if (Handle == IntPtr.Zero)
            return;

         TOOLINFO_TOOLTIP ti = new TOOLINFO_TOOLTIP();
         ti.hwnd = ctl.Handle;
         ti.uId = uid;
         // Uses the same temporary-buffer pattern as AddTool: the string is freed in the finally
         // block unless it is the callback marker.
         ti.lpszText = string.IsNullOrEmpty(tip) ? new System.IntPtr(LPSTR_TEXTCALLBACK) : Marshal.StringToHGlobalAuto(tip);

         try
         {
            SendMessage(Handle, UseAnsiString ? TTM_UPDATETIPTEXTA : TTM_UPDATETIPTEXTW, 0, ti);
         }
         finally
         {
            if (ti.lpszText != new System.IntPtr(LPSTR_TEXTCALLBACK))
               Marshal.FreeHGlobal(ti.lpszText);
         }
      }

      public void Update()
      {
         if (Handle == IntPtr.Zero)
            return;

         // Asks the control to redraw the tool currently shown.
         USER32.SendMessage(this.Handle, TTM_UPDATE, 0, 0);
      }

      public void Pop()
      {
         if (Handle == IntPtr.Zero)
            return;

         // Hides a visible tip immediately; if no tip is showing, nothing visible changes.
         USER32.SendMessage(this.Handle, TTM_POP, 0, 0);
      }

      static bool UseAnsiString
      {
         // A size of 1 means strings marshaled with CharSet.Auto are ANSI, so the A messages are
         // sent; a size of 2 selects the W messages, which keeps the message variant matched to
         // the buffers StringToHGlobalAuto produces.
         get { return Marshal.SystemDefaultCharSize == 1; }
      }
   }

}
