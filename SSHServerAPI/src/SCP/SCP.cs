/*
 * Runs the server side of one scp transfer over an SSH channel, either receiving a file from the
 * client or sending one to it. The constructor turns the exec command into a path kept inside the
 * root folder and picks the direction from its options. It then opens the file, except for an
 * upload into an existing folder, which waits for the client's C line to name it. ProcessData
 * takes each incoming channel packet through a state machine of zero-byte acknowledgements, an
 * optional T line, the C header line and the data, and Continue resumes a download held back by
 * the client's window. EndTransfer closes the file and updates the WMI counters, and
 * DisposeReferences closes any file still open as a failed transfer.
 */
using System;
using System.IO;
using SSHServerAPI.Transport;
using SSHCommonAPI;
using SSHCommonAPI.Interfaces;
using SSHServerAPI.SCP;
using UtilAPI;

namespace SSHServerAPI.SCP
{
    /// <summary>
    /// Steps of the transfer that ProcessData switches on.
    /// </summary>
    enum SCPState
    {
        /// <summary>
        /// Transfer over; ProcessData returns -1 from here on.
        /// </summary>
        IDLE,
        /// <summary>
        /// Set by the constructor: an upload waits for a T or C line, a download waits for the
        /// client's starting zero byte.
        /// </summary>
        EXEC_RECEIVED,
        TIME_SENT,
        SIZE_SENT,
        TRANSFERRING,
        /// <summary>
        /// Lasts only until the end of the ProcessData call that reached it, unless Continue set
        /// it.
        /// </summary>
        FINISHED
    }

    public class Subsystem : ISSHSubsystem
    {
        private Channel m_Channel = null;
		private SSH2BufferStream m_packet = null;
		/// <summary>
		/// At least 30000 bytes and used for file reads on a download; RecvData replaces it with
		/// each packet's data on an upload.
		/// </summary>
		private byte[] m_buffer = null;
		private SessionStats m_SessionStats;
        private string m_strRoot = null;
        private string m_strCommand = null;
        /// <summary>
        /// Full path of the file, or of the target folder until an upload's C line names the file.
        /// </summary>
        private string m_strPath = null;
        private long m_FileSize;
        private long m_BytesCopied;
        private FileStream m_fileStream = null;
        private bool m_bUpload;
        private SCPState m_nState;
        private bool m_bTime;
        /// <summary>
        /// Together with m_strLine, carries a C line that did not fit in one packet over to the
        /// next call.
        /// </summary>
        private bool m_bCReceived;
        private string m_strLine;
        private Guid m_SessionID;
        private WMIProvider m_WMI = new WMIProvider();

        public Subsystem(Channel channel, string root, string strCommand)
        {
            m_Channel = channel;
            m_strRoot = root;
            // SendDataFromFile never reads more than this buffer's length in one chunk.
            m_buffer = new byte[Math.Max(30000, channel.MaxPacketSize)];
            m_packet = new SSH2BufferStream((int)channel.MaxPacketSize);
            m_SessionID = Guid.NewGuid();
            m_SessionStats = new SessionStats();
            m_SessionStats.SetUserName(m_Channel.Transport.ServerSession.User.UserName);
            m_SessionStats.SetClientIPAddress(m_Channel.Transport.ClientIPEndPoint.ToString());
            m_SessionStats.Init(m_SessionID.ToString(), channel.Transport.ServerSession.Host, channel.Transport.ServerSession.Listener, channel.Transport.ServerSession.User);
            m_strCommand = strCommand;
            m_FileSize = 0;
            m_bCReceived = false;

            //determine file name; a path without a leading slash, after the last option, starts at the user's home
            int nParamPos = strCommand.IndexOf(" /", 1);
            // Example: "scp -t /in/a.txt" finds the space at 6, so the parameters are " -t" and
            // the path is root + "\in\a.txt"; without " /" the home folder is put in front of the
            // name.
            if (nParamPos < 0)
            {
                // For "scp -f a.txt" the last " -" is at 3, so nParamPos is 6, the space before
                // the name, and the home folder goes in at 7.
                nParamPos = strCommand.LastIndexOf(" -") + 3;
                strCommand = strCommand.Insert(nParamPos + 1, m_Channel.Transport.ServerSession.User.HomeFolder.TrimEnd('/') + "/");
            }
            string strParams = strCommand.Substring(3, nParamPos - 3);
            // Backslashes are used from here on, so the path taken from the command matches the
            // Windows form of root.
            strCommand = strCommand.Replace("/", "\\");
            m_strPath = root + strCommand.Substring(1 + nParamPos);

            //the requested file has to stay inside the root folder
            string strBase = Path.GetFullPath(root + "\\");
            string strFullPath = Path.GetFullPath(m_strPath);
            if (!strFullPath.StartsWith(strBase, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Access to the path is denied.");
            m_strPath = strFullPath;

            //determine whether the client is uploading or downloading
            FileMode fileMode = FileMode.Create;
            FileAccess fileAccess = FileAccess.Write;
            FileShare fileShare = FileShare.Read;
            
            m_bUpload = true;
            // An "f" in the options means the client reads the file; otherwise the client is
            // writing it.
            if (strParams.IndexOf("f") >= 0)
            {
                fileMode = FileMode.Open;
                fileAccess = FileAccess.Read;
                fileShare = FileShare.Read;
                m_bUpload = false;
            }

            m_bTime = false;
            if (strParams.IndexOf("p") >= 0)
            {
                m_bTime = true;
            }

            // An upload into a folder opens its file once the C line names it.
            if (!m_bUpload || !Directory.Exists(m_strPath))
            {
                // Opens the file now for a download or a single-file upload and counts it as in
                // progress.
                m_fileStream = File.Open(m_strPath, fileMode, fileAccess, fileShare);
                if (m_bUpload)
                    m_WMI.IncReceivesInProgress();
                else
                    m_WMI.IncSendsInProgress();
            }

            // An upload starts with the server's zero byte; a download waits for the client to
            // send one.
            if (m_bUpload)
                SendZero();
            m_nState = SCPState.EXEC_RECEIVED;
            m_BytesCopied = 0;

            Log(LogLevel.LEVEL_DEBUG, LogSeverity.INFO, LogType.SCP, strCommand);

        }

        /// <summary>
        /// Closes any file still open when the channel goes away and counts it as a failed
        /// transfer.
        /// </summary>
        public void DisposeReferences()
        {
            Log(LogLevel.LEVEL_DEBUG, LogSeverity.INFO, LogType.SCP, "SCP subchannel closed");
            if (m_SessionStats != null)
                m_SessionStats.Dispose();
            if (m_fileStream != null)
                EndTransfer(false);
        }

        /// <summary>
        /// Closes the file and moves the counts; a finished transfer also sends its notification.
        /// </summary>
        private void EndTransfer(bool bDone)
        {
            m_fileStream.Close();
            m_fileStream = null;
            if (m_bUpload)
            {
                m_WMI.DecReceivesInProgress();
                if (bDone) m_WMI.IncFilesReceived(); else m_WMI.IncFilesReceivedErrors();
            }
            else
            {
                m_WMI.DecSendsInProgress();
                if (bDone) m_WMI.IncFilesSent(); else m_WMI.IncFilesSentErrors();
            }
            // Only a completed transfer notifies the session, with FileUploaded or FileDownloaded
            // and the file's path.
            if (bDone)
                m_Channel.Transport.ServerSession.SendNotification(m_bUpload ? PARSENotiEvent.FileUploaded : PARSENotiEvent.FileDownloaded, m_strPath, null);
        }

		public SessionStats GetSessionStats()
		{
			return m_SessionStats;
		}

		/// <summary>
		/// Handles one incoming channel packet according to m_nState and returns 1 while the
		/// transfer goes on, -1 once it is idle.
		/// </summary>
		public int ProcessData(SSH2BufferStream packet)
        {
            // Position 10 is where this buffer holds the length of the channel data; the scp bytes
            // follow it.
            packet.Position = 10;
            int nDataLen = (int)packet.ReadUInt32(true);

            string strLine;
            string strName;
            int nLastSlash;

            switch (m_nState)
            {
                case SCPState.IDLE:
                    packet.ReadByte();
                    break;
                case SCPState.EXEC_RECEIVED:
                    {
                        byte nCommand = (byte)packet.ReadByte();
                        // A C line starts with 'C'; while m_bCReceived is set, an earlier packet
                        // left the line unfinished, so this first byte belongs to it.
                        if (m_bCReceived || nCommand == 67) // 'C'
                        {
                            if (m_bCReceived)
                            {
                                //this is to-read-out a line which is longer than the size of the packet
                                m_strLine = m_strLine + Convert.ToChar(nCommand);
                            }
                            else
                            {
                                m_bCReceived = true;
                            }

                            // If the continuation's first byte is the newline, m_strLine is
                            // complete; otherwise readLine adds the rest and returns null if the
                            // packet ends first.
                            if (nCommand == 10)
                            {
                                strLine = m_strLine;
                            }
                            else
                            {
                                strLine = readLine(packet);
                            }
                            if (strLine != null)
                            {
                                if (strLine.Length > 0)
                                {
                                    Log(LogLevel.LEVEL_DEBUG, LogSeverity.INFO, LogType.SCP, strLine);

                                    // For "0644 5120 a.txt\n" (the 'C' was already read) i is 4
                                    // and j is 9, so the mode is "0644", the size 5120 and the
                                    // name "a.txt\n".
                                    int i = strLine.IndexOf(" ");
                                    string strChmod = strLine.Substring(0, i);
                                    int j = strLine.IndexOf(" ", i + 1);
                                    string strSize = strLine.Substring(i + 1, j - (i + 1));
                                    strName = strLine.Substring(j + 1);
                                    m_FileSize = long.Parse(strSize);
                                    if (m_fileStream == null)
                                    {
                                        // The name stays in the target folder.
                                        m_strPath = Path.Combine(m_strPath, Path.GetFileName(strName.TrimEnd('\n')));
                                        m_fileStream = File.Open(m_strPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                                        m_WMI.IncReceivesInProgress();
                                    }
                                    m_nState = SCPState.TRANSFERRING;
                                    SendZero();
                                    // File data that came in the same packet as the C line is
                                    // written at once; the +1 counts the leading 'C' byte.
                                    if (nDataLen > strLine.Length + 1)
                                    {
                                        int nDataLeft = nDataLen - (strLine.Length + 1);
                                        RecvData(packet, nDataLeft);
                                    }
                                }
                            }
                            break;
                        }
                        else if (nCommand == 84) // 'T'
                        {
                            Log(LogLevel.LEVEL_DEBUG, LogSeverity.INFO, LogType.SCP, "T received");
                            SendZero();
                        }
                        else if (nCommand == 0)
                        {
                            // On a download the client's zero byte means it is ready: the server
                            // answers with a T line if -p was given, otherwise with the C line.
                            m_packet.Position = 0;
                            
                            if (m_bTime)
                            {
                                // Modification and access times are all sent as zero.
                                strLine = string.Format("T{0} {1} {2} {3}\n",0,0,0,0);
                                 
                                writeBytes(strLine);
                                Log(LogLevel.LEVEL_DEBUG, LogSeverity.INFO, LogType.SCP, strLine);
                                m_Channel.SendSCPPacket(m_packet);
                                m_nState = SCPState.TIME_SENT;
                            }
                            else
                            {
                                nLastSlash = m_strPath.LastIndexOf(Path.DirectorySeparatorChar);
                                strName = m_strPath.Substring(nLastSlash + 1);

                                m_FileSize = m_fileStream.Length;
                                // The mode is sent as 0700 and the name is the last path segment,
                                // e.g. "C0700 5120 a.txt\n".
                                strLine = "C0700 " + m_FileSize + " " + strName + '\n';
                                Log(LogLevel.LEVEL_DEBUG, LogSeverity.INFO, LogType.SCP, strLine);
                                
                                writeBytes(strLine);

                                m_Channel.SendSCPPacket(m_packet);
                                m_nState = SCPState.SIZE_SENT;
                            }
                        }
                        break;
                    }
                // The client's reply to the T line is not examined; any packet leads to the C
                // line.
                case SCPState.TIME_SENT:
                    {
                        m_packet.Position = 0;
                        nLastSlash = m_strPath.LastIndexOf(Path.DirectorySeparatorChar);
                        strName = m_strPath.Substring(nLastSlash + 1);

                        m_FileSize = m_fileStream.Length;
                        strLine = "C0700 " + m_FileSize + " " + strName + '\n';
                        Log(LogLevel.LEVEL_DEBUG, LogSeverity.INFO, LogType.SCP, strLine);

                        writeBytes(strLine);

                        m_Channel.SendSCPPacket(m_packet);
                        m_nState = SCPState.SIZE_SENT;
                        break;
                    }
                // Any packet after the C line is taken as its acknowledgement and starts the file
                // data.
                case SCPState.SIZE_SENT:
                    {
                        m_nState = SCPState.TRANSFERRING;
                        SendDataFromFile();
                        break;
                    }
                case SCPState.TRANSFERRING:
                    {
                        if (m_bUpload)
                            RecvData(packet, nDataLen);
                        else
                            SendDataFromFile();

                        break;
                    }
                case SCPState.FINISHED:
                    {
                        // Reached only when Continue finished a download; a one-byte packet from
                        // the client is answered with a zero.
                        if (nDataLen == 1)
                        {
                            SendZero();
                        }
                        break;
                    }
            }
            // FINISHED turns into IDLE here, so the return value already reports the end of the
            // transfer.
            if (m_nState == SCPState.FINISHED)
                m_nState = SCPState.IDLE;
            if (m_nState != SCPState.IDLE)
                return 1;
            else
                return -1;
        }
		/// <summary>
		/// Extended data is ignored.
		/// </summary>
		public int ProcessExtendedData(SSH2BufferStream buffer)
        {
			return 0;
        }
        
        /// <summary>
        /// Empties the outgoing packet and sends one zero byte, scp's acknowledgement.
        /// </summary>
        private int SendZero()
        {
            m_packet.Position = 0;
            m_packet.SetLength(0);
            m_packet.WriteByte(0);
            m_Channel.SendSCPPacket(m_packet);
            return 1;
        }

        /// <summary>
        /// Resumes a download that SendDataFromFile paused for a small client window; for uploads
        /// and other states it does nothing.
        /// </summary>
        public int Continue()
        {
            if (m_nState == SCPState.TRANSFERRING)
            {
                if (!m_bUpload)
                    SendDataFromFile();
            }

            return 1;
        }

        private int RecvData(SSH2BufferStream packet, int nDataLen)
        {           
            // Writes the payload to the file and finishes the upload once the size from the C line
            // is reached.
            m_buffer = packet.ReadBytes(nDataLen);
            
            // Bytes past the C line's size (scp's closing zero) are not file data.
            nDataLen = (int)Math.Min(nDataLen, m_FileSize - m_BytesCopied);
            m_fileStream.Write(m_buffer, 0, nDataLen);
            m_BytesCopied += nDataLen;

            // Example: size 100, 90 copied, 11 bytes arrive: 10 are written, the count reaches
            // 100, the file is closed and a zero is sent.
            if (m_BytesCopied == m_FileSize)
            {
                EndTransfer(true);
                SendZero();
                m_nState = SCPState.FINISHED;
            }

            return 1;
        }

        /// <summary>
        /// Sends file chunks until the file is done or the client's window falls low, leaving the
        /// rest to Continue.
        /// </summary>
        private int SendDataFromFile()
        {
            bool bLastPacket = false;

            while(!bLastPacket)
            {
                m_packet.Position = 0;
                m_packet.SetLength(0);

                // Example: window 50000, buffer 30000 and 12000 bytes left gives a 12000-byte
                // chunk.
                int nThisPacket = (int)Math.Min(m_Channel.ClientWindowSize, m_buffer.Length);
                nThisPacket = (int)(Math.Min(nThisPacket, m_fileStream.Length - m_BytesCopied));

                int nRead = 0;
                if (nThisPacket > 0)
                    nRead = m_fileStream.Read(m_buffer, 0, nThisPacket); // read data from file    

                if (nRead > 0)
                {
                    m_packet.WriteBytes(m_buffer, nRead);
                    m_BytesCopied += nRead;
                    m_Channel.SendSCPPacket(m_packet);
                    // Below 1000 bytes of window sending stops with the state still TRANSFERRING.
                    if (m_Channel.ClientWindowSize < 1000)
                        bLastPacket = true;
                }
                else if (m_BytesCopied == m_FileSize)
                {
                    // The whole file is out: a zero byte tells the client it ended well.
                    EndTransfer(true);
                    SendZero();
                    bLastPacket = true;
                    m_nState = SCPState.FINISHED;
                }
                else
                {
                    // Nothing read yet bytes still missing: sending stops with the file open, so
                    // DisposeReferences later counts it as failed.
                    bLastPacket = true;
                    m_nState = SCPState.FINISHED;
                }
            }

            return 1;
        }

        /// <summary>
        /// Adds bytes to m_strLine up to a newline or the packet's end and returns the whole line
        /// with its newline, or null if the packet ran out first.
        /// </summary>
        private string readLine(SSH2BufferStream packet)
        {
            bool bLineReceived = false;
            while (!bLineReceived)
            {
                if(packet.Position >= packet.Length)
                    break;
				byte b = (byte)packet.ReadByte();
                m_strLine = m_strLine + Convert.ToChar(b);
                if (b == 10)
                {
                    bLineReceived = true;
                }
            }
            if (bLineReceived)
                return m_strLine;
            else
                return null;
        }

        /// <summary>
        /// Appends one byte per character at the packet's current position.
        /// </summary>
        private void writeBytes(string line)
        {
            for (int i = 0; i < line.Length; ++i)
            {
                m_packet.WriteByte((byte)line[i]);
            }                
        }

        /// <summary>
        /// Logs under the "SCP" tag; any severity other than INFO also raises the session's error
        /// count for that type.
        /// </summary>
        public void Log(LogLevel level, LogSeverity severity, LogType type, string cmd)
        {
            m_Channel.Log(level, severity, type, "SCP", cmd, "", "", null);
            if (severity != LogSeverity.INFO)
                m_Channel.Transport.ServerSession.IncErrorByType(type);
        }
    }
}
