using System;
using System.IO;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using UtilAPI;
using Xunit;

namespace Tests
{
	public class WireFormatTests
	{
		internal static string DataFile(string strName)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", strName);
		}

		// The packet as it goes on the wire (header, payload, padding), read back as the receiver does.
		internal static PacketIn ToPacketIn(PacketOut packet, int nBlockSize, ZLibStream compression = null)
		{
			packet.FinalizePacket(nBlockSize, compression);
			SSH2BufferStream wire = new SSH2BufferStream();
			wire.Write(packet.Header.GetBuffer(), 0, (int)packet.Header.Length);
			wire.Write(packet.Payload.GetBuffer(), 0, (int)packet.Payload.Length);
			wire.Write(packet.Padding.GetBuffer(), 0, (int)packet.Padding.Length);
			PacketIn packetIn = new PacketIn();
			packetIn.Buffer = wire;
			return packetIn;
		}

		[Fact]
		public void FinalizedPacketsReadBackWithTheirLengthsPaddingAndPayload()
		{
			Random rand = new Random(1);
			foreach(int nBlock in new int[] { 8, 16 })
				for(int nLen = 0; nLen < 40; nLen++)
				{
					PacketOut packet = new PacketOut(PacketType.SSH_MSG_IGNORE);
					byte[] data = new byte[nLen];
					rand.NextBytes(data);
					packet.Payload.WriteBytes(data);
					byte[] payload = packet.Payload.ToArray();

					PacketIn packetIn = ToPacketIn(packet, nBlock);
					Assert.Equal(0, packetIn.Buffer.Length % nBlock);
					Assert.Equal(packetIn.Buffer.Length - 4, packetIn.PacketLength);
					Assert.InRange(packetIn.PaddingLength, 4, 255);
					Assert.Equal(payload, packetIn.GetPayload());
					Assert.Equal(PacketType.MSG_IGNORE, packetIn.PacketType);
				}

			// Message and reason numbers as RFC 4250 gives them.
			PacketOut disconnect = new PacketOut();
			disconnect.BuildDisconnect(DisconnectCode.ByApplication, "bye");
			SSH2BufferStream wire = ToPacketIn(disconnect, 8).Buffer;
			wire.Position = 5;
			Assert.Equal(1, wire.ReadByte());
			Assert.Equal(11u, wire.ReadUInt32(true));

			// Core's write stream has no position delegate: setting its position does nothing.
			new DynStream().Position = 0;
		}

		[Fact]
		public void Rfc4716KeyReadsWithSshKeygensFingerprintAndEqualsThePemPublicKey()
		{
			SSHPubKeyFormat key = SSHPubKeyFormat.FromBase64(File.ReadAllBytes(DataFile("rsa.ssh2")));
			Assert.True(key.IsRSAKey);
			// As `ssh-keygen -l -E md5` prints it: the first byte, 0x0d, keeps its zero.
			Assert.Equal("0d:8c:1b:b0:bf:38:4b:d2:76:e3:35:37:e5:eb:95:b9", key.GetFingerprint());
			// A header wrapped over two lines.
			string strWrapped = File.ReadAllText(DataFile("rsa.ssh2")).Replace("1024-bit RSA", "1024-bit \\\nRSA");
			Assert.True(key.IsEqual(SSHPubKeyFormat.FromBase64(System.Text.Encoding.ASCII.GetBytes(strWrapped))));

			AsymmetricKey pem = new AsymmetricKey();
			Assert.True(pem.LoadPubKey(File.ReadAllBytes(DataFile("rsa.pkcs8"))));
			SSHPubKeyFormat fromPem = new SSHPubKeyFormat();
			fromPem.Parse(pem);
			Assert.True(key.IsEqual(fromPem));

			Assert.False(new AsymmetricKey().LoadPubKey(File.ReadAllBytes(DataFile("rsa.ssh2"))));
		}
	}
}
