using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHServerAPI;
using SSHServerAPI.Transport;

namespace Tests
{
	/// <summary>
	/// Behind the licence check: the real Core started on a loopback socket pair with its own copy of
	/// the shipped settings (own top folder, the test host keys), and, for a user name, Host and User
	/// set on the session as UserAuthSucceeded sets them. No client version line is sent, so no key
	/// exchange starts and the server's packets arrive in clear on Client.
	/// </summary>
	public class LoopbackSession : IDisposable
	{
		public readonly string Folder;
		public readonly SSHListener Listener;
		public readonly SSHServerAPI.Transport.Core Core;
		public readonly ServerSession Session;
		public readonly Socket Client;

		public LoopbackSession(string strUser) : this(strUser, null)
		{
		}

		/// <summary>
		/// edit may change the settings before they load (its root element is Settings).
		/// </summary>
		public LoopbackSession(string strUser, Action<XmlElement> edit)
		{
			Folder = NewSettings(edit);
			Listener = (SSHListener)UtilAPI.Core.GetListeners(delegate { return new SSHListener(); }, UtilAPI.ServiceType.SFTP)[0];

			Socket server;
			Client = SocketPair(out server);
			Core = new SSHServerAPI.Transport.Core();
			Session = new ServerSession(Listener, Core, server, Listener.DefaultHost);
			Core.Start(Session, server);
			ReadVersionLine();

			if(strUser != null)
			{
				Session.Host = Listener.DefaultHost;
				Session.User = Session.Host.GetUserByName(strUser);
			}
		}

		public void Dispose()
		{
			Core.Close(true);
			Client.Close();
			UtilAPI.Core.Cleanup();
			Environment.SetEnvironmentVariable("SSHSERVER_SETTINGS", null);
			try { Directory.Delete(Folder, true); } catch(IOException) { }
		}

		/// <summary>
		/// A temporary folder with a copy of the shipped settings and the test host keys, loaded by
		/// Core.Init; returns the folder.
		/// </summary>
		public static string NewSettings(Action<XmlElement> edit)
		{
			string strDir = Path.Combine(Path.GetTempPath(), "sshtest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(strDir, "keys"));
			File.Copy(WireFormatTests.DataFile("rsa.pem"), Path.Combine(strDir, "keys", "ssh_host_rsa_key"));
			File.Copy(WireFormatTests.DataFile("dsa.pem"), Path.Combine(strDir, "keys", "ssh_host_dsa_key"));

			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SSHServer.xml"));
			if(edit != null)
				edit(doc.DocumentElement);
			string strSettings = Path.Combine(strDir, "SSHServer.xml");
			doc.Save(strSettings);

			Environment.SetEnvironmentVariable("SSHSERVER_SETTINGS", strSettings);
			UtilAPI.Core.Init(false);
			return strDir;
		}

		/// <summary>
		/// A connected pair on 127.0.0.1: returns the client end, the server end in server.
		/// </summary>
		public static Socket SocketPair(out Socket server)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			client.Connect(listener.LocalEndpoint);
			server = listener.AcceptSocket();
			listener.Stop();
			client.ReceiveTimeout = 10000;
			return client;
		}

		public string ReadVersionLine()
		{
			string strLine = "";
			byte[] b = new byte[1];
			while(Client.Receive(b) == 1 && b[0] != '\n')
				strLine += (char)b[0];
			return strLine.TrimEnd('\r');
		}

		/// <summary>
		/// The payload of the next clear packet from the server (its type is the first byte).
		/// </summary>
		public byte[] ReadPacket()
		{
			byte[] header = ReadBytes(Client, 5);
			int nLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0));
			byte[] rest = ReadBytes(Client, nLength - 1);
			byte[] payload = new byte[nLength - 1 - header[4]];
			Array.Copy(rest, payload, payload.Length);
			return payload;
		}

		/// <summary>
		/// The next packet's payload as a stream positioned after its type, which must be the one
		/// given; window adjusts on the way are passed over unless one is asked for.
		/// </summary>
		public SSH2BufferStream ReadPacket(PacketType type)
		{
			byte[] payload = ReadPacket();
			while(payload[0] == (byte)PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST && type != PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST)
				payload = ReadPacket();
			if(payload[0] != (byte)type)
				throw new InvalidDataException("Expected " + type + ", got " + (PacketType)payload[0]);
			SSH2BufferStream stream = new SSH2BufferStream();
			stream.Write(payload, 0, payload.Length);
			stream.Position = 1;
			return stream;
		}

		/// <summary>
		/// Exactly nLength bytes from the socket.
		/// </summary>
		public static byte[] ReadBytes(Socket socket, int nLength)
		{
			byte[] buf = new byte[nLength];
			for(int n = 0; n < nLength; )
			{
				int nRecv = socket.Receive(buf, n, nLength - n, SocketFlags.None);
				if(nRecv == 0)
					throw new EndOfStreamException();
				n += nRecv;
			}
			return buf;
		}

		/// <summary>
		/// A session channel as PacketDispatch.HandleOpenChannel makes it, put on the dispatcher's
		/// list so that its packets reach it.
		/// </summary>
		public Channel OpenChannel()
		{
			Channel channel = new Channel(Core, 7, "session", 1 << 20, 32768);
			PacketDispatch dispatch = Dispatch;
			Field(dispatch, "m_Core").SetValue(dispatch, Core);
			Field(dispatch, "m_ExecState").SetValue(dispatch, PacketDispatch.ExecState.CHANNEL);
			((System.Collections.ArrayList)Field(dispatch, "m_lstChannel").GetValue(dispatch)).Add(channel);
			return channel;
		}

		public PacketDispatch Dispatch
		{
			get { return (PacketDispatch)Field(Core, "m_Dispatch").GetValue(Core); }
		}

		/// <summary>
		/// A packet laid out as Core hands it on: length, padding length, type, then the fields
		/// (strings, byte arrays as strings, uint, bool, byte), positioned after the type.
		/// </summary>
		public static SSH2BufferStream Packet(PacketType type, params object[] fields)
		{
			SSH2BufferStream packet = new SSH2BufferStream();
			packet.WriteUInt32(0, true);
			packet.WriteByte(4);
			packet.WriteByte((byte)type);
			foreach(object field in fields)
			{
				if(field is string)
					packet.WritePrefixedStringUTF8((string)field);
				else if(field is byte[])
					packet.WritePrefixedString((byte[])field);
				else if(field is uint)
					packet.WriteUInt32((uint)field, true);
				else if(field is bool)
					packet.WriteBool((bool)field);
				else
					packet.WriteByte((byte)field);
			}
			packet.Write(new byte[4], 0, 4);
			packet.Position = 0;
			packet.WriteUInt32((uint)(packet.Length - 4), true);
			packet.Position = 6;
			return packet;
		}

		/// <summary>
		/// Hands a packet to the dispatcher as Core does once it is read and its MAC checked.
		/// </summary>
		public void Process(SSH2BufferStream packet)
		{
			Dispatch.Process(packet, null, null);
		}

		/// <summary>
		/// Channel data as PacketDispatch hands it to Channel.ChannelData: positioned at the length.
		/// </summary>
		public static SSH2BufferStream ChannelData(Channel channel, byte[] data)
		{
			SSH2BufferStream packet = Packet(PacketType.SSH_MSG_CHANNEL_DATA, channel.LocalId, data);
			packet.Position = 10;
			return packet;
		}

		private static FieldInfo Field(object obj, string strName)
		{
			return obj.GetType().GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic);
		}

		/// <summary>
		/// Starts the dispatcher as the client's version line does (its KEXINIT is read) and leaves
		/// it as a finished key exchange does: RUNNING, keys exchanged, a session id set.
		/// </summary>
		public void KeysExchanged()
		{
			Dispatch.Start(Core);
			ReadPacket(PacketType.SSH_MSG_KEX_INIT);
			Field(Dispatch, "m_ExecState").SetValue(Dispatch, PacketDispatch.ExecState.RUNNING);
			Session.KeyExchanged = true;
			Session.ID = new SSHCommonAPI.Transport.Kex.ExchangeHash();
			Session.ID.Hash = Guid.NewGuid().ToByteArray();
		}
	}
}
