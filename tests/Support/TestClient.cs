/*
 * Drives the client side of an SSH-2 connection over a real socket for the tests. SendVersion
 * comes first, storing the server's line that KeyExchange hashes. KeyExchange negotiates one
 * algorithm of each kind and replaces the cipher, MAC and compression state that Send and Receive
 * share. Until the first exchange both MACs are null, so none is sent or checked. Send and Receive
 * each keep their own sequence number, which enters every MAC. The first exchange hash stays the
 * session id for all later key derivations.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHCommonAPI.Transport.Kex;
using UtilAPI;

namespace Tests
{
	/// <summary>
	/// The client side of an SSH-2 transport for the tests, made of SSHCommonAPI's and UtilAPI's
	/// client-side calls: version exchange, key exchange, then packets encrypted, MACed and
	/// compressed as negotiated.
	/// </summary>
	public class TestClient : IDisposable
	{
		/// <summary>
		/// Hashed as the client's version in every exchange hash, so SendVersion must be given this
		/// line for both sides to compute the same keys.
		/// </summary>
		public const string Version = "SSH-2.0-TestClient";
		public readonly Socket Socket;
		public string ServerVersion;
		private SymmetricTransform m_Enc = new SymmetricTransform(), m_Dec = new SymmetricTransform();
		/// <summary>
		/// Null until the first KeyExchange; Send and Receive test for null to decide whether a MAC
		/// is added or checked.
		/// </summary>
		private HMACTransform m_MacOut, m_MacIn;
		private ZLibStream m_CompOut, m_CompIn;
		private SSH2BufferStream m_In = new SSH2BufferStream();
		/// <summary>
		/// Incremented for every packet in its direction, including those sent before any keys;
		/// each enters that direction's MAC. m_nMacSize is the length of an incoming MAC to read.
		/// </summary>
		private int m_nSeqOut, m_nSeqIn, m_nMacSize;
		/// <summary>
		/// Set from the first exchange hash only and kept across re-keys, since every later key
		/// derivation needs it.
		/// </summary>
		private byte[] m_SessionID;

		public TestClient(int nPort)
		{
			Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// A silent server fails a test with an exception after ten seconds instead of hanging
			// it.
			Socket.ReceiveTimeout = 10000;
			Socket.Connect(IPAddress.Loopback, nPort);
		}

		public void Dispose()
		{
			Socket.Close();
		}

		public void SendVersion(string strLine)
		{
			Socket.Send(Encoding.ASCII.GetBytes(strLine));
			StringBuilder sb = new StringBuilder();
			byte[] b = new byte[1];
			// One byte at a time, so that no byte of the server's first packet is consumed; a
			// closed socket also ends the loop.
			while(Socket.Receive(b) == 1 && b[0] != '\n')
				sb.Append((char)b[0]);
			ServerVersion = sb.ToString().TrimEnd('\r');
		}

		/// <summary>
		/// The whole key exchange with one algorithm of each kind; serverKexInit is the server's
		/// KEXINIT when it came first (a re-key it started).
		/// </summary>
		public void KeyExchange(string strKex, string strHostKey, string strCipher, string strMac, string strComp, byte[] serverKexInit)
		{
			string[] none = new string[0];
			PacketOut init = new PacketOut();
			init.BuildKexInit(new string[] { strKex }, new string[] { strHostKey }, new string[] { strCipher }, new string[] { strCipher },
				new string[] { strMac }, new string[] { strMac }, new string[] { strComp }, new string[] { strComp }, none, none, false);
			// I_C must be the exact KEXINIT payload, as it is hashed into H, so it is copied
			// before Send finalizes the packet.
			byte[] I_C = init.Payload.ToArray();
			Send(init);
			// In a re-key the server started, the caller has already read the server's KEXINIT, so
			// it is used instead of reading another packet.
			byte[] I_S = serverKexInit != null ? serverKexInit : Receive();
			Expect(I_S, PacketType.SSH_MSG_KEX_INIT);

			DHUtil dh = new DHUtil();
			dh.InitForServer(strKex);
			PacketOut dhInit = new PacketOut();
			dhInit.BuildKexDHInit(dh.GetPubKey());
			Send(dhInit);

			SSH2BufferStream reply = Stream(Expect(Receive(), PacketType.SSH_MSG_KEXDH_REPLY));
			SSH2BufferStream blob = new SSH2BufferStream();
			// The host key blob is copied into its own stream to be hashed as K_S.
			blob.WriteBytes(reply.ReadPrefixedByteString());
			BigNum f = reply.ReadBigNum(), secret = new BigNum();
			secret.FromBin(dh.ComputeKey(f));
			ExchangeHash hash = new ExchangeHash();
			hash.ComputeClient("sha1", Version, ServerVersion, I_C, I_S, blob, dh.GetPubKey(), f, secret, null, null);
			if(m_SessionID == null)
				m_SessionID = hash.Hash;

			// The server's NEWKEYS is read before this side's is sent. The new transforms are set
			// only after both, so NEWKEYS itself still goes out under the old keys.
			Expect(Receive(), PacketType.SSH_MSG_NEWKEYS);
			PacketOut newKeys = new PacketOut();
			newKeys.BuildNewKeys();
			Send(newKeys);

			// Letters follow RFC 4253 7.2: A and B are the IVs and C and D the cipher keys, each
			// pair client-to-server then server-to-client. E and F are the MAC keys in the same
			// order, so the encryptor takes A, C and E and the decryptor B, D and F.
			byte[] K = secret.ToMPI();
			m_Enc = new SymmetricTransform();
			m_Enc.Init(true, strCipher, Key(K, hash.Hash, 'C', Utils.GetCipherKeyLength(strCipher)), Key(K, hash.Hash, 'A', Utils.GetCipherIVLength(strCipher)));
			m_Dec = new SymmetricTransform();
			m_Dec.Init(false, strCipher, Key(K, hash.Hash, 'D', Utils.GetCipherKeyLength(strCipher)), Key(K, hash.Hash, 'B', Utils.GetCipherIVLength(strCipher)));
			m_MacOut = new HMACTransform();
			m_MacOut.Init(strMac, Key(K, hash.Hash, 'E', Utils.GetHMACKeyLength(strMac)));
			m_nMacSize = Utils.GetHMACSize(strMac);
			m_MacIn = new HMACTransform();
			m_MacIn.Init(strMac, Key(K, hash.Hash, 'F', Utils.GetHMACKeyLength(strMac)));
			// The incoming stream inflates into m_In, which Receive empties before each packet.
			m_CompOut = strComp == "none" ? null : new ZLibStream(true, null, 9);
			m_CompIn = strComp == "none" ? null : new ZLibStream(false, m_In, 0);
		}

		// Key material as RFC 4253 7.2 derives it: HASH(K || H || X || session_id), extended.
		private byte[] Key(byte[] K, byte[] H, char X, int nLength)
		{
			MemoryStream key = new MemoryStream();
			// For 32 bytes with sha1: the first block is SHA1(K||H||X||session_id), 20 bytes. The
			// second is SHA1(K||H||those 20 bytes), giving 40, of which the first 32 are returned.
			while(key.Length < nLength)
			{
				Hash hash = new Hash();
				hash.Init("sha1");
				hash.Update(K, 0, K.Length);
				hash.Update(H, 0, H.Length);
				if(key.Length == 0)
				{
					hash.Update(new byte[] { (byte)X }, 0, 1);
					hash.Update(m_SessionID, 0, m_SessionID.Length);
				}
				else
					hash.Update(key.ToArray(), 0, (int)key.Length);
				byte[] block = hash.Final();
				key.Write(block, 0, block.Length);
			}
			byte[] result = new byte[nLength];
			Array.Copy(key.ToArray(), result, nLength);
			return result;
		}

		/// <summary>
		/// Sends a packet; bBadMac spoils its MAC.
		/// </summary>
		public void Send(PacketOut packet, bool bBadMac = false)
		{
			// Padding is to the cipher block size but at least 8 bytes; m_CompOut is null unless
			// compression was negotiated.
			packet.FinalizePacket(Math.Max(m_Enc.GetBlockSize(), 8), m_CompOut);
			MemoryStream clear = new MemoryStream();
			clear.Write(packet.Header.ToArray(), 0, (int)packet.Header.Length);
			clear.Write(packet.Payload.ToArray(), 0, (int)packet.Payload.Length);
			clear.Write(packet.Padding.ToArray(), 0, (int)packet.Padding.Length);
			// The padded packet is encrypted in one call, and the MAC below is taken over the
			// clear bytes, not the ciphertext.
			byte[] data = clear.ToArray(), wire = new byte[data.Length];
			m_Enc.TransformBlock(data, 0, data.Length, wire, 0);
			Socket.Send(wire);
			if(m_MacOut != null)
			{
				byte[] mac = Mac(m_MacOut, m_nSeqOut, data);
				// Flipping one bit makes the server's check fail while the packet itself stays
				// well formed.
				if(bBadMac)
					mac[0] ^= 1;
				Socket.Send(mac);
			}
			// Counted even when no MAC is sent, since the numbering starts with the connection's
			// first packet.
			m_nSeqOut++;
		}

		public void Send(PacketType type, params object[] fields)
		{
			PacketOut packet = new PacketOut(type);
			SSH2BufferStream fill = LoopbackSession.Packet(type, fields);
			// LoopbackSession.Packet writes length, padding length and type (6 bytes), then the
			// fields, then 4 zero bytes. Skipping the first 6 and the last 4 leaves only the
			// fields.
			packet.Payload.Write(fill.ToArray(), 6, (int)fill.Length - 10);
			Send(packet);
		}

		private static byte[] Mac(HMACTransform mac, int nSeq, byte[] data)
		{
			// The sequence number goes in as 4 big-endian bytes ahead of the clear packet.
			mac.Update(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(nSeq)), 0, 4);
			mac.Update(data, 0, data.Length);
			return mac.Final();
		}

		/// <summary>
		/// The next packet's payload, decrypted, checked and inflated.
		/// </summary>
		public byte[] Receive()
		{
			// The first block alone is decrypted to learn the length. With aes and a length of 28,
			// the remaining 32 - 16 = 16 bytes are read next.
			int nBlock = Math.Max(m_Dec.GetBlockSize(), 8);
			byte[] first = Decrypt(Read(nBlock));
			int nLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(first, 0));
			byte[] data = new byte[nLength + 4];
			Array.Copy(first, data, nBlock);
			Array.Copy(Decrypt(Read(data.Length - nBlock)), 0, data, nBlock, data.Length - nBlock);
			// Base64 text is compared only to compare the two byte arrays by content.
			if(m_MacIn != null && Convert.ToBase64String(Read(m_nMacSize)) != Convert.ToBase64String(Mac(m_MacIn, m_nSeqIn, data)))
				throw new InvalidDataException("MAC mismatch");
			m_nSeqIn++;

			// The length covers the padding-length byte, payload and padding: a length of 28 with
			// 10 padding bytes gives 17 payload bytes from offset 5.
			int nPayload = nLength - data[4] - 1;
			if(m_CompIn == null)
			{
				byte[] payload = new byte[nPayload];
				Array.Copy(data, 5, payload, 0, nPayload);
				return payload;
			}
			// m_In receives the inflated bytes and is emptied so that only this packet's payload
			// is returned.
			m_In.SetLength(0);
			m_CompIn.DecompressedLength = 0;
			m_CompIn.Write(data, 5, nPayload);
			return m_In.ToArray();
		}

		private byte[] Decrypt(byte[] data)
		{
			byte[] clear = new byte[data.Length];
			m_Dec.TransformBlock(data, 0, data.Length, clear, 0);
			return clear;
		}

		private byte[] Read(int nLength)
		{
			return LoopbackSession.ReadBytes(Socket, nLength);
		}

		public static byte[] Expect(byte[] payload, PacketType type)
		{
			if(payload[0] != (byte)type)
				throw new InvalidDataException("Expected " + type + ", got " + (PacketType)payload[0]);
			return payload;
		}

		/// <summary>
		/// A payload as a stream positioned after its type.
		/// </summary>
		public static SSH2BufferStream Stream(byte[] payload)
		{
			SSH2BufferStream stream = new SSH2BufferStream();
			stream.Write(payload, 0, payload.Length);
			stream.Position = 1;
			return stream;
		}

		/// <summary>
		/// The reason code and text of a DISCONNECT.
		/// </summary>
		public static string Disconnect(byte[] payload)
		{
			SSH2BufferStream stream = Stream(Expect(payload, PacketType.SSH_MSG_DISCONNECT));
			// Code and text are joined by a space, the form the tests compare against, such as 5
			// followed by the MAC mismatch message.
			return stream.ReadUInt32(true) + " " + stream.ReadPrefixedString();
		}
	}
}
