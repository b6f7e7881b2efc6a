/*
 * A Windows Forms debug window that shows log records as readable text. A top-docked panel holds a
 * Clear button, and a log edit control fills the rest of the form. Callers pass one record's
 * fields to Log, which writes a labeled line for each field that is set and ends the record with a
 * blank line. Clear empties the control and then asks for a full garbage collection.
 */
namespace SSHServerAPI {
    using System;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;

    public class DebugWindow : System.Windows.Forms.Form {
        private System.Windows.Forms.Button btnClear;
        private CommonGUI.LogEdit txtLog;
        private System.Windows.Forms.Panel panel1;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;

        public DebugWindow() {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            // Asks for a generation-2 collection on every call, whether or not disposing is true,
            // before any components are released.
            GC.Collect(2);

            if (disposing && components != null) {
                components.Dispose();

                // Nulling components means a second Dispose call skips this block.
                components = null;
            }

            base.Dispose(disposing);
        }


        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            btnClear = new System.Windows.Forms.Button();
            txtLog = new CommonGUI.LogEdit();
            panel1 = new System.Windows.Forms.Panel();
            panel1.SuspendLayout();
            SuspendLayout();
            //
            // btnClear
            //
            btnClear.Location = new System.Drawing.Point(8, 8);
            btnClear.Name = "btnClear";
            btnClear.TabIndex = 0;
            btnClear.Text = "Clear";
            btnClear.Click += new System.EventHandler(this.btnClear_Click);
            //
            // txtLog
            //
            txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            txtLog.Location = new System.Drawing.Point(0, 40);
            txtLog.Name = "txtLog";
            txtLog.Size = new System.Drawing.Size(672, 350);
            txtLog.TabIndex = 0;
            //
            // panel1
            //
            panel1.Controls.Add(btnClear);
            panel1.Dock = System.Windows.Forms.DockStyle.Top;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(672, 40);
            panel1.TabIndex = 1;
            //
            // DebugWindow
            //
            AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            ClientSize = new System.Drawing.Size(672, 390);
            Controls.Add(txtLog);
            Controls.Add(panel1);
            Name = "DebugWindow";
            Text = "DebugWindow";
            panel1.ResumeLayout(false);
            ResumeLayout(false);
        }
        #endregion

        private void btnClear_Click(object sender, System.EventArgs e) {
            txtLog.Clear();
            // The collection runs after the text is cleared, so it can take in what the cleared
            // log text held.
            GC.Collect(2);
        }

        /// <summary>
        /// Severity, type and service are always written, even when they are null or empty. Every
        /// other field is written only when it is non-empty or nonzero, and each port appears only
        /// alongside its address.
        /// </summary>
        public void Log(UtilAPI.LogLevel level, int sessionID, string userID, string host, 
            string listenerAddr, int listenerPort, string clientAddr, int clientPort,
            UtilAPI.LogSeverity severity, UtilAPI.LogType type, string cmd, string cmdParams,
            string filename, string service, UInt64 filesize, UInt32 xfertime, UInt32 errnum,
            string msgID, params object[] args) {

                txtLog.AppendText("Log Severity: " + severity + System.Environment.NewLine);
                txtLog.AppendText("Log Type: " + type + System.Environment.NewLine);
                txtLog.AppendText("Service: " + service + System.Environment.NewLine);

                if ( sessionID > 0 ) {
                    // The alignment "00000000" parses as width 0, so no padding is added: a
                    // sessionID of 255 gives "0xff".
                    String strID = string.Format("0x{0,00000000:x}", sessionID);
                    txtLog.AppendText("SessionID: " + strID + System.Environment.NewLine);
                }

                if ( userID != null && userID.Length > 0 ) {
                    txtLog.AppendText("UserID: " + userID + System.Environment.NewLine);
                }

                if ( host != null && host.Length > 0 ) {
                    txtLog.AppendText("Host: " + host + System.Environment.NewLine);
                }

                if ( listenerAddr != null && listenerAddr.Length > 0 ) {
                    String strAddr = string.Format("Listener Address: {0}:{1}", listenerAddr, listenerPort);
                    txtLog.AppendText(strAddr + System.Environment.NewLine);
                }

                if ( clientAddr != null && clientAddr.Length > 0 ) {
                    String strAddr = string.Format("Client Address: {0}:{1}", clientAddr, clientPort);
                    txtLog.AppendText(strAddr + System.Environment.NewLine);
                }
            
                if ( cmd != null && cmd.Length > 0 ) {
                    // Parameters are joined to the command with one space, and only when a command
                    // is present.
                    if ( cmdParams != null && cmdParams.Length > 0 ) {
                        String strCmd = string.Format("Cmd: {0} {1}", cmd, cmdParams);
                        txtLog.AppendText(strCmd + System.Environment.NewLine);
                    }
                    else {
                        txtLog.AppendText("Cmd: " + cmd + System.Environment.NewLine);
                    }
                }

                if ( filename != null && filename.Length > 0 ) {
                    // The size goes in parentheses only when it is nonzero, e.g. "Filename: a.txt
                    // (1024)".
                    if ( filesize > 0 ) {
                        String strFile = string.Format("Filename: {0} ({1})", filename, filesize);
                        txtLog.AppendText(strFile + System.Environment.NewLine);
                    }
                    else {
                        txtLog.AppendText("Filename: " + filename + System.Environment.NewLine);
                    }

                    // Transfer time is checked only inside the filename branch, so a nonzero
                    // xfertime with no filename is not shown.
                    if ( xfertime > 0 ) {
                        txtLog.AppendText("Transfer Time: " + xfertime + System.Environment.NewLine);
                    }
                }

                if ( errnum != 0 ) {
                    txtLog.AppendText("Error Code: " + errnum + System.Environment.NewLine);
                }

                if ( msgID != null && msgID.Length > 0 ) {
                    // The message text is msgID looked up with GetString and then filled in with
                    // args by FormatString.
                    txtLog.AppendText(UtilAPI.Core.FormatString(UtilAPI.Core.GetString(msgID), args) + System.Environment.NewLine);
                }

                // The blank line separates this record from the next one.
                txtLog.AppendText(System.Environment.NewLine);
        }
    }
}
