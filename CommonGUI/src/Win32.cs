using System;
using System.Runtime.InteropServices; 
using System.Windows.Forms;

namespace CommonGUI
{
	/// <summary>
	/// Win32 Manipulation Helper
	/// </summary>
	public class Win32
	{
        // General Calls
        [DllImport("User32.Dll")]
        public static extern void SetWindowText(int h, String s);

        // Scrolling Richtext Box
        [DllImport("User32.Dll")]
        public static extern int SendMessage(IntPtr HWND, Message nMsg, int wParam, int lParam);
        /// <summary>
        /// These values are the Win32 scroll bar and scroll request codes, passed as wParam.
        /// </summary>
        public enum ScrollBar
        {
            /// <summary>
            /// 0
            /// </summary>
            SBS_HORZ = 0, // Horizontal or 
            /// <summary>
            /// 1
            /// </summary>
            SBS_VERT, // Vertical ScrollBar

            /// <summary>
            /// 4
            /// </summary>
            SBS_THUMBPOSITION = 4,

            /// <summary>
            /// Sent with WM_VSCROLL, this scrolls the control to its end.
            /// </summary>
            SB_BOTTOM = 7, // Scroll to bottom.
        }

        // Scroll Message
        public enum Message
        {
            /// <summary>
            /// The enum has an int underlying type, so it marshals as the message number.
            /// </summary>
            WM_VSCROLL = 0x115, // Vertical scroll
            WM_HSCROLL = 0x114, // Horizontal Scroll

        }
	}
}
