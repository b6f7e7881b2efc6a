/*
 * Builds an outgoing SSH transport packet as three separate streams: a 5-byte header, the payload
 * and random padding. A Build method, or the type constructor, writes the message type and fields
 * into the payload. FinalizePacket then compresses the payload if asked, sizes and fills the
 * padding, and writes the header. It must therefore run once and last, and NoMACLength and Padding
 * are only usable after it.
 */
using System;

namespace SSHCommonAPI.Transport
{
	public class PacketOut
	{
		private SSH2BufferStream m_Padding;
		private SSH2BufferStream m_Header = new SSH2BufferStream(5);
		private SSH2BufferStream m_Payload = new SSH2BufferStream();
		/// <summary>
		/// m_Rand only picks how many extra padding blocks to add; the padding bytes and the
		/// KEXINIT cookie come from m_SecureRand.
		/// </summary>
		private	System.Random	m_Rand = new Random();
		private System.Security.Cryptography.RandomNumberGenerator m_SecureRand = System.Security.Cryptography.RandomNumberGenerator.Create();

		public PacketOut()
		{
		}

		/// <summary>
		/// Build methods write their own type byte, so they pair with the parameterless
		/// constructor.
		/// </summary>
		public PacketOut(PacketType pType)
		{
			// The packet type always goes at the beginning of the stream.
			m_Payload.WriteByte((byte)pType);
		}

		public SSH2BufferStream Header
		{
			get
			{
				return m_Header;
			}
		}

		public SSH2BufferStream Payload
		{
			get
			{
				return m_Payload;
			}
			set
			{
				m_Payload = value;
			}
		}

		public SSH2BufferStream Padding
		{
			get
			{
				return m_Padding;
			}
		}

		public long NoMACLength
		{
			get
			{
				return m_Header.Length + m_Payload.Length + m_Padding.Length;
			}
		}

		public void FinalizePacket(int	nBlockSize, UtilAPI.ZLibStream	CompressionStream)
		{
			UInt32 nPacketLength		= 0;
			UInt32 nUnencPacketLength	= 0;
			int nPadding				= 0;

			// Compress packet if compression is on...
			if(CompressionStream != null)
			{
				SSH2BufferStream Compressed = new SSH2BufferStream();
				CompressionStream.IOStream = Compressed;
				CompressionStream.Write(Payload.GetBuffer(), 0, (int)Payload.Length);

				// Everything after this point, including the padding size, works on the compressed
				// bytes.
				m_Payload = Compressed;
				CompressionStream.IOStream = null;
			}

			// Get length of whole packet. The header doesn't count (this is an SSH-2 thing).
			nUnencPacketLength = (UInt32)Payload.Length;
			// A block size of 0 is treated as 8.
			if(nBlockSize == 0)
				nBlockSize = 8;
			// Padding brings the length field, padding byte and payload up to a block multiple,
			// then adds 1 to 10 more whole blocks. With block size 8 and a 17-byte payload, 8 - 22
			// % 8 = 2, plus 8 to 80, gives 10 to 82 bytes. An aligned payload still gets a full
			// block here, so padding is never 0.
			nPadding = nBlockSize - ((int)nUnencPacketLength + 5) % nBlockSize;
			nPadding += (nBlockSize) * (1 + m_Rand.Next(10));
			m_Padding = new SSH2BufferStream(nPadding);
			Padding.SetLength(nPadding);
			
			// GetBuffer is exactly nPadding bytes here, since the stream was created with that
			// capacity.
			m_SecureRand.GetBytes(Padding.GetBuffer());

			// The length field counts the padding-length byte, payload and padding, but not
			// itself: 17 + 10 + 1 = 28.
			nPacketLength = (UInt32)(nUnencPacketLength + nPadding + 1);
			Header.WriteUInt32(nPacketLength, true);
			Header.WriteByte((byte)nPadding);
		}

		public void WritePacketType(SSHCommonAPI.Transport.PacketType Type)
		{
			Payload.WriteByte((byte)Type);
		}

		public void BuildKexInit(string[] KexAlgos, string[] HostKeyAlgos, string[] EncAlgosCS, string[] EncAlgosSC,
			string[] MACAlgosCS, string[] MACAlgosSC, string[] CompAlgosCS, string[] CompAlgosSC,
			string[] LangCS, string[] LangSC, bool bFirstKexFollows)
		{
			WritePacketType(SSHCommonAPI.Transport.PacketType.SSH_MSG_KEX_INIT);
			
			// cookie
			byte[] Cookie = new byte[16];
			m_SecureRand.GetBytes(Cookie);

			Payload.Write(Cookie, 0, 16);

			// first algorithm list
			Payload.WritePrefixedString(string.Join(",", KexAlgos));
			Payload.WritePrefixedString(string.Join(",", HostKeyAlgos));
			Payload.WritePrefixedString(string.Join(",", EncAlgosCS));
			Payload.WritePrefixedString(string.Join(",", EncAlgosSC));

			Payload.WritePrefixedString(string.Join(",", MACAlgosCS));
			Payload.WritePrefixedString(string.Join(",", MACAlgosSC));
			Payload.WritePrefixedString(string.Join(",", CompAlgosCS));
			Payload.WritePrefixedString(string.Join(",", CompAlgosSC));

			Payload.WritePrefixedString(string.Join(",", LangCS));
			Payload.WritePrefixedString(string.Join(",", LangSC));
			Payload.WriteBool(bFirstKexFollows);

			// last reserved field.
			Payload.WriteUInt32(0, true);
		}

		public void BuildKexDHInit(UtilAPI.BigNum	PubKey)
		{
			WritePacketType(SSHCommonAPI.Transport.PacketType.SSH_MSG_KEXDH_INIT);
			Payload.WriteMPI(PubKey);
		}

		public void BuildKexDHReply(SSH2BufferStream HostKeyBlob, byte[] ExHashSignature, UtilAPI.BigNum	DHPubKey)
		{
			// Reads the key's type name from the blob's start without moving it, for the signature
			// wrapper.
			string strHostKeyName = HostKeyBlob.GetPrefixedString(0);

			WritePacketType(SSHCommonAPI.Transport.PacketType.SSH_MSG_KEXDH_REPLY);
			// Writes the blob with its length prefix, then the server's DH value, then the
			// signature as a name and blob inside one outer length.
			Payload.WriteStream(HostKeyBlob,true);
			Payload.WriteMPI(DHPubKey);
			Payload.WriteSignature(strHostKeyName, ExHashSignature);
		}

		public void BuildNewKeys()
		{
			WritePacketType(SSHCommonAPI.Transport.PacketType.SSH_MSG_NEWKEYS);
		}

		public void BuildServiceAccept(string strServiceName)
		{
			WritePacketType(SSHCommonAPI.Transport.PacketType.SSH_MSG_SERVICE_ACCEPT);
			Payload.WritePrefixedString(strServiceName);
		}

		public void BuildUserAuthFailure(string strAuthMethods, bool bPartialSuccess)
		{
			WritePacketType(SSHCommonAPI.Transport.PacketType.SSH_MSG_USERAUTH_FAILURE);
			Payload.WritePrefixedString(strAuthMethods);
			Payload.WriteBool(bPartialSuccess);
		}

		public void BuildDisconnect(SSHCommonAPI.Transport.DisconnectCode Reason)
		{
			BuildDisconnect(Reason, string.Empty);
		}

		/// <summary>
		/// Writes the reason code, the message, then an empty language tag.
		/// </summary>
		public void BuildDisconnect(SSHCommonAPI.Transport.DisconnectCode Reason, string msg)
		{
			WritePacketType(SSHCommonAPI.Transport.PacketType.SSH_MSG_DISCONNECT);
			Payload.WriteUInt32((UInt32)Reason,true);
			Payload.WritePrefixedString(msg);
			Payload.WritePrefixedString(string.Empty);
		}
	}
}
