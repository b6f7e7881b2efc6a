using System;
using System.Windows.Forms;

namespace CommonGUI
{
	/// <summary>
	/// The log box: a rich text box that keeps its newest line in view as lines arrive.
	/// </summary>
	public class LogEdit : RichTextBox
	{
		/// <summary>
		/// Lines may come from any thread; they are added on the thread that owns the box.
		/// </summary>
		public new void AppendText(string text)
		{
			if(InvokeRequired)
				BeginInvoke(new Action<string>(AppendText), text);
			else
				base.AppendText(text);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);

			// Scroll to the end: through User32 where it exists, through the caret elsewhere.
			if(Environment.OSVersion.Platform == PlatformID.Win32NT)
				Win32.SendMessage(Handle, Win32.Message.WM_VSCROLL, (int)Win32.ScrollBar.SB_BOTTOM, 0);
			else
			{
				SelectionStart = TextLength;
				ScrollToCaret();
			}
		}
	}
}
