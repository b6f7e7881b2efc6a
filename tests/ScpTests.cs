using System;
using System.IO;
using System.Linq;
using System.Text;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHServerAPI.Transport;
using UtilAPI;
using Xunit;

namespace Tests
{
	// SCP behind the licence check: a client speaking the SCP protocol over the real Core and Channel.
	public class ScpTests : IDisposable
	{
		private LoopbackSession m_Session = new LoopbackSession("alice");

		public void Dispose()
		{
			m_Session.Dispose();
		}

		private string Root
		{
			get { return m_Session.Session.Host.TopDir; }
		}

		// Sends an exec request; true when the server answers CHANNEL_SUCCESS.
		private bool Exec(Channel channel, string strCommand)
		{
			channel.ChannelRequest(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_REQUEST, "exec", true, strCommand));
			while(true)
			{
				byte[] payload = m_Session.ReadPacket();
				if(payload[0] == (byte)PacketType.SSH_MSG_CHANNEL_SUCCESS)
					return true;
				if(payload[0] == (byte)PacketType.SSH_MSG_CHANNEL_FAILURE)
					return false;
				m_Pending.Write(payload, 9, payload.Length - 9);
			}
		}

		// Channel data the server sent before its answer to the request.
		private MemoryStream m_Pending = new MemoryStream();

		private void Send(Channel channel, byte[] data)
		{
			m_Session.Process(LoopbackSession.Packet(PacketType.SSH_MSG_CHANNEL_DATA, channel.LocalId, data));
		}

		// Reads channel data until nLength bytes have come (those sent before the request's answer first).
		private byte[] Receive(int nLength)
		{
			while(m_Pending.Length < nLength)
			{
				SSH2BufferStream data = m_Session.ReadPacket(PacketType.SSH_MSG_CHANNEL_DATA);
				data.ReadUInt32(true);
				byte[] bytes = data.ReadPrefixedByteString();
				m_Pending.Write(bytes, 0, bytes.Length);
			}
			byte[] all = m_Pending.ToArray();
			m_Pending = new MemoryStream();
			m_Pending.Write(all, nLength, all.Length - nLength);
			return all.Take(nLength).ToArray();
		}

		[Fact]
		public void AnUploadLandsUnderTheRootAndDownloadsBack()
		{
			byte[] content = new byte[300000];
			new Random(7).NextBytes(content);
			WMIProvider counts = new WMIProvider();
			uint nReceived = counts.FilesReceived, nSent = counts.FilesSent;

			Channel up = m_Session.OpenChannel();
			Assert.True(Exec(up, "scp -t /alice/up.bin"));
			Assert.Equal(new byte[] { 0 }, Receive(1));
			Send(up, Encoding.ASCII.GetBytes("C0644 " + content.Length + " up.bin\n"));
			Assert.Equal(new byte[] { 0 }, Receive(1));
			// scp's closing zero rides in the last data packet.
			byte[] sent = content.Concat(new byte[] { 0 }).ToArray();
			for(int n = 0; n < sent.Length; n += 29000)
				Send(up, sent.Skip(n).Take(29000).ToArray());
			Assert.Equal(new byte[] { 0 }, Receive(1));
			Assert.Equal(content, File.ReadAllBytes(Path.Combine(Root, "alice", "up.bin")));
			Assert.Equal(nReceived + 1, counts.FilesReceived);
			m_Session.ReadPacket(PacketType.SSH_MSG_CHANNEL_CLOSE);

			// -p: the T line comes first.
			foreach(string strCommand in new string[] { "scp -f /alice/up.bin", "scp -p -f up.bin" })
			{
				Channel down = m_Session.OpenChannel();
				Assert.True(Exec(down, strCommand));
				Send(down, new byte[] { 0 });
				if(strCommand.Contains("-p"))
				{
					Assert.Equal("T0 0 0 0\n", Encoding.ASCII.GetString(Receive(9)));
					Send(down, new byte[] { 0 });
				}
				string strLine = "C0700 " + content.Length + " up.bin\n";
				Assert.Equal(strLine, Encoding.ASCII.GetString(Receive(strLine.Length)));
				Send(down, new byte[] { 0 });
				// The data, then the zero that tells it ended well.
				Assert.Equal(content.Concat(new byte[] { 0 }), Receive(content.Length + 1));
				m_Session.ReadPacket(PacketType.SSH_MSG_CHANNEL_CLOSE);
			}
			Assert.Equal(nSent + 2, counts.FilesSent);

			// Into a folder given relative to the home: the C line names the file.
			Channel into = m_Session.OpenChannel();
			Assert.True(Exec(into, "scp -t ."));
			Assert.Equal(new byte[] { 0 }, Receive(1));
			Send(into, Encoding.ASCII.GetBytes("C0644 3 in.txt\n"));
			Assert.Equal(new byte[] { 0 }, Receive(1));
			Send(into, new byte[] { 1, 2, 3, 0 });
			Assert.Equal(new byte[] { 0 }, Receive(1));
			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Root, "alice", "in.txt")));
			Assert.Contains("FileDownloaded", File.ReadAllText(Path.Combine(m_Session.Folder, "notifications.log")));
		}

		[Fact]
		public void APathOutsideTheRootOrAnotherCommandIsRefused()
		{
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(Root), "secret.txt"), "secret");

			Assert.False(Exec(m_Session.OpenChannel(), "scp -f /../secret.txt"));
			Assert.False(Exec(m_Session.OpenChannel(), "scp -t /../up.bin"));
			Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Root), "up.bin")));
			Assert.False(Exec(m_Session.OpenChannel(), "ls /"));
		}
	}
}
