/*
 * Tests session channels after login through the session's real packet dispatch. It checks that
 * channels open only after login, window accounting, EOF and close, and closing by the heartbeat.
 * Open sends CHANNEL_OPEN and checks the confirmation. It then finds the server's Channel object
 * in the dispatcher's private list by reflection, so tests can read its windows and idle time.
 * Upload starts an scp transfer so that channel data has somewhere to go.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHServerAPI.Transport;
using Xunit;

namespace Tests
{
	// Channels after login, driven through the real PacketDispatch as Core hands it the packets.
	public class ChannelTests
	{
		// Opens a session channel with the client's id 7; returns the server's id and the channel.
		private static uint Open(LoopbackSession s, uint nWindow, out Channel channel)
		{
			// Client id 7, the given window and a 32768-byte maximum packet. The server answers
			// with id 7, its own id, a 300000-byte window and a 30000-byte maximum packet.
			s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_OPEN, "session", 7u, nWindow, 32768u));
			SSH2BufferStream confirm = s.ReadPacket(PacketType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION);
			Assert.Equal(7u, confirm.ReadUInt32(true));
			uint nId = confirm.ReadUInt32(true);
			Assert.Equal(300000u, confirm.ReadUInt32(true));
			Assert.Equal(30000u, confirm.ReadUInt32(true));
			ArrayList channels = (ArrayList)typeof(PacketDispatch).GetField("m_lstChannel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(s.Dispatch);
			channel = channels.Cast<Channel>().Single(c => c.LocalId == nId);
			return nId;
		}

		// An scp upload on the channel gives it a subsystem that takes its data.
		private static void Upload(LoopbackSession s, uint nId, string strFile)
		{
			// The upload goes under /alice. The server answers the exec with one data packet,
			// which is read so the next reply lines up.
			s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_REQUEST, nId, "exec", false, "scp -t /alice/" + strFile));
			s.ReadPacket(PacketType.SSH_MSG_CHANNEL_DATA);
		}

		private static void Closed(LoopbackSession s)
		{
			// The close is addressed by the client's id 7.
			Assert.Equal(7u, s.ReadPacket(PacketType.SSH_MSG_CHANNEL_CLOSE).ReadUInt32(true));
		}

		private static string LogText(LoopbackSession s)
		{
			// Sharing ReadWrite lets the log be read while the server still holds it open for
			// writing.
			using(StreamReader reader = new StreamReader(new FileStream(Path.Combine(s.Folder, "sshserver.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		[Fact]
		public void ASessionChannelOpensOnlyAfterLogin()
		{
			using(LoopbackSession s = new LoopbackSession(null))
			{
				s.KeysExchanged();
				// Before login, an open ends the connection with ProtocolError.
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_OPEN, "session", 7u, 1000u, 32768u));
				Assert.Equal((uint)DisconnectCode.ProtocolError, s.ReadPacket(PacketType.SSH_MSG_DISCONNECT).ReadUInt32(true));
			}
			using(LoopbackSession s = new LoopbackSession("alice"))
			{
				s.KeysExchanged();
				Channel channel;
				Open(s, 1000, out channel);
				// The 1000-byte window the client gave is reported as 981, 19 less.
				Assert.Equal(981u, channel.ClientWindowSize);
			}
		}

		[Fact]
		public void WindowAdjustDataEofAndClose()
		{
			using(LoopbackSession s = new LoopbackSession("alice"))
			{
				s.KeysExchanged();
				Channel channel;
				uint nId = Open(s, 1000, out channel);
				// The adjust adds to the window: 981 + 500 = 1481.
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST, nId, 500u));
				Assert.Equal(1481u, channel.ClientWindowSize);
				// Adding uint.MaxValue stops at uint.MaxValue instead of wrapping.
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST, nId, uint.MaxValue));
				Assert.Equal(uint.MaxValue, channel.ClientWindowSize);

				// Below a third of its window the server tops it up again.
				Upload(s, nId, "w.bin");
				// The header line is 19 bytes. With 200000 bytes of data, the server's window
				// falls from 300000 to 99981, under a third (100000). The server therefore adds
				// 200019 to bring it back to 300000.
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_DATA, nId, Encoding.ASCII.GetBytes("C0644 250000 w.bin\n")));
				s.ReadPacket(PacketType.SSH_MSG_CHANNEL_DATA);
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_DATA, nId, new byte[200000]));
				SSH2BufferStream adjust = s.ReadPacket(PacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST);
				Assert.Equal(7u, adjust.ReadUInt32(true));
				Assert.Equal(200019u, adjust.ReadUInt32(true));
				Assert.Equal(300000u, channel.ServerWindowSize);

				// The server answers an EOF by closing the channel.
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_EOF, nId));
				Closed(s);
				nId = Open(s, 1000, out channel);
				uint nOther = Open(s, 1000, out channel);
				// With two channels open, each close is answered on its own, and only after both
				// is the list empty.
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_CLOSE, nId));
				Closed(s);
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_CLOSE, nOther));
				Closed(s);
				Assert.True(s.Dispatch.NoChannels);
			}
		}

		[Fact]
		public void TheHeartbeatClosesTerminatedAndIdleChannels()
		{
			using(LoopbackSession s = new LoopbackSession("alice"))
			{
				s.KeysExchanged();
				Channel channel;
				uint nId = Open(s, 1 << 20, out channel);
				Upload(s, nId, "t.bin");
				// An administrator marks the session in the list; its check is due.
				string strSession = Directory.GetFiles(Path.Combine(s.Folder, "sessions"), "*.session").Single();
				File.Create(Path.ChangeExtension(strSession, ".terminate")).Close();
				// An idle time 16 seconds back lets this heartbeat act on the terminate mark. It
				// closes the channel and logs Info.SessionKilled with its id.
				channel.LastUpdateForIdleTime = DateTime.Now.AddSeconds(-16);
				s.Core.OnHeartbeat();
				Closed(s);
				Assert.Contains(UtilAPI.Core.FormatString(UtilAPI.Core.GetString("Info.SessionKilled"), nId), LogText(s));
				// The unfinished upload's file is closed.
				File.WriteAllText(Path.Combine(s.Session.Host.TopDir, "alice", "t.bin"), "");

				nId = Open(s, 1 << 20, out channel);
				// With a timeout of 1, the first heartbeat keeps the new channel. After 1.1
				// seconds asleep, the next closes it and logs Warn.ChannelClosed.
				s.Listener.NetworkTimeout = 1;
				s.Core.OnHeartbeat();
				Assert.False(s.Dispatch.NoChannels);
				Thread.Sleep(1100);
				s.Core.OnHeartbeat();
				Closed(s);
				Assert.Contains(UtilAPI.Core.FormatString(UtilAPI.Core.GetString("Warn.ChannelClosed"), nId), LogText(s));
			}
		}
	}
}
