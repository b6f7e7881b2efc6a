/*
 * Routes each received SSH packet to the handler for the connection's current phase. Process first
 * compares MACs. It then handles the types valid in any phase: disconnect,
 * ignore/debug/unimplemented, and KEXINIT, which starts a key exchange. Otherwise it dispatches on
 * ExecState to the key-exchange processor, the auth processor, the channel handlers or the running
 * handler. Both processors share one PacketIn, wired up in Start, which must run before Process.
 * Open channels live in a locked list that handlers search by local ID and that OnHeartBeat scans
 * for idle or terminated sessions.
 */
using System;
using System.Collections;
using System.Net.Sockets;

using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHServerAPI.Transport.Auth;
using SSHServerAPI.Transport.Kex;
using UtilAPI;

namespace SSHServerAPI.Transport
{
	public class PacketDispatch
	{
		/// <summary>
		/// Phase used to route packets; CHANNEL and CLOSED route the same way, and CLOSED is set
		/// whenever a channel closes.
		/// </summary>
		public enum ExecState
		{
			KEX,
			AUTH,
			CHANNEL,
			RUNNING,
			CLOSED
		}

		#region Members
		private Core	m_Core;

		/// <summary>
		/// Holds the open Channel objects; every access locks the list itself.
		/// </summary>
		private ArrayList	m_lstChannel	= new ArrayList();

		/// <summary>
		/// Starts as RUNNING; StartKex saves the current phase into m_LastExecState so that
		/// _KEXDispatch can return to it.
		/// </summary>
		private ExecState	m_ExecState		= ExecState.RUNNING;
		private ExecState	m_LastExecState	= ExecState.RUNNING;
		#endregion Members

		#region Properties
		public bool		NoChannels
		{
			get
			{
				bool	ret	= false;

				lock ( m_lstChannel )
				{
					ret	= (m_lstChannel.Count == 0);
				}

				return ret;
			}
		}

		/// <summary>
		/// True only once both User and Host are set on the session; channel opens are refused
		/// until then.
		/// </summary>
		public bool		Authenticated
		{
			get { return ( m_Core.ServerSession.User != null && m_Core.ServerSession.Host != null ); }
		}

		public bool		KeyExchanging
		{
			get { return ( m_ExecState == ExecState.KEX ); }
		}
		#endregion Properties

		#region Constructor
		public PacketDispatch()
		{
		}
		#endregion Constructor

		#region Public Methods
		/// <summary>
		/// Releases each channel's references and empties the list, all under the list lock.
		/// </summary>
		public void	DisposeReferences()
		{
			lock ( m_lstChannel )
			{
				// ******** Remove the reference of core on each active channel
				foreach ( Channel channel in m_lstChannel )
				{
					if ( channel != null )
					{
						channel.DisposeReferences();
					}
				}

				// ********* Remove the references
				m_lstChannel.Clear();
			}
		}

		#region Connection management
		/// <summary>
		/// Sets Core on both processors and points them at the shared PacketIn before starting the
		/// first exchange.
		/// </summary>
		public virtual void	Start ( Core _Core )
		{
			m_Core				= _Core;

			m_KexPro.Core		= m_Core;
			m_KexPro.PacketIn	= m_PacketIn;

			m_AuthPro.Core		= m_Core;
			m_AuthPro.PacketIn	= m_PacketIn;

			StartKex();
		}

		/// <summary>
		/// Does nothing while a key exchange is running, so a KEXINIT during an exchange does not
		/// restart it; otherwise it sends the server KEXINIT.
		/// </summary>
		public void StartKex()
		{
			if ( m_ExecState != ExecState.KEX )
			{
				m_LastExecState	= m_ExecState;
				m_ExecState		= ExecState.KEX;
				m_KexPro.Start();
			}
		}

		/// <summary>
		/// Any MAC mismatch drops the connection with MAC_ERROR before the packet is examined.
		/// </summary>
		public virtual void	Process ( SSH2BufferStream PacketStream, byte[] PacketMAC, byte[] ReadMAC )
		{
			if ( !_VerifyPacket ( PacketMAC, ReadMAC ) )
			{
				m_Core.ServerSession.Log (	LogLevel.ERROR,
											LogSeverity.FAILURE,
											LogType.SERVER,
											0,
											"Error.MacNotMatch"
										);
				m_Core.Disconnect ( DisconnectCode.MAC_ERROR, "Error.MacNotMatch" );
				return;
			}

			m_PacketIn.Buffer	= PacketStream;

			// Packets that are valid in any phase are handled here first; KEXINIT returns false so
			// it still reaches the KEX branch below.
			if ( _DispatchImmutable() )
			{
				return;
			}

			switch ( m_ExecState )
			{
				case	ExecState.KEX:
					_KEXDispatch();
					break;
				case	ExecState.AUTH:
					_AUTHDispatch();
					break;
				case	ExecState.CHANNEL:
				case	ExecState.CLOSED:
					_ChannelDispatch();
					break;
				case	ExecState.RUNNING:
					_DispatchRunning();
					break;
				default:
					break;

			}
		}
		#endregion Connection management
		#endregion Public Methods

		#region Protected Methods

		private Processor	m_KexPro	= new Kex.Processor();
		private PacketIn	m_PacketIn	= new PacketIn();
		private Processor	m_AuthPro	= new Auth.Processor();

		/// <summary>
		/// Both null counts as a match; one null, a different length or any differing byte is a
		/// mismatch.
		/// </summary>
		protected bool	_VerifyPacket ( byte[] PacketMAC, byte[] ReadMAC )
		{
			if ( PacketMAC == null && ReadMAC == null )
			{
				return true;
			}

			if ( PacketMAC == null || ReadMAC == null )
			{
				return false;
			}

			if ( PacketMAC.Length != ReadMAC.Length )
			{
				return false;
			}

			for ( int i = 0; i < PacketMAC.Length; i++ )
			{
				if ( PacketMAC[i] != ReadMAC[i] )
				{
					return false;
				}
			}

			return true;
		}

		protected bool	_DispatchImmutable()
		{
			switch ( m_PacketIn.PacketType )
			{
				case	PacketType.MSG_DISCONNECT:
					{
						m_PacketIn.PrepareForPayloadProcessing();

						// The reason is read before the text, in payload order; the log shows the
						// reason, then the message in parentheses when it is not empty.
						DisconnectCode		reason = (DisconnectCode)(int)m_PacketIn.Buffer.ReadUInt32(true);
						string				msg    = m_PacketIn.Buffer.ReadPrefixedString();

						System.Text.StringBuilder	sb	= new System.Text.StringBuilder();

						sb.Append( reason );
						if ( msg != null && msg.Length > 0 )
						{
							sb.Append( "(" );
							sb.Append( msg );
							sb.Append( ")" );
						}

						m_Core.ServerSession.Log (	LogLevel.NOTICE,
													LogSeverity.NORMAL,
													LogType.PROTOCOL,
													0,
													"Info.ClientClosed",
													sb.ToString()
												);
						m_Core.Close ( true );
						return true;
					}
				case	PacketType.MSG_IGNORE:
				case	PacketType.MSG_UNIMPLEMENTED:
				case	PacketType.MSG_DEBUG:
					// ************ Ignore the packets
					return true;
				case	PacketType.MSG_KEXINIT:
					// Not returning true lets the key-exchange processor parse this same packet as
					// the client KEXINIT.
					StartKex();
					break;
				default:
					break;

			}
			return false;
		}

		protected void	_DispatchRunning()
		{
			m_PacketIn.PrepareForPayloadProcessing();

			switch ( m_PacketIn.PacketType )
			{
				case	PacketType.MSG_SERVICE_REQUEST:
					StartServiceRequest();
					break;

				case	PacketType.MSG_CHANNEL_OPEN:
					HandleOpenChannel();
					break;

				// User-auth requests in this phase are consumed with no reply; every type not
				// listed disconnects with PROTOCOL_ERROR.
				case	PacketType.MSG_USERAUTH_REQUEST :
					break;
				default:
					m_Core.Disconnect( DisconnectCode.PROTOCOL_ERROR );
					break;
			}

		}
		protected void	_KEXDispatch()
		{
			// True means the exchange has ended; the earlier phase is restored and Core is asked
			// to process its queued packets.
			if ( m_KexPro.Process() )
			{
				m_ExecState		= m_LastExecState;
				m_LastExecState	= ExecState.RUNNING;
				m_Core.ProcessQueuedPackets();
			}
		}

		protected void	StartServiceRequest()
		{
			// A service request sent before keys are exchanged, or naming any service other than
			// auth, disconnects with SERVICE_NOT_AVAILABLE.
			if ( m_Core.ServerSession.KeyExchanged )
			{
				string	strServiceName;

				m_PacketIn.ParseServiceRequest( out strServiceName );
				if ( strServiceName == Auth.Processor.ServiceName )
				{
					m_ExecState		= ExecState.AUTH;

					m_AuthPro.Start();
				}
				else
				{
					m_Core.Disconnect ( DisconnectCode.SERVICE_NOT_AVAILABLE );
				}
			}
			else
			{
				m_Core.Disconnect ( DisconnectCode.SERVICE_NOT_AVAILABLE );
			}
		}

		protected void	_AUTHDispatch()
		{
			// When the auth processor reports completion, routing goes back to RUNNING.
			if ( m_AuthPro.Process() )
			{
				m_ExecState		= ExecState.RUNNING;
			}
		}

		protected void	_ChannelDispatch()
		{
			m_PacketIn.PrepareForPayloadProcessing();

			switch ( m_PacketIn.PacketType )
			{
				case	PacketType.MSG_SERVICE_REQUEST:
					StartServiceRequest();
					break;

				case	PacketType.MSG_CHANNEL_OPEN:
					HandleOpenChannel();
					break;

				case	PacketType.MSG_CHANNEL_WINDOW_ADJUST:
					HandleAdjustWindow();
					break;

				case	PacketType.MSG_CHANNEL_DATA:
					HandleChannelData();
					break;
				case	PacketType.MSG_CHANNEL_EXTENDED_DATA:
					HandleChannelExtendedData();
					break;
				case	PacketType.MSG_CHANNEL_EOF:
					HandleChannelEOF();
					break;
				case	PacketType.MSG_CHANNEL_CLOSE:
					HandleChannelClose();
					break;
				case	PacketType.MSG_CHANNEL_REQUEST:
					HandleChannelRequest();
					break;
			
				default:
					m_Core.Disconnect( DisconnectCode.PROTOCOL_ERROR );
					break;
			}
		}

		/// <summary>
		/// Reads the channel type, the client's channel ID, the initial window and the maximum
		/// packet size in payload order. It then confirms with the client's ID, the new local ID,
		/// the server window and the server maximum packet size.
		/// </summary>
		private void	HandleOpenChannel()
		{
			if ( Authenticated )
			{
				string			strChanType		= m_PacketIn.Buffer.ReadPrefixedString();
				uint			nRemoteId		= m_PacketIn.Buffer.ReadUInt32(true);
				uint			nInitialWindow	= m_PacketIn.Buffer.ReadUInt32(true);
				uint			nMaxPacket		= m_PacketIn.Buffer.ReadUInt32(true);

				m_ExecState		= ExecState.CHANNEL;

				Channel			channel			= new Channel( m_Core, nRemoteId, strChanType, nInitialWindow, nMaxPacket );

				// ************ Create a packet to send as response
				PacketOut		packet			= new PacketOut( PacketType.MSG_CHANNEL_OPEN_CONFIRMATION );
				
				packet.Payload.WriteUInt32 ( channel.RemoteId, true );
				packet.Payload.WriteUInt32 ( channel.LocalId, true );
				packet.Payload.WriteUInt32 ( channel.ServerWindowSize, true );
				packet.Payload.WriteUInt32 ( Channel.MaxServerPacketSize, true );
				lock ( m_lstChannel )
				{
					// Added before the confirmation is sent, so packets for the new ID can be
					// found.
					m_lstChannel.Add ( channel );
				}

				m_Core.SendPacket ( packet );
			}
			else
			{
				m_Core.Disconnect( DisconnectCode.PROTOCOL_ERROR );
			}
		}

		public bool		HandleChannelRequest()
		{
			// Each channel handler treats the recipient ID as a local ID; a packet for an unknown
			// ID is dropped and the handler returns false.
			int			nLocalId	= m_PacketIn.Buffer.ReadInt32(true);
			Channel		channel		= FindChannel( nLocalId );

			if ( channel != null )
			{
				channel.ChannelRequest( m_PacketIn.Buffer );
				return true;
			}

			return false;
		}

		public bool		HandleChannelData()
		{
			int			nLocalId	= m_PacketIn.Buffer.ReadInt32(true);
			Channel		channel		= FindChannel( nLocalId );

			if ( channel != null )
			{
				int		nRet		= channel.ChannelData( m_PacketIn.Buffer );
				// A negative result from the channel closes it.
				if ( nRet < 0 )
				{
					CloseChannel( channel );
				}
				return true;
			}

			return false;
		}

		public bool		HandleChannelExtendedData()
		{
			int			nLocalId	= m_PacketIn.Buffer.ReadInt32(true);
			Channel		channel		= FindChannel( nLocalId );

			if ( channel != null )
			{
				channel.ChannelExtendedData( m_PacketIn.Buffer );
				return true;
			}

			return false;
		}

		public bool		HandleChannelEOF()
		{
			int			nLocalId	= m_PacketIn.Buffer.ReadInt32(true);
			Channel		channel		= FindChannel( nLocalId );

			if ( channel != null )
			{
				// EOF is treated like close; the method returns false whether or not the channel
				// was found.
				CloseChannel( channel );
			}

			return false;
		}

		public bool		HandleChannelClose()
		{
			int			nLocalId	= m_PacketIn.Buffer.ReadInt32(true);
			Channel		channel		= FindChannel( nLocalId );

			if ( channel != null )
			{
				CloseChannel( channel );
				return true;
			}

			return false;
		}

		private bool	HandleAdjustWindow()
		{
			int			nLocalId	= m_PacketIn.Buffer.ReadInt32(true);
			int			nBytesToAdd	= m_PacketIn.Buffer.ReadInt32(true);
			Channel		channel		= FindChannel( nLocalId );

			if ( channel != null )
			{
				// The count is read as signed and cast back to uint, which keeps its bits, so
				// values above int.MaxValue arrive unchanged.
				channel.AdjustClientWindow ( (uint)nBytesToAdd );
				return true;
			}

			return false;
		}

		/// <summary>
		/// Linear scan under the list lock; returns null when no channel has that local ID.
		/// </summary>
		private Channel	FindChannel( int nId )
		{
			Channel		channel	= null;

			lock ( m_lstChannel )
			{
				foreach ( Channel chn in m_lstChannel )
				{
					if ( nId == chn.LocalId )
					{
						channel	= chn;
						break;
					}
				}
			}

			return channel;
		}

		public void	OnHeartBeat()
		{
			// ************ Create a local copy for further analysis
			ArrayList		lstCopy	= null;
			lock ( m_lstChannel )
			{
				// Works on a copy so that CloseChannel can remove entries from the list while this
				// loop runs.
				lstCopy			= (ArrayList)m_lstChannel.Clone();
			}

			DateTime		now		= DateTime.Now;

			foreach ( Channel chn in lstCopy )
			{
				if ( chn != null )
				{
					TimeSpan	ts				 = now.Subtract ( chn.LastActivity );
					TimeSpan	tsForIdleTimeout = now.Subtract ( chn.LastUpdateForIdleTime );
					// Roughly every 15 seconds per channel, the subsystem's stats are checked for
					// a termination mark. The timer resets whenever stats exist, whether or not
					// the channel was closed.
					if ( tsForIdleTimeout.TotalSeconds > 15 )
					{
						if ( chn.SubSystem != null )
						{
							SessionStats	stats	= chn.SubSystem.GetSessionStats();
							if ( stats != null )
							{
								if ( stats.IsSessionMarkedForTermination() )
								{
									CloseChannel ( chn );
									m_Core.ServerSession.Log (	LogLevel.NOTICE,
																LogSeverity.NORMAL,
																LogType.PROTOCOL,
																0,
																"Info.SessionKilled",
																chn.LocalId
															);
								}
								chn.LastUpdateForIdleTime	= DateTime.Now;
							}
						}
					}
					// A channel with no activity for longer than NetworkTimeout seconds is closed.
					// If it was already closed above, CloseChannel finds it gone and does nothing,
					// though the warning is still logged.
					if ( ts.TotalSeconds > m_Core.ServerSession.Listener.NetworkTimeout )
					{
						CloseChannel ( chn );
						m_Core.ServerSession.Log (	LogLevel.INFO,
													LogSeverity.WARN,
													LogType.PROTOCOL,
													0,
													"Warn.ChannelClosed",
													chn.LocalId
												);
					}
				}
			}
		}

		private void	CloseChannel ( Channel channel )
		{
			// Takes this lock and then the list lock; any other path that needs both must take
			// them in the same order. A channel already taken off the list is not closed again.
			lock ( this )
			{
				if ( FindChannel ( (int)channel.LocalId ) == channel )
				{
					// Sets the whole dispatcher's phase to CLOSED, not just this channel's.
					m_ExecState			= ExecState.CLOSED;

					PacketOut		packet	= new PacketOut ( PacketType.MSG_CHANNEL_CLOSE );

					packet.Payload.WriteUInt32 ( channel.RemoteId, true );

					lock ( m_lstChannel )
					{
						m_lstChannel.Remove ( channel );
					}

					// Send failures from the socket are swallowed so that the channel's references
					// are still released below.
					try
					{
						m_Core.SendPacket ( packet );
					}
					catch ( SocketException )
					{
						// ********** Ignore exception
					}

					// ********* Remove all the references
					channel.DisposeReferences();
				}
			}
		}
		#endregion Protected Methods
	}
}
