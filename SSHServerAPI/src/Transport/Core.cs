/*
 * Runs the server side of an SSH-2 connection over one accepted socket. Start sends the server
 * version line, then reads the client's version one byte at a time; once it is accepted,
 * _StartPacketProcessor starts the dispatcher and a chain of asynchronous receives into m_ReadBuf.
 * _OnPacketRecv decrypts the first cipher block to learn the packet length, then reads the rest of
 * the packet and its MAC, and hands each whole packet to _ProcessReadPacket and on to m_Dispatch.
 * SendPacket frames, MACs and encrypts packets and writes them through m_TCPWriteStream, whose
 * callback sends on the socket; ConfigureNewKeys switches on ciphers, MACs and compression. While
 * the dispatcher reports a key exchange, other packets in both directions are queued until
 * ProcessQueuedPackets replays them, and most shared state is guarded by locking the instance.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using UtilAPI;
using SSHCommonAPI;
using SSHCommonAPI.Transport;

namespace SSHServerAPI.Transport
{
	/// <summary>
	/// Instance methods lock on this object, and the receive callback holds that lock for a whole
	/// chunk of input, so reads, sends and close do not interleave on the shared buffers and
	/// counters.
	/// </summary>
	public class Core : BaseTransport
	{
		// **********************************
		// *************  Data **************
		// **********************************
		static private int s_nMaxLogLen = 80;
		/// <summary>
		/// Longest client version line accepted, not counting the line ending; a longer line ends
		/// the connection.
		/// </summary>
		protected static int MAX_VERSION_LEN = 255;

		/// <summary>
		/// m_RunState goes from UNINITIALIZED to RUNNING in Start and to CLOSED in Close; socket
		/// callbacks check for CLOSED before touching the socket.
		/// </summary>
		protected enum RunState
		{
			UNINITIALIZED,		// The state is unknown
			RUNNING,			// We are running
			CLOSED,				// The connection is closed
		};

		/// <summary>
		/// The parser moves from header to packet to MAC (the MAC step only once MACs are on) and
		/// back to header after each packet, keeping its place across receives that split a packet.
		/// </summary>
		private enum PacketParseState
		{
			PACKET_HEADER,		// We are parsing the header.
			PACKET,				// We have established the length of the packet. Try to read the packet.
			MAC,				// We are reading the MAC
		};

		private enum PacketWriteState
		{
			PACKET_LENGTH,
			PAD_LENGTH,
			PAYLOAD,
			PADDING,
			MAC,
		}

		// **********************************
		// ************* Data ***************
		// **********************************
		private ServerSession m_ServerSession;
		public ServerSession ServerSession
		{
			get {
				return m_ServerSession;
			}
		}

		#region Encryption members
		protected UtilAPI.SymmetricTransform	m_REncTransform;
		protected UtilAPI.SymmetricTransform	m_WEncTransform;
		protected CryptoStream m_REncStream;
		protected CryptoStream m_WEncStream;
		protected UtilAPI.HMACTransform			m_RMACTransform;
		protected UtilAPI.HMACTransform			m_WMACTransform;
		protected CryptoStream m_WMACStream;
		protected UtilAPI.ZLibStream			m_RCompStream;
		protected UtilAPI.ZLibStream			m_WCompStream;
		private bool m_bCompressRead;
		private bool m_bMACRead;
		private int m_nCSMACSize;
		private bool m_bEncryptWrite;
		private bool m_bCompressWrite;
		private bool m_bMACWrite;
		private int m_nSCMACSize;
		#endregion

		#region from ServerBase
		// ***********************************
		// ************ Data *****************
		// ***********************************
		private System.DateTime m_lastActivity;

		protected Socket m_Socket = null; // Connected client socket.
		#endregion

		/// <summary>
		/// Drives key exchange and channel traffic; Close sets it to null.
		/// </summary>
		protected PacketDispatch	m_Dispatch = new PacketDispatch();

		#region from Core
		protected DateTime		m_StartTime;	// Time since last kex

		public System.Net.Sockets.Socket GetSocket()
		{
		  return m_Socket;
		}

		// Flag to show if the packet processor has started
		protected bool m_bStartedPacketPro = false;

		/// <summary>
		/// Start and Close are the only places that change this value.
		/// </summary>
		private RunState			m_RunState = RunState.UNINITIALIZED;

		#region Data transfer members
		// TCP
		// How many bytes we have sent (not SSH)
		private long m_nTransferredBytes = 0;

		public bool IsAuthenticated
		{
			// Answers from the dispatcher, so it throws once Close has set m_Dispatch to null.
			get { return m_Dispatch.Authenticated; }
		}

		// SSH
		// We must be able to view stats on incoming transfer, but we must sync access so other threads can't modify the values while we are writing it to the client.
		public long TransferredBytes
		{
			get {
				lock(this) {
					return m_nTransferredBytes;
				}
			}
			set {
				lock(this) {
					m_nTransferredBytes = value;
				}
			}
		}
		#endregion

		#region Packet members
		// Read packets from key exchange
		private ArrayList	m_lstPacketIn = new ArrayList();
		// Send packets during key exchange
		private ArrayList	m_lstPacketOut = new ArrayList();
		#endregion

		// SSH
		private readonly int MaxTimeSpan = 3600; // 1 hour (seconds)
		/// <summary>
		/// 2^30 bytes; with ForceKeyRex on, reaching this count of transferred bytes starts a new
		/// key exchange, and StartReKex resets the count.
		/// </summary>
		private readonly long MaxByteCount = 1073741824; // 1 gb
		#endregion

		#region Parser Members
		private PacketParseState		m_PacketParseState;
		/// <summary>
		/// Incremented once per received packet, including packets held in m_lstPacketIn; fed into
		/// the read MAC at the start of each packet.
		/// </summary>
		private int						m_nReadSequenceID;
		protected SSH2BufferStream		m_ReadStream;
		/// <summary>
		/// Bytes of the current packet consumed from the input so far, counting the length field;
		/// reset in _ProcessReadPacket.
		/// </summary>
		private int						m_nRead = 0;
		private int						m_nWritten = 0;
		private int						m_nMACRead = 0;
		/// <summary>
		/// Bytes already placed at the start of m_ReadBuf by an earlier receive that did not
		/// complete the packet; the next receive writes after them.
		/// </summary>
		private int						m_nAlreadyReceived = 0;
		/// <summary>
		/// Sized to the read MAC length in ConfigureNewKeys; filled only while MACs are on.
		/// </summary>
		private byte[]					m_MACRead;
		/// <summary>
		/// Read a packet
		/// </summary>
		private PacketIn	m_RecvPacket = new PacketIn();

		/// <summary>
		/// Raw bytes from the socket; _OnPacketRecv may swap in a larger array for big packets.
		/// </summary>
		protected byte[]		m_ReadBuf;
		#endregion

		#region Outgoing members
		// Where we write the buffers
		protected System.IO.Stream			m_SendStream;
		protected DynStream					m_TCPWriteStream;
		public bool EncryptWrite
		{
			get { return m_bEncryptWrite; }
		}
		public bool CompressWrite
		{
			get { return m_bCompressWrite; }
		}
		public bool MACWrite
		{
			get{return m_bMACWrite;}
		}
		public int SCHMACSize
		{
			get {return m_nSCMACSize;}
		}
		/// <summary>
		/// Scratch output for decryption in _OnPacketRecv and for encryption in SendPacket, which
		/// is why both run under the same lock.
		/// </summary>
		protected byte[]		m_buffer;

		private int	m_nWriteSequenceID = 0;
		protected SSH2BufferStream	m_WriteStream;
		#endregion

		// **********************************
		// ************* End Data ***************
		// **********************************

		public Core()
		{
			// Both buffers start at 35000 bytes, so the first whole packet must fit; _OnPacketRecv
			// grows them up to Channel.MaximumPacketSize.
			m_ReadBuf	= new byte[35000];
			m_buffer	= new byte[35000];
			m_ReadStream	= new SSH2BufferStream();
			m_RMACTransform	= new HMACTransform();
			m_REncTransform	= new SymmetricTransform();
			m_TCPWriteStream	= new DynStream();
			// Every write to m_TCPWriteStream ends in _PacketSend, a blocking socket send.
			m_TCPWriteStream.WriteCB = new DynStream.WriteDelegate(_PacketSend);
			m_WEncTransform		= new SymmetricTransform();
			m_WMACTransform		= new HMACTransform();
			m_WriteStream		= new SSH2BufferStream();
			// Until ConfigureNewKeys runs, output goes to the plain TCP stream.
			m_SendStream		= m_TCPWriteStream;
			// Starts the idle clock that OnHeartbeat measures against.
			m_lastActivity		= System.DateTime.Now;
		}

		~Core()
		{
		}

		/// <summary>
		/// Sets the socket and session before anything else, because the version line is sent
		/// through m_Socket and the banner choice reads listener settings. Any failure is logged
		/// and the transport closed and removed from the listener.
		/// </summary>
		public void Start(ServerSession _Session, System.Net.Sockets.Socket _Socket)
		{
			try {
				m_StartTime = System.DateTime.Now;
				m_Socket = _Socket;
				m_ServerSession  = _Session;

				m_RunState = RunState.RUNNING;
				
				m_ServerSession.LoadListenerSettings();

				// Start negotiation
				if(m_ServerSession.Listener.SupressBanner)
					_StartVersionNegotiation(ServerSession.ShortServerVersion);
				else
					_StartVersionNegotiation(ServerSession.FullServerVersion);

				Log(LogLevel.INFORMATION, LogSeverity.SUCCESS, LogType.GENERAL, 0, "Info.StartTransport");
				// Registration with the listener happens only after the version line went out, so
				// a failed send never adds this transport.
				m_ServerSession.Listener.AddTransport(this);
			}
			catch( SocketException e )
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.NETWORK, (uint)e.ErrorCode, "Error.StartTransport", e.Message);
				Close(true);
			}
			catch (System.SystemException e)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.FILE, 0, "Error.StartTransport", e.Message);
				Close(true);
			}
			catch(System.Exception e)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.OTHER, 0, "Error.StartTransport", e.Message);
				Close(true);
			}
		}

		/// <summary>
		/// Called often by the listener if we are active.
		/// </summary>
		public void OnHeartbeat()
		{
			// Shares the instance lock with the receive callback, so a timeout close cannot run in
			// the middle of parsing a packet.
			lock (this)
			{
				if (this.m_RunState != RunState.CLOSED)
				{
					// The idle timeout only applies when no channel is open. Example: with
					// NetworkTimeout 300 and no data received for 301 seconds, the connection is
					// closed; with a channel open it stays.
					if(m_Dispatch.NoChannels)
					{
						DateTime now = System.DateTime.Now;
						TimeSpan timespan = now.Subtract(m_lastActivity);
						if(timespan.TotalSeconds > ServerSession.Listener.NetworkTimeout)
						{
							Close(true);
							return;
						}
					}

					m_Dispatch.OnHeartBeat();

					if(ServerSession.Listener.ForceKeyRex)
					{
						// This will make the key exchanger send a new Key exchange.
						System.TimeSpan ts = System.DateTime.Now.Subtract(m_StartTime);
						// m_StartTime is reset by StartReKex, so with ForceKeyRex the time trigger
						// fires again 3600 seconds after each key exchange start.
						if((int)ts.TotalSeconds >= MaxTimeSpan)
						{
							StartReKex();
						}
					}
				}
			}
		}

		public void StartReKex()
		{
			lock(this)
			{
				// Logs the seconds and bytes since the previous exchange before both are reset, so
				// the time and byte triggers each start counting again.
				Log( LogLevel.DEBUG, LogSeverity.INFORMATION, LogType.GENERAL, 0, "Info.ReKex", System.DateTime.Now.Subtract(m_StartTime).TotalSeconds, this.TransferredBytes);
				m_StartTime = System.DateTime.Now;
				this.TransferredBytes = 0;
				m_Dispatch.StartKex();
			}
		}

		// Closes the connection and cleans up
		public void Close(bool bRemove)
		{
			lock(this)
			{
				try
				{
					// Makes Close idempotent: the first call does the teardown, later calls do
					// nothing.
					if(m_RunState != RunState.CLOSED)
					{
						m_RunState = RunState.CLOSED;
						if(bRemove)
							m_ServerSession.Listener.RemoveTransport(this);

						if(m_Dispatch != null)
						{
							m_Dispatch.DisposeReferences();
							m_Dispatch = null;
						}

						// The anonymous flag is read before the session is disposed further down,
						// since the connection count on the host is decremented by user kind.
						bool anonUser = false;
						if(m_ServerSession.User != null)
						{
							anonUser = m_ServerSession.User.AnonUser;
						}

						// Connections of SysAdmin users are never decremented here.
						if(this.ServerSession.Host != null && this.ServerSession.User != null &&
							!this.ServerSession.User.SysAdmin)
						{
							this.ServerSession.Host.DecrementConnection(anonUser);
						}

						if(m_Socket != null)
						{
							Log(LogLevel.DEBUG, LogSeverity.INFORMATION, LogType.GENERAL, 0, "Info.CloseTransport");
							SSHListener.CloseSocket(m_Socket);
							m_Socket = null;
						}
						if(m_ServerSession != null)
						{
							m_ServerSession.Dispose();
							m_ServerSession = null;
						}
						if(m_RCompStream != null)
						{
							m_RCompStream.Dispose(true);
							m_RCompStream = null;
						}
						if(m_WCompStream != null)
						{
							m_WCompStream.Dispose(true);
							m_WCompStream = null;
						}
					}
				}
				catch(System.Exception e)
				{
					// Teardown errors are logged and swallowed, so callers in catch blocks never
					// see a second exception.
					Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.FILE, 0, "Closing transport {0}", e.Message);
				}
			}
		}

		/// <summary>
		/// The disconnect message passes the key-exchange hold in SendPacket, so it is sent even
		/// during an exchange; the socket is then closed and the transport removed from the
		/// listener.
		/// </summary>
		public void Disconnect(DisconnectCode Reason, string msgID)
		{
			lock(this)
			{
				PacketOut	Packet = new PacketOut();
				
				// msgID is a resource key; GetString turns it into the description text.
				Packet.BuildDisconnect(Reason, UtilAPI.Core.GetString(msgID));
				SendPacket(Packet);
				Close(true);
			}
		}
		public void Disconnect(DisconnectCode Reason)
		{
			Disconnect(Reason, String.Empty);
		}

		/// <summary>
		/// CS values set up the client-to-server (read) side and SC values the server-to-client
		/// (write) side, using the algorithms the session selected for each direction.
		/// </summary>
		public void ConfigureNewKeys(byte[] CSIV, byte[] SCIV,
			byte[] CSEncKey, byte[] SCEncKey,
			byte[] CSMACKey, byte[] SCMACKey)
		{
			lock(this)
			{
				m_REncTransform.Init(false, m_ServerSession.ReadIO.Encryption.Selected, CSEncKey, CSIV);
				m_RMACTransform.Init(ServerSession.ReadIO.HMAC.Selected, CSMACKey);
				m_bMACRead = true;
				m_nCSMACSize = Utils.GetHMACSize(ServerSession.ReadIO.HMAC.Selected);
				// The received MAC is copied here byte by byte, so its length must match the
				// selected read HMAC.
				m_MACRead = new byte[m_nCSMACSize];
				// Compression is on when the selected name does not contain "none".
				if(ServerSession.ReadIO.Compression.Selected.IndexOf("none") < 0)
				{
					m_bCompressRead = true;
					// Decompressed data is written into m_ReadStream, the same stream the parser
					// fills, so the payload can be replaced in place.
					m_RCompStream = new ZLibStream(false, m_ReadStream, 0);
					m_RCompStream.EnableTransform(true);
				}

				m_WEncTransform.Init(true, ServerSession.WriteIO.Encryption.Selected, SCEncKey, SCIV);
				m_WEncStream = new CryptoStream(m_TCPWriteStream, m_WEncTransform, CryptoStreamMode.Write);
				m_bEncryptWrite = true;
				m_WMACTransform.Init(ServerSession.WriteIO.HMAC.Selected, SCMACKey);
				// Chain for m_SendStream: MAC stream, then encryption stream, then
				// m_TCPWriteStream.
				m_WMACStream = new CryptoStream(m_WEncStream, m_WMACTransform, CryptoStreamMode.Write);
				m_bMACWrite = true;
				m_nSCMACSize = Utils.GetHMACSize(ServerSession.WriteIO.HMAC.Selected);
				m_WCompStream = null;
				if(ServerSession.WriteIO.Compression.Selected.IndexOf("none") < 0)
				{
					m_bCompressWrite = true;
					// Created with no target stream; SendPacket hands it to FinalizePacket.
					m_WCompStream = new ZLibStream(true, null, 9);
				}
				m_SendStream = m_WMACStream;
			}
		}

		// Logging
		private void Log(LogLevel level,
			LogSeverity severity,
			LogType type,
			uint error,
			string format,
			params object[] args)
		{
			// After Close sets the session to null, messages still go to the global log under the
			// "SSH" source.
			if(this.ServerSession != null)
				ServerSession.Log(level, severity, type, error, format, args);
			else
				UtilAPI.Core.Log(level, severity, type, "SSH", error, format, args);
		}

		// This method calls BeginReceive()
		protected void _Receive(byte[] Buf, int nOffset, int nRecv, AsyncCallback cb, object UserData)
		{
			// Rejects reads that would run past Buf; the exception ends the connection in the
			// calling callback. Example: a 35000-byte buffer at offset 34990 allows at most 10
			// bytes.
			if(nOffset + nRecv > Buf.Length)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.OTHER, 0, "Packet too long: {0}", nOffset + nRecv);
				throw new System.ApplicationException("Wrong Packet length");
			}
			
			// After Close has cleared the socket, no further receive is posted, which ends the
			// callback chain.
			if(m_Socket != null)
				m_Socket.BeginReceive(Buf, nOffset, nRecv, SocketFlags.None, cb, UserData);
		}

		/// <summary>
		/// Write callback of m_TCPWriteStream; each write is sent in order. A missing socket is
		/// reported only before close.
		/// </summary>
		protected void _PacketSend(byte[] Buf, int nOffset, int nLen)
		{
			if(m_Socket != null)
			{
				// Sent before returning: the caller reuses its buffer for the next packet, and a
				// disconnect closes the socket right after its packet.
				m_Socket.Send(Buf, nOffset, nLen, SocketFlags.None);
			}
			else if(m_RunState != RunState.CLOSED)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.INTERNAL, 0, "Internal Error");
			}
		}
 

		// This is the inital negotiation greeting. 
		protected void _StartVersionNegotiation(string Version)
		{
			// The greeting line must end in CRLF.
			byte[]	send = System.Text.Encoding.ASCII.GetBytes(Version + "\r\n");

			// Send what we support, before any packet can go out
			_PacketSend(send, 0, send.Length);

			Log(LogLevel.DEBUG, LogSeverity.INFORMATION, LogType.GENERAL, 0, "Info.SendVersion", Version);

			// We want to receive one byte at the time
			byte[]	recvByte = new byte[1];
			MemoryStream	VersionStream = new MemoryStream(MAX_VERSION_LEN * 2);

			// The buffer and the version stream travel together through each callback as the
			// AsyncState.
			object		UserData = new object[] { recvByte, VersionStream };
			_Receive(recvByte, 0, recvByte.Length, new AsyncCallback(_OnRecvVersionChar), UserData);
		}
		
		// This is the callback for _StartVersionNegotiation() receiving
		protected void _OnRecvVersionChar(IAsyncResult ar)
		{
			try 
			{
				if(m_RunState != RunState.CLOSED)
				{
					int	nRecv = m_Socket.EndReceive(ar);
					// A zero-byte receive posts no new receive, which ends negotiation for this
					// connection.
					if(nRecv > 0)
					{
						object[]		UserData = (object[])ar.AsyncState;
						byte[]	recvByte = (byte[])UserData[0];
						MemoryStream	ST = (MemoryStream)UserData[1];

						// Line ending bytes are never added to the stream; after a carriage return
						// one more byte is read before validation.
						if(recvByte[0] == (byte)'\r')
						{
							_Receive(recvByte, 0, recvByte.Length, new AsyncCallback(_OnRecvVersionNewLine), UserData);
						}
						else if(recvByte[0] == (byte)'\n')
						{
							// A bare line feed also ends the version line.
							if(ValidateClientVersion(ST))
							{
								_StartPacketProcessor();
							}else
							{
								Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.OTHER, 0, "Error.UnsupportedVersion");
								Disconnect(DisconnectCode.PROTOCOL_VERSION_NOT_SUPPORTED, "Error.UnsupportedVersion");
							}
						}
						else
						{
							ST.Write(recvByte, 0, recvByte.Length);
							// Example: the 256th byte of a line without a line ending ends the
							// connection with PROTOCOL_VERSION_NOT_SUPPORTED.
							if(ST.Length > MAX_VERSION_LEN)
							{
								Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.OTHER, 0, "Error.VersionTooLong");
								Disconnect(DisconnectCode.PROTOCOL_VERSION_NOT_SUPPORTED, "Error.VersionTooLong");
							}
							else
								_Receive(recvByte, 0, recvByte.Length, new AsyncCallback(_OnRecvVersionChar), UserData);
						}
					}
				}
			}
			catch(SocketException e)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.NETWORK, (uint)e.ErrorCode, e.Message);
				Close(true);
			}
			catch(System.Exception e)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.NETWORK, 0, "Receiving version, {0}", e.Message);
				Close(true);
			}
		}

		// This is the callback for _StartVersionNegotiation() receiving
		protected void _OnRecvVersionNewLine(IAsyncResult ar)
		{
			try
			{
				// The byte after the carriage return is consumed without looking at its value.
				m_Socket.EndReceive(ar);

				object[]		userData = (object[])ar.AsyncState;
				MemoryStream	ST = (MemoryStream)userData[1];

				// Verify version
				if(ValidateClientVersion(ST))
				{
					_StartPacketProcessor();
				}else
				{
					Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.OTHER, 0, "Error.UnsupportedVersion");
					Disconnect(DisconnectCode.PROTOCOL_VERSION_NOT_SUPPORTED, "Error.UnsupportedVersion");
				}
			}
			catch(SocketException e)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.NETWORK, (uint)e.ErrorCode, e.Message);
				Close(true);
			}
			catch(System.Exception e)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.FILE, 0, "Receive version, {0}", e.Message);
				Close(true);
			}
		}

		/// <summary>
		/// Rewinds the stream, reads it as ASCII and stores it as the session's ClientVersion.
		/// Returns true for lines starting with "SSH-2.0" or "SSH-1.99", so "SSH-2.0-x" passes and
		/// "SSH-1.5-x" fails; read errors give false.
		/// </summary>
		protected bool ValidateClientVersion(Stream VersionStream)
		{
			try
			{
				VersionStream.Position = 0;
				System.IO.TextReader	Reader = new System.IO.StreamReader(VersionStream, Encoding.ASCII);
				ServerSession.ClientVersion = Reader.ReadToEnd();
				Log(LogLevel.DEBUG, LogSeverity.INFORMATION, LogType.GENERAL, 0, "Info.ClientVersion", ServerSession.ClientVersion);

				return ServerSession.ClientVersion.StartsWith("SSH-2.0")
					|| ServerSession.ClientVersion.StartsWith("SSH-1.99");
			}
			catch(System.SystemException e)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.FILE, 0, "ValidateClientVersion, {0}", e.Message);
			}
			return false;
		}

		// This method starts the packet process after the version has been verified
		protected void _StartPacketProcessor()
		{
			// The shared receive packet reads its length and padding fields directly from
			// m_ReadStream.
			m_RecvPacket.Buffer = m_ReadStream;
			// Start key exchange
			m_Dispatch.Start(this);
			// Start packet processor
			_Receive(m_ReadBuf, 0, m_ReadBuf.Length, new AsyncCallback(_OnPacketRecv), m_ReadBuf);
		}


		/// <summary>
		/// Used only when compression is on: rewrites the length field at the start of m_ReadStream
		/// to match the decompressed payload, then restores the stream position. Example: 100
		/// decompressed bytes and padding length 6 give 1 + 100 + 6 = 107.
		/// </summary>
		protected void UpdateRecLen()
		{
			// Update packet length
			if(m_RCompStream.DecompressedLength > 0)
			{
				int	n = 1 + m_RCompStream.DecompressedLength + m_RecvPacket.PaddingLength;
				long pos = m_ReadStream.Position;
				m_ReadStream.Position = 0;
				m_ReadStream.WriteInt32(n, true);
				m_ReadStream.Position = pos;
				m_RCompStream.DecompressedLength = 0;
			}
		}

		// This is called when the client sends packet or other protocol data
		protected void _OnPacketRecv(IAsyncResult ar)
		{
			// Checked before taking the lock, so a callback arriving after Close returns at once.
			if(m_RunState == RunState.CLOSED)
				return;
			bool bLocked = false;
			try
			{
				// SendPacket encrypts into m_buffer under the same lock.
				System.Threading.Monitor.Enter(this, ref bLocked);
				int	nRecv = m_Socket.EndReceive(ar);
				ar = null;
				// Zero bytes means the client shut down its side of the connection.
				if(nRecv == 0)
				{
					Log(LogLevel.INFORMATION, LogSeverity.INFORMATION, LogType.GENERAL, 0, "Warn.ClientClosed");
					Close(true);
				}
				else
				{
					// The bytes kept from the last partial receive sit before the new ones in
					// m_ReadBuf, so the count covers both.
					nRecv += m_nAlreadyReceived;
					
					// In case we did not recieve the entire packet to parse
					if(m_PacketParseState != PacketParseState.PACKET_HEADER)
					{
						// Bytes still missing for the rest of the packet and its MAC: packet
						// length plus 4 for the length field plus the MAC size, less what was
						// consumed and what is buffered.
						int nLeft = m_RecvPacket.PacketLength - m_nRead + 4 + m_nCSMACSize - nRecv;
						if(nLeft > 0)
						{
							m_nAlreadyReceived = nRecv;
							// Grows the buffer when the rest would not fit, copying the bytes
							// already held; sizes at or above Channel.MaximumPacketSize keep the
							// old buffer, and _Receive then rejects the read.
							if((nLeft + nRecv) > m_ReadBuf.Length && (nLeft + nRecv) < Channel.MaximumPacketSize)
							{
								byte[] newBuffer = new byte[nLeft + nRecv + 50];
								System.Array.Copy(m_ReadBuf, newBuffer, nRecv);
								m_ReadBuf = newBuffer;
							}
							_Receive(m_ReadBuf, nRecv, nLeft, new AsyncCallback(_OnPacketRecv), m_ReadBuf);
							return;
						}
						else if(nLeft < 0)
						{
							Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.GENERAL, 0, "received more than packet {0}", nLeft);
						}
					}
					m_nAlreadyReceived = 0;
					// Idle time for OnHeartbeat is measured from the last receive that completed a
					// packet.
					m_lastActivity = System.DateTime.Now;
					int	nDataOff = 0;
					int	nDataLen = nRecv;
					int	nProc = 0;
					int n = 0;
					int nOff = 0;
					int nTotalBytesNeeded = 0;
					while(nDataLen > 0)
					{
						if(m_RunState == RunState.CLOSED)
							return;

						switch(m_PacketParseState)
						{
							case PacketParseState.PACKET_HEADER:
								// The sequence number goes into the MAC once per packet, in
								// network byte order, before any packet bytes.
								if(m_bMACRead && m_nRead == 0)
								{
									m_RMACTransform.Update(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_nReadSequenceID)), 0, 4);
								}
								// Reads at most the rest of one cipher block. Example: with a
								// 16-byte block, nothing read yet and 100 bytes available, 16 are
								// taken.
								nProc = Math.Min(m_REncTransform.GetBlockSize() - m_nRead, nDataLen);

								n = m_REncTransform.TransformBlock(m_ReadBuf, nDataOff, nProc, m_buffer, nOff);
								m_RecvPacket.Buffer.Write(m_buffer, 0, n);
								if(m_bMACRead)
									m_RMACTransform.Update(m_buffer, 0, n);
								// How much data do we have to parse 
								if(n >= m_REncTransform.GetBlockSize())
								{
									m_PacketParseState = PacketParseState.PACKET;
								}else
								{
									m_nWritten += n;
									m_nRead += nProc;
								}
								break;
							case PacketParseState.PACKET:
								// Bytes in the whole packet counting the 4-byte length field.
								// Example: with a 16-byte block, a length of 10 gives 14 and is
								// rejected, and any length that does not fit m_buffer is also
								// rejected.
								nTotalBytesNeeded = m_RecvPacket.PacketLength + 4;
								if(nTotalBytesNeeded < m_REncTransform.GetBlockSize()
									|| nTotalBytesNeeded > m_buffer.Length)
								{
									Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.OTHER, 0, "Wrong packet length. {0}", nTotalBytesNeeded);
									throw new System.ApplicationException("Wrong Packet length");
								}
								if(m_RecvPacket.PaddingLength >= m_RecvPacket.PacketLength)
								{
									Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.OTHER, 0, "Wrong padding length. {0}", m_RecvPacket.PaddingLength);
									throw new System.ApplicationException("Wrong Padding length");
								}
								// The rest of the packet not yet consumed. Example: length 60 with
								// 16 bytes read leaves 64 - 16 = 48, or fewer if less data is at
								// hand.
								nProc = Math.Min(m_RecvPacket.PacketLength + 4 - m_nRead, nDataLen);
								n = m_REncTransform.TransformBlock(m_ReadBuf, nDataOff, nProc, m_buffer, nOff);
								if(n != nProc && nProc == (m_RecvPacket.PacketLength + 4 - m_nRead)
									&& ((m_nRead + nProc) != (m_RecvPacket.PacketLength + 4)))
								{
									Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.OTHER, 0, "Packet Decription did not return same data length. {0} instead of {1}", n, nProc);
								}
								m_RecvPacket.Buffer.Write(m_buffer, 0, n);
								if(m_bMACRead)
									m_RMACTransform.Update(m_buffer, 0, n);
								// Without MACs the packet is processed at once; _ProcessReadPacket
								// resets the state to PACKET_HEADER, so the counters below are
								// skipped for it.
								if((m_RecvPacket.PacketLength + 4) == m_nRead + nProc)
								{
									if(m_bMACRead)
									{
										m_PacketParseState = PacketParseState.MAC;
									}else
									{
										_ProcessReadPacket(m_ReadStream, null, null);
									}
								}
								break;
							case PacketParseState.MAC:
								nProc = Math.Min(m_nCSMACSize - m_nMACRead, nDataLen);
								// The MAC arrives unencrypted, so it is copied as is.
								for(int ii = 0; ii < nProc; ii++)
								{
									m_MACRead[m_nMACRead + ii] = m_ReadBuf[nDataOff + ii];
								}
								m_nMACRead += nProc;
								
								n = nProc;
								if(m_nMACRead == m_nCSMACSize)
								{
									// Final gives the MAC computed over the sequence number and
									// decrypted packet; it and the received MAC are both passed to
									// the dispatcher.
									byte[] packetMAC = m_RMACTransform.Final();
									// Inject our length
									if(m_bCompressRead)
									{
										byte[] packetArray = m_RecvPacket.Buffer.GetBuffer();
										// The compressed payload starts after the 4-byte length
										// and 1-byte padding length; positioning at 5 makes the
										// decompressed data replace it there.
										m_RecvPacket.Buffer.Position = 5;
										m_RCompStream.Write(packetArray, 5, m_RecvPacket.PayloadLength);
										UpdateRecLen();
									}
									_ProcessReadPacket(m_ReadStream, packetMAC, m_MACRead);
								}
								break;
							default:
								// We should never get here
								break;
						}
						if(m_PacketParseState != PacketParseState.PACKET_HEADER)
						{
							m_nWritten += n;
							m_nRead += nProc;
						}
						nDataOff += nProc;
						nDataLen -= nProc;
						if(nDataLen > 0 && m_PacketParseState == PacketParseState.PACKET_HEADER)
						{
							Log(LogLevel.DEBUG, LogSeverity.INFORMATION, LogType.GENERAL, 0, "Remaining {0} nread: {1}", nDataLen, m_nRead);
						}
					}
					// Decides how much to ask for next: only the rest of one cipher block while
					// reading a header, or the rest of the packet plus its MAC.
					int nReadNow = m_ReadBuf.Length;
					if(m_PacketParseState == PacketParseState.PACKET_HEADER)
					{
						nReadNow = m_REncTransform.GetBlockSize() - m_nRead;
					}else
					{
						nReadNow = m_RecvPacket.PacketLength - m_nRead + 4 + m_nCSMACSize;
						// Example: length 40000, 16 bytes read and a 20-byte MAC give 40008; above
						// 35000 and below the channel maximum, both buffers become 40058 bytes.
						if(nReadNow > m_ReadBuf.Length && nReadNow < Channel.MaximumPacketSize)
						{
							m_ReadBuf = new byte[nReadNow + 50];
							m_buffer = new byte[nReadNow + 50];
						}
					}

					// A socket that has been closed or disconnected ends the chain here with a
					// normal close.
					if(m_Socket != null && m_Socket.Connected)
					{
						_Receive(m_ReadBuf, 0, nReadNow, new AsyncCallback(_OnPacketRecv), m_ReadBuf);
					}else
					{
						Log(LogLevel.INFORMATION, LogSeverity.SUCCESS, LogType.CONNECTION, 0, "Info.ConnectionClosed");
						Close(true);
					}
				}
			}
			catch(SocketException e)
			{
				// ConnectionAborted can be received if our socket is closed, because the remote socket send a close before we reads --
				// just handle it like a normal closure, which is a remote socket close.
				if(e.SocketErrorCode == SocketError.ConnectionAborted || e.SocketErrorCode == SocketError.ConnectionReset)
				{
					// A reset with no open channels is logged as a plain close; with channels open
					// it is logged as an error.
					if(m_Dispatch == null || m_Dispatch.NoChannels)
					{
						Log(LogLevel.INFORMATION, LogSeverity.SUCCESS, LogType.CONNECTION, 0, "Info.ConnectionClosed");
					}
					else
					{
						Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.NETWORK, (uint)e.ErrorCode, e.Message);
					}
				}
				else
				{
					Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.NETWORK, (uint)e.ErrorCode, e.Message);
				}

				Close(true);
			}
			catch(Exception e)
			{
				Log(LogLevel.OPERATIONAL, LogSeverity.CRITICAL, LogType.FILE, 0, "OnPacketReceive, {0}: {1}", e.Message, e.StackTrace);
				Close(true);
			}
			finally
			{
				if(bLocked)
					System.Threading.Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Called with the instance lock already held; the lock is reentrant. Always resets the
		/// parser state and advances the read sequence number before returning, whether the packet
		/// was dispatched or queued.
		/// </summary>
		protected void _ProcessReadPacket(SSH2BufferStream _Packet, byte[] PacketMAC, byte[] ReadMAC)
		{
			// There should only be a supported packet in the buffer at this time
			lock(this)
			{
				PacketIn Packet = new PacketIn();
				Packet.Buffer = _Packet;

				// Set new size.. (not including the type byte)
				_Packet.SetLength(Packet.PacketLength - Packet.PaddingLength + 4);


				if(UtilAPI.Core.GetLogLevel() == LogLevel.VERBOSE)
				{
					// The dump is cut to s_nMaxLogLen bytes, and to 20 for UserAuthRequest
					// packets.
					int nLogLen = s_nMaxLogLen;
				
					string packetTypeName = UtilAPI.Core.FormatString(UtilAPI.Core.GetString("Info.RecvPacket"), Packet.PacketType);
					if(Packet.PacketType == PacketType.UserAuthRequest)   {
						nLogLen = 20;
					}

					Log(LogLevel.VERBOSE, LogSeverity.INFORMATION, LogType.GENERAL, 0, "{0}", packetTypeName + Environment.NewLine + _Packet.ToHexDump(Math.Min(nLogLen, _Packet.Length)));
				}

				// Say we transfered the bytes read
				this.TransferredBytes += m_nRead;

				// Check if we are keyexchanging
				if(m_Dispatch.KeyExchanging)
				{
					// See if this is a keyexchange packet
					if(Kex.Processor.IsKexPacket(Packet.PacketType))
					{
						m_Dispatch.Process(_Packet, PacketMAC, ReadMAC);
					}
					else
					{
						// Must be an unsupported packet
						// The packet dispatcher will drop disconnectpackets for us to be able to send them from here
						Packet.Buffer = new SSH2BufferStream();
						// A copy is queued because m_ReadStream is reused for the next packet once
						// this method resets it below, and so is the received MAC, m_MACRead.
						// ProcessQueuedPackets replays the queue with both MACs.
						Packet.Buffer.WriteStream(_Packet, false);
						m_lstPacketIn.Add(new object[] { Packet, PacketMAC, ReadMAC == null ? null : ReadMAC.Clone() });
					}
				}
				else if(this.ServerSession.Listener.ForceKeyRex && this.TransferredBytes >= MaxByteCount)
				{
					Packet.Buffer = new SSH2BufferStream();
					Packet.Buffer.WriteStream(_Packet, false);
					m_lstPacketIn.Add(new object[] { Packet, PacketMAC, ReadMAC == null ? null : ReadMAC.Clone() });
					StartReKex();
				}
				else
				{
					m_Dispatch.Process(_Packet, PacketMAC, ReadMAC);
				}
				m_nWritten = 0;
				m_nRead = 0;
				m_nMACRead = 0;
				// Positioning at 0 lets the next packet overwrite m_ReadStream from the start.
				m_ReadStream.Position = 0;
				m_PacketParseState = PacketParseState.PACKET_HEADER;
				m_nReadSequenceID++;
			}
		}

		public void SendPacket(PacketOut Packet)
		{
			// Peek packet type
			Packet.Payload.Position = 0;
			// The first payload byte is the message type; the position is restored so
			// FinalizePacket sees the whole payload.
			PacketType PacketType = (PacketType)Packet.Payload.ReadByte();
			Packet.Payload.Position = 0;

			lock(this)
			{
				// Check if this is for us :-)
				if(m_Dispatch.KeyExchanging && !Kex.Processor.IsKexPacket(PacketType) && PacketType != PacketType.MSG_DISCONNECT)
				{
					// While keys are being exchanged only key-exchange messages and a disconnect go
					// out; the rest wait in m_lstPacketOut.
					m_lstPacketOut.Add(Packet);
				}
				else
				{
					// Copy used only for the log dump: the payload is taken before FinalizePacket
					// and the header after it, with 5 bytes left free at the start for the header.
					SSH2BufferStream DumpStream = new SSH2BufferStream();
					DumpStream.Position = 5;
					DumpStream.Write(Packet.Payload.GetBuffer(), 0, (int)Packet.Payload.Length);


					// FinalizePacket gets the write cipher's block size and m_WCompStream, which
					// is null unless compression was negotiated.
					int nBlockSize = Utils.GetCipherBlockSize(ServerSession.WriteIO.Encryption.Selected);
					Packet.FinalizePacket(nBlockSize, m_WCompStream);

					DumpStream.Position = 0;
					DumpStream.Write(Packet.Header.GetBuffer(), 0, (int)Packet.Header.Length);

					if(UtilAPI.Core.GetLogLevel() == LogLevel.VERBOSE)
					{
						string packetTypeName = UtilAPI.Core.FormatString(UtilAPI.Core.GetString("Info.SendPacket"), PacketType);
						Log(LogLevel.VERBOSE, LogSeverity.INFORMATION, LogType.GENERAL, 0, "{0}", packetTypeName + Environment.NewLine + DumpStream.ToHexDump(Math.Min(s_nMaxLogLen, DumpStream.Length)));
					}
				
					if(MACWrite)
					{
						// Sequence number first, then the whole packet, which gives the MAC over
						// the unencrypted bytes.
						m_WMACTransform.Update(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(m_nWriteSequenceID)), 0, 4);
					}
					// m_WriteStream is reused for every packet; its Position, not its Length,
					// marks the end of this one.
					m_WriteStream.Position = 0;
					m_WriteStream.Write(Packet.Header.GetBuffer(), 0, (int)Packet.Header.Length);
					m_WriteStream.Write(Packet.Payload.GetBuffer(), 0, (int)Packet.Payload.Length);
					m_WriteStream.Write(Packet.Padding.GetBuffer(), 0, (int)Packet.Padding.Length);
					if(m_bMACWrite)
					{
						m_WMACTransform.Update(m_WriteStream.GetBuffer(), 0, (int)m_WriteStream.Position);
					}
					int nMacLength = 0;
					// Keeps 32 bytes after the packet for the MAC appended in one buffer below;
					// otherwise the packet is encrypted in m_buffer-sized chunks and the MAC sent
					// as a separate write. Example: with m_buffer at 35000 bytes, a 34980-byte
					// packet takes the chunked path.
					if((m_WriteStream.Position + 32) >= m_buffer.Length)
					{
						int nOff = 0;
						int nLen = Math.Min((int)m_WriteStream.Position - nOff, m_buffer.Length);

						while(nLen > 0)
						{
							m_WEncTransform.TransformBlock(m_WriteStream.GetBuffer(), nOff, nLen, m_buffer, 0);
							// Writes go straight to m_TCPWriteStream and thus to _PacketSend, not
							// through m_SendStream.
							m_TCPWriteStream.Write(m_buffer, 0, nLen);

							nOff += nLen;
							nLen = Math.Min((int)m_WriteStream.Position - nOff, m_buffer.Length);
						}
						if(m_bMACWrite)
						{
							byte[] macParam = m_WMACTransform.Final();
							nMacLength = macParam.Length;
							m_TCPWriteStream.Write(macParam, 0, macParam.Length);
						}
					}else
					{
						m_WEncTransform.TransformBlock(m_WriteStream.GetBuffer(), 0, (int)m_WriteStream.Position, m_buffer, 0);
						if(m_bMACWrite)
						{
							byte[] macParam = m_WMACTransform.Final();
							for(int i = 0; i < macParam.Length; i++)
							{
								m_buffer[m_WriteStream.Position + i] = macParam[i];
							}
							nMacLength = macParam.Length;
						}
						m_TCPWriteStream.Write(m_buffer, 0, (int)m_WriteStream.Position + nMacLength);
					}
					// Counts every packet sent outside the key-exchange hold, with or without a
					// MAC.
					m_nWriteSequenceID++;
					this.TransferredBytes += Packet.NoMACLength + nMacLength;

					if(this.ServerSession != null)
					{
						// A packet that crosses the byte limit starts a key exchange only if none
						// is running.
						if(ServerSession.Listener.ForceKeyRex && !m_Dispatch.KeyExchanging && this.TransferredBytes >= MaxByteCount)
							StartReKex();
					}
				}
			}
		}

		/// <summary>
		/// Call only after key exchange has ended; otherwise SendPacket would add to m_lstPacketOut
		/// while it is being enumerated, and ArrayList throws on that. Outgoing packets go first,
		/// then the held incoming ones, each with the MACs it arrived with.
		/// </summary>
		public void ProcessQueuedPackets()
		{
			foreach(PacketOut Packet in m_lstPacketOut)
			{
				SendPacket(Packet);
			}
			m_lstPacketOut.Clear();

			// Each entry is the copied PacketIn with the computed MAC and a copy of the received
			// MAC.
			foreach(object[] Queued in m_lstPacketIn)
			{
				m_Dispatch.Process(((PacketIn)Queued[0]).Buffer, (byte[])Queued[1], (byte[])Queued[2]);
			}
			m_lstPacketIn.Clear();
		}

		public IPEndPoint ClientIPEndPoint
		{
			get
			{
				// Both endpoint properties return null after Close.
				if(m_Socket == null)
					return null;

				return (IPEndPoint)m_Socket.RemoteEndPoint;
			}
		}

		public IPEndPoint ServerIPEndPoint
		{
			get
			{
				if(m_Socket == null)
					return null;

				return (IPEndPoint)m_Socket.LocalEndPoint;
			}
		}

		public void PrintStackTrace() {
			// Asks for file information; the line number is 0 when no debug symbols are loaded.
			StackTrace st = new StackTrace(true);
			for (int i = 0; i < st.FrameCount; i++) {
				StackFrame sf = st.GetFrame(i);
				Console.WriteLine();
				Console.WriteLine("High up the call stack, Method: {0}",sf.GetMethod());
				Console.WriteLine("High up the call stack, Line Number: {0}",sf.GetFileLineNumber());
			}
		}
	}
}
