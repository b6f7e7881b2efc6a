using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using UtilAPI;
using SSHServerAPI.Transport;

namespace SSHServerAPI
{
	/// <summary>
	/// Accepts connections on the listener's address and port and runs an SSH transport for each.
	/// </summary>
	public class SSHListener : UtilAPI.Listener
	{
		private Socket			m_Socket;
		private bool			m_bListening;
		// The live transports; the heartbeat and Stop work on a copy.
		private ArrayList		m_lstTransports = new ArrayList();
		private AsymmetricKey	m_DSAHostKey;
		private AsymmetricKey	m_RSAHostKey;

		public bool Listening
		{
			get { return m_bListening; }
		}

		public AsymmetricKey DSAHostKey
		{
			get { return m_DSAHostKey; }
		}

		public AsymmetricKey RSAHostKey
		{
			get { return m_RSAHostKey; }
		}

		/// <summary>
		/// Binds the address and port and starts accepting; a failure is logged and leaves
		/// Listening false.
		/// </summary>
		public void Start()
		{
			try
			{
				m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				m_Socket.Bind(new IPEndPoint(IPAddress.Parse(Address), Port));
				m_Socket.Listen(100);
				m_bListening = true;
				m_Socket.BeginAccept(new AsyncCallback(_OnAccept), m_Socket);
			}
			catch(Exception e)
			{
				Log(LogLevel.ERROR, LogSeverity.FAILURE, LogType.NETWORK, e.Message);
				if(m_Socket != null)
					m_Socket.Close();
				m_Socket = null;
				m_bListening = false;
			}
		}

		/// <summary>
		/// Stops accepting and closes every live transport.
		/// </summary>
		public void Stop()
		{
			Socket listenSocket = m_Socket;
			m_Socket = null;
			m_bListening = false;
			if(listenSocket != null)
				listenSocket.Close();

			foreach(BaseTransport transport in _CopyTransports())
				transport.Close(false);

			lock(m_lstTransports)
				m_lstTransports.Clear();
		}

		public void OnHeartbeat()
		{
			foreach(BaseTransport transport in _CopyTransports())
				transport.OnHeartbeat();
		}

		public void AddTransport(BaseTransport transport)
		{
			lock(m_lstTransports)
				m_lstTransports.Add(transport);
		}

		public void RemoveTransport(BaseTransport transport)
		{
			lock(m_lstTransports)
				m_lstTransports.Remove(transport);
		}

		public static void CloseSocket(Socket socket)
		{
			try
			{
				socket.Shutdown(SocketShutdown.Both);
			}
			catch(Exception)
			{
				// The peer may have gone already.
			}
			socket.Close();
		}

		/// <summary>
		/// The host of that name, or the listener's own host when no name was given.
		/// </summary>
		public Host GetHostFromCache(string strHostName)
		{
			if(strHostName == null)
				return DefaultHost;

			return UtilAPI.Core.GetHost(strHostName);
		}

		/// <summary>
		/// Reads the host keys from their PEM files once; a key whose file is not set or does not
		/// load stays null.
		/// </summary>
		public void LoadHostKeys()
		{
			lock(this)
			{
				if(m_DSAHostKey == null)
					m_DSAHostKey = _LoadKey(DSAHostKeyFile);
				if(m_RSAHostKey == null)
					m_RSAHostKey = _LoadKey(RSAHostKeyFile);
			}
		}

		private AsymmetricKey _LoadKey(string strFile)
		{
			if(strFile == null || strFile.Length == 0)
				return null;

			AsymmetricKey key = new AsymmetricKey();
			if(key.LoadPrivateKey(strFile))
				return key;

			Log(LogLevel.ERROR, LogSeverity.FAILURE, LogType.FILE, "Error.NoHostKey");
			return null;
		}

		private void _OnAccept(IAsyncResult ar)
		{
			Socket listenSocket = (Socket)ar.AsyncState;
			Socket socket;
			try
			{
				socket = listenSocket.EndAccept(ar);
			}
			catch(Exception)
			{
				// The listening socket was closed by Stop.
				return;
			}

			try
			{
				listenSocket.BeginAccept(new AsyncCallback(_OnAccept), listenSocket);
			}
			catch(Exception e)
			{
				Log(LogLevel.ERROR, LogSeverity.FAILURE, LogType.NETWORK, e.Message);
			}

			new WMIProvider().IncConnectionAttempts();

			// Each connection runs its own transport with a session on the listener's host.
			SSHServerAPI.Transport.Core core = new SSHServerAPI.Transport.Core();
			ServerSession session = new ServerSession(this, core, socket, DefaultHost);
			core.Start(session, socket);
		}

		private ArrayList _CopyTransports()
		{
			lock(m_lstTransports)
				return (ArrayList)m_lstTransports.Clone();
		}

		private void Log(LogLevel level, LogSeverity severity, LogType type, string msgID, params object[] args)
		{
			UtilAPI.Core.Log(level, severity, type, "SSH", 0, msgID, args);
		}
	}
}
