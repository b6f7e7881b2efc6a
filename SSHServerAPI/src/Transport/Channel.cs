/*
 * Represents one server-side SSH channel. It keeps the remote and local channel IDs and a
 * flow-control window in each direction. ChannelRequest attaches an SFTP or SCP subsystem, and
 * ChannelData and ChannelExtendedData pass incoming bytes to it only once it is set. Outgoing
 * subsystem data is cut into SSH_MSG_CHANNEL_DATA packets sized by the client window and its
 * maximum packet size. Bytes that do not fit wait in a send buffer until AdjustClientWindow adds
 * window, sends them and, once the buffer is empty, lets the subsystem continue.
 */
using System;
using SSHCommonAPI;
using SSHCommonAPI.Interfaces;
using SSHCommonAPI.Transport;
using UtilAPI;

namespace SSHServerAPI.Transport
{
	public class Channel
	{
		// Constants

		/// <summary>
        /// Default local window size.
		/// </summary>
		private uint s_nServerWindowSize = 300000;

        /// <summary>
		/// Maximum local packet size.
		/// </summary>
		private static uint s_nMaxServerPacketSize = 30000;

        /// <summary>
		/// Maximum packet size allowed to be sent.
		/// </summary>
		private static int s_nMaximumPacketSize  = 70000;

		/// <summary>
		/// When opening a channel, select local ID.
		/// </summary>
		private static uint s_nLocal = 44;
		
		// Private Members

		/// <summary>
		/// Remote ID.
		/// </summary>
		private uint m_nRemote;

		/// <summary>
		/// Local ID.
		/// </summary>
		private uint m_nLocal;

		/// <summary>
		/// Channel type.
		/// </summary>
		private string m_strType;

		/// <summary>
		/// Client Window Size of data being sent
		/// </summary>
		private uint m_nClientWindowSize;

		/// <summary>
        /// Server Window Size of data being recieved
		/// </summary>
		private uint m_nServerWindowSize;

		/// <summary>
		/// Maximum packet size allowed.
		/// </summary>
		private uint m_nMaxPacketSize;

		/// <summary>
		/// subsystem
		/// </summary>
		private ISSHSubsystem m_subSystem;

		/// <summary>
		/// associated transport
		/// </summary>
		private Core m_Transport;

		/// <summary>
		/// keep the last activity time (note server time)
		/// </summary>
		private System.DateTime m_lastActivity;

		/// <summary>
		/// keep the last update time of idle
		/// </summary>
		private System.DateTime m_lastUpdateForIdleTime;

        /// <summary>
        /// Backlog of outgoing bytes that did not fit in the client window; SendSSHPackets replaces
        /// this stream with a new one holding only the unsent tail, so never keep a reference to
        /// the old instance.
        /// </summary>
        private SSH2BufferStream m_SendBuffer;

		public Channel(Core transport, uint nSenderId, string strType, uint nWindowSize, uint nMaxPacketSize)
		{
			m_Transport = transport;
			m_nRemote = nSenderId;
            // The static counter is shared by all channels and pre-incremented, so the first
            // channel created gets local ID 45, the next 46.
            m_nLocal = ++s_nLocal;
			m_strType = strType;
			// Subtracts 19 from the client's advertised window and clamps at zero: 1000 gives 981,
			// 10 gives 0.
			m_nClientWindowSize = nWindowSize > 19 ? nWindowSize - 19 : 0;
			m_nServerWindowSize  = s_nServerWindowSize;
			m_nMaxPacketSize = nMaxPacketSize;
			m_lastActivity = DateTime.Now;
			m_lastUpdateForIdleTime = DateTime.Now;

            m_SendBuffer = new SSH2BufferStream();
		}

		/// <summary>
		/// Releases the subsystem once; the null check makes a second call do nothing.
		/// </summary>
		public void DisposeReferences()
		{
			if (m_subSystem != null)
			{
				m_subSystem.DisposeReferences();
				m_subSystem = null;
			}
		}
		//***************************
		//Properties
		//***************************
		public uint RemoteId
		{
			get { return m_nRemote; }
		}
		public uint LocalId
		{
			get { return m_nLocal; }
		}
		public uint ClientWindowSize
		{
			get { return m_nClientWindowSize; }
		}
		public uint ServerWindowSize
		{
			get { return m_nServerWindowSize; }
		}
		public uint MaxPacketSize
		{
			get { return m_nMaxPacketSize; }
		}
		public static  int MaximumPacketSize
		{
			get { return s_nMaximumPacketSize; }
		}
		public static  uint MaxServerPacketSize
		{
			get { return s_nMaxServerPacketSize; }
		}
		public Core Transport
		{
			get { return m_Transport; }
		}
		/// <summary>
		/// only for server
		/// </summary>
		/// <returns>last time of activity</returns>
		public DateTime LastActivity
		{
			get
			{
				return m_lastActivity;
			}
		}
		/// <summary>
		/// allow update the time
		/// </summary>
		public DateTime LastUpdateForIdleTime
		{
			get
			{
				return m_lastUpdateForIdleTime;
			}
			// LastActivity changes only in ChannelData, while this value can be reset from
			// outside, so the two timestamps can differ.
			set
			{
				 m_lastUpdateForIdleTime = value;
			}
		}
		public ISSHSubsystem SubSystem
		{
			get { return m_subSystem; }
		}

		/// <summary>
		/// Enlarge the client window and send the data on the SendBuffer
		/// </summary>
        public void AdjustClientWindow(uint nBytesToAdd)
        {
            // Saturates instead of wrapping: with the window at uint.MaxValue - 5, adding 10 gives
            // uint.MaxValue.
            if (nBytesToAdd > uint.MaxValue - m_nClientWindowSize)
                m_nClientWindowSize = uint.MaxValue;
            else
                m_nClientWindowSize += nBytesToAdd;
            // Drains as much of the backlog as the enlarged window allows, replacing m_SendBuffer
            // with the leftover.
            SendSSHPackets(ref m_SendBuffer);

            // Did SendSSHPackets send all the data?
            if (m_SendBuffer.Length == 0 && m_subSystem != null)
            {
                // Let the client respond with more packets
                m_subSystem.Continue();
            }

        }

        public int SendSSHPackets(ref SSH2BufferStream buffer)
		{
            if (buffer.Length > 0)
            {
                buffer.Position = 0;
                // Stops once the window is 40 bytes or less, so up to 40 bytes of window always
                // stay unused. Example: 100000 bytes queued, max packet 32768, window 50000 sends
                // 32768, then 17232, and stops with the window at 0.
                while (((buffer.Length - buffer.Position) > 0) && (m_nClientWindowSize > 40 ))
                {
                    long nAvailable = Math.Min(buffer.Length - buffer.Position, (long)m_nMaxPacketSize);
                    int nDataSize = (int)Math.Min(nAvailable, (long)m_nClientWindowSize);
                    PacketOut Packet;
                    Packet = new PacketOut(PacketType.SSH_MSG_CHANNEL_DATA);

                    // Payload layout: recipient channel ID, then the chunk as a length-prefixed
                    // byte string.
                    Packet.Payload.WriteUInt32(RemoteId, true);

                    Packet.Payload.WriteUInt32((uint)nDataSize, true);

                    Packet.Payload.Write(buffer.GetBuffer(), (int)buffer.Position, nDataSize);
                    buffer.Position += nDataSize;

                    //Send the Packet Down
                    m_Transport.SendPacket(Packet);
                    m_nClientWindowSize -= (uint)nDataSize;
                }
                // Runs even when everything was sent, leaving the caller with an empty new stream;
                // the method returns 1 either way.
                SSH2BufferStream temp = new SSH2BufferStream();
                temp.Write(buffer.GetBuffer(), (int)buffer.Position, (int)(buffer.Length - buffer.Position));
                buffer = temp;
            }
            return 1;
		}

		/// <summary>
		/// Processes Channel Request Packet
		/// </summary>
		public int ChannelRequest(SSH2BufferStream buffer)
		{

			string strRequest = buffer.ReadPrefixedString();
			bool bRep = buffer.ReadBool();
            // homeDir is empty when the session has no host, but both subsystems are only started
            // when host and user exist.
            string homeDir = m_Transport.ServerSession.Host != null ? m_Transport.ServerSession.Host.TopDir : "";
            if (strRequest.Equals("subsystem"))
			{
				string strSubSystem = buffer.ReadPrefixedString();
                string cwd = m_Transport.ServerSession.User != null ? m_Transport.ServerSession.User.HomeFolder : "";
                // Any other subsystem name, or a missing host or user, falls through to the
                // failure reply below.
                if (strSubSystem.Equals("sftp") && m_Transport.ServerSession.Host != null && m_Transport.ServerSession.User != null)
				{
                    Log(LogLevel.INFORMATIONAL, LogSeverity.NORMAL, LogType.FILE,
                        "channel", null, null, "Info.SFTPStarted", LocalId, RemoteId, m_nClientWindowSize, m_nMaxPacketSize, m_nServerWindowSize, MaxServerPacketSize);
                    //start sftp
                    m_subSystem = new SSHServerAPI.SFTP.Subsystem(this, homeDir, cwd);
					// The want-reply flag read above decides whether SSH_MSG_CHANNEL_SUCCESS is
					// sent.
					if (bRep)  // should we reply?
					{
						PacketOut Packet = new PacketOut(
							PacketType.SSH_MSG_CHANNEL_SUCCESS);
						Packet.Payload.WriteUInt32(RemoteId, true);
						m_Transport.SendPacket(Packet);
					}

					return 1;
				}
			}
			else if (strRequest.Equals("exec") && m_Transport.ServerSession.Host != null && m_Transport.ServerSession.User != null)
			{
				// "scp -t <path>" receives an upload, "scp -f <path>" sends a download; the root is
				// the one the sftp subsystem gives the user.
				string strCommand = buffer.ReadPrefixedString();
				// Only commands beginning with "scp " and containing " -t" or " -f" start SCP; any
				// other exec is refused.
				if (strCommand.StartsWith("scp ") && (strCommand.IndexOf(" -t") > 0 || strCommand.IndexOf(" -f") > 0))
				{
					try
					{
						// If the constructor throws, the error is logged and the check below
						// decides the reply from whatever m_subSystem then holds.
						m_subSystem = new SCP.Subsystem(this, homeDir, strCommand);
					}
					catch (Exception e)
					{
						Log(LogLevel.INFORMATIONAL, LogSeverity.MAJOR, LogType.SCP, "channel", strCommand, null, e.Message);
					}
				}
				if (m_subSystem != null)
				{
					if (bRep)
					{
						PacketOut Packet = new PacketOut(PacketType.SSH_MSG_CHANNEL_SUCCESS);
						Packet.Payload.WriteUInt32(RemoteId, true);
						m_Transport.SendPacket(Packet);
					}
					return 1;
				}
			}
			// Request failed
			if (bRep)  // should we reply?
			{
				PacketOut Packet = new PacketOut(
					PacketType.SSH_MSG_CHANNEL_FAILURE);
				Packet.Payload.WriteUInt32(RemoteId, true);
				m_Transport.SendPacket(Packet);
			}
			Log(LogLevel.INFORMATIONAL, LogSeverity.MAJOR, LogType.FILE,
				"channel", "subsystem", null, "Error.FailedChannelRequest", strRequest);

			return 0;
		} // ChannelRequest

		/// <summary>
		/// Process Passive Data
		/// </summary>
		/// <param name="buffer">SSH2BufferStream</param>
		public int ChannelData(SSH2BufferStream buffer)
		{
			int nRet = 0;

			if(m_subSystem != null)
			{
				m_lastActivity = DateTime.Now;
				// Reads the data length prefix, leaving the stream positioned at the data bytes
				// that ProcessData reads next.
				uint len = buffer.ReadUInt32(true);
				// Data beyond the remaining server window is logged and dropped, and the method
				// returns 0 without touching the subsystem.
				if (len > m_nServerWindowSize)
				{
					Log(LogLevel.INFORMATIONAL, LogSeverity.MAJOR, LogType.FILE,
						"channel", "channel data", null, "Warn.ClientSentTooMuchData", m_nLocal);
					return nRet;
				}
				m_nServerWindowSize -= len;

				// Refills the window once it falls below a third of its default. Example: with the
				// default 300000, receiving 210000 leaves 90000 (below 100000), so a 210000-byte
				// adjust is sent and the window returns to 300000.
				if (m_nServerWindowSize < s_nServerWindowSize/3)
				{
					PacketOut packet = new PacketOut(PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST);
					packet.Payload.WriteUInt32(RemoteId, true);
					uint nBytesToAdd = s_nServerWindowSize-m_nServerWindowSize;
					packet.Payload.WriteUInt32(nBytesToAdd, true);
					m_nServerWindowSize = s_nServerWindowSize;
					m_Transport.SendPacket(packet);
				}
				if (m_nServerWindowSize <= 0)
				{
					Log(LogLevel.INFORMATIONAL, LogSeverity.MAJOR, LogType.FILE,
						"channel", "channel data", null, "Warn.ClientSentTooMuchData", m_nLocal);
				}
				nRet = m_subSystem.ProcessData(buffer);
			}

			return nRet;

		} // ChannelData

		/// <summary>
		/// Extended data is ignored when no subsystem exists; the result is always 1.
		/// </summary>
		public int ChannelExtendedData(SSH2BufferStream buffer)
		{
			if(m_subSystem!=null)
				m_subSystem.ProcessExtendedData(buffer);

			return 1;

		} // ChannelExtendedData

		public int SendSCPPacket(SSH2BufferStream buffer)
		{
            // A non-empty backlog means earlier bytes still wait, so the whole buffer is appended
            // behind them to keep byte order, and 0 is returned.
            if (m_SendBuffer.Length > 0)
            {
                m_SendBuffer.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
                Log(LogLevel.DEBUG, LogSeverity.CRITICAL, LogType.FILE, "channel", "sendpacket", null, "Warn.NoRoomOnClientWindow");
                return 0;
            }
	
            // SendSSHPackets swaps the caller's stream for a stream holding just the remainder.
            SSH2BufferStream streamRest = buffer;

            SendSSHPackets(ref streamRest);
            // The part that did not fit is queued for AdjustClientWindow; 1 is still returned
            // though the data is only partly sent.
            if (streamRest.Length > 0)
            {
                m_SendBuffer.Write(streamRest.GetBuffer(), 0, (int)streamRest.Length);
                Log(LogLevel.DEBUG, LogSeverity.CRITICAL, LogType.FILE, "channel", "sendpacket", null, "Warn.NoRoomOnClientWindow");
            }

            if (UtilAPI.Core.GetLogLevel() == LogLevel.VERBOSE_DEBUG)
            {
                Log(LogLevel.VERBOSE_DEBUG, LogSeverity.NORMAL, LogType.FILE, "channel", "sendpacket", null, "Info.PacketSent");
            }
            return 1;
		} // SendSCPPacket

        public int SendPacket(SSHCommonAPI.SFTP.SFTPPacket packet)
        {
            // The buffer's first 4 bytes are excluded from the SFTP length: a 29-byte buffer gives
            // SFTPPacketLength 25 and nPacketLength 29.
            uint nOrigLength = (uint)packet.Buffer.Length - 4;
            uint nPacketLength = nOrigLength + 4;

            packet.SFTPPacketLength = nOrigLength;

            // Same ordering rule as SendSCPPacket: with a backlog pending, the full packet
            // including its 4 leading bytes is queued and 0 is returned.
            if (m_SendBuffer.Length > 0)
            {
                m_SendBuffer.Write(packet.Buffer.GetBuffer(), 0, (int)nPacketLength);
                Log(LogLevel.DEBUG, LogSeverity.CRITICAL, LogType.FILE, "channel", "sendpacket", null, "Warn.NoRoomOnClientWindow");
                return 0;
            }

            // SendSSHPackets swaps the packet's own buffer for a stream holding just the remainder.
            SSH2BufferStream streamRest = packet.Buffer;
            SendSSHPackets(ref streamRest);
            if (streamRest.Length > 0)
            {
                m_SendBuffer.Write(streamRest.GetBuffer(), 0, (int)streamRest.Length);
                Log(LogLevel.DEBUG, LogSeverity.CRITICAL, LogType.FILE, "channel", "sendpacket", null, "Warn.NoRoomOnClientWindow");
            }

            // The level check avoids building the verbose log entry unless verbose debugging is
            // active.
            if (UtilAPI.Core.GetLogLevel() == LogLevel.VERBOSE_DEBUG)
            {
                Log(LogLevel.VERBOSE_DEBUG, LogSeverity.NORMAL, LogType.FILE, "channel", "sendpacket", null, "Info.PacketSent", packet.SFTPPacketType);
            }
            return 1;
        } // SendPacket

        // Helper logging methods
        public void LogAll(LogLevel level, LogSeverity severity, LogType type, string service, string cmd, string cmdParams, string filename,
            ulong filesize, uint xfertime, uint errnum, string msgID, params object[] args)
        {
            // Forwards to the session log, reordering arguments so cmd, cmdParams and filename
            // come before service.
            m_Transport.ServerSession.Log(level, severity, type, cmd, cmdParams, filename, service, filesize, xfertime, errnum, null, msgID, args);
        }

        public void Log(LogLevel level, LogSeverity severity, LogType type, string service, string cmd, string filename, string msgID, params object[] args)
        {
            // Shorter form of LogAll that passes no command parameters and zero file size,
            // transfer time and error number.
            m_Transport.ServerSession.Log(level, severity, type, cmd, null, filename, service, 0, 0, 0, null, msgID, args);
        }
	}
}
