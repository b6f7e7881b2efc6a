/*
 * Reads an incoming SSH transport packet from the shared buffer. The layout is a big-endian packet
 * length at offset 0, the padding length at 4, and the message type at 5, which also begins the
 * payload. Each Parse method moves to just after the type byte and throws if the type doesn't
 * match. It then reads that message's fields in wire order.
 */
using System;

namespace SSHCommonAPI.Transport
{
	public class PacketIn : SSH2PacketBase
	{
		public int PacketLength
		{
			get
			{
				return (int)GetUInt(0, true);
			}
		}

		public int PaddingLength
		{
			get
			{
				return GetByte(4);
			}
		}

		public int PayloadLength
		{
			get
			{
				// The packet length covers the padding-length byte, payload and padding: a length
				// of 28 with 10 padding bytes leaves 17 payload bytes, type byte included.
				return PacketLength - PaddingLength - 1;
			}
		}

		public SSHCommonAPI.Transport.PacketType PacketType
		{
			get
			{
				return (SSHCommonAPI.Transport.PacketType)GetByte(5);
			}
			set
			{
				SetByte(5, (int)value);
			}
		}

		public long PayloadIndex
		{
			get
			{
				return 5;
			}
		}

		/// <summary>
		/// Copies the payload, type byte first, without moving Position; a buffer too short for the
		/// stated length gives an empty array.
		/// </summary>
		public byte[] GetPayload()
		{
			if( m_Buf.Length < 5 || m_Buf.Length - 5 < PayloadLength )
				return new byte[0];

			long Save = m_Buf.Position;

			byte[] Payload = new byte[PayloadLength];
			m_Buf.Position = 5;
			m_Buf.Read(Payload, 0, PayloadLength);
			m_Buf.Position = Save;
			return Payload;
		}

		public void PrepareForPayloadProcessing()
		{
			Init();
			// Offset 6 is the first byte after the message type.
			Buffer.Position = 6;
		}

		public void ParseKexInit(ref UtilAPI.StringSet KexAlgos, ref UtilAPI.StringSet HostKeyAlgos,
			ref UtilAPI.StringSet EncAlgosCS, ref UtilAPI.StringSet EncAlgosSC,
			ref UtilAPI.StringSet MACAlgosCS, ref UtilAPI.StringSet MACAlgosSC,
			ref UtilAPI.StringSet CompAlgosCS, ref UtilAPI.StringSet CompAlgosSC,
			ref UtilAPI.StringSet LangCS, ref UtilAPI.StringSet LangSC,
			ref bool bFirstKexFollows, out Byte[] Cookie)
		{
			PrepareForPayloadProcessing();
			if(PacketType != SSHCommonAPI.Transport.PacketType.SSH_MSG_KEX_INIT)
				throw new Exception("ParseKexInit error!");

			// The message holds a 16-byte cookie, then ten comma-separated name lists, a boolean
			// and a reserved uint32; each list is passed to Append on the set the caller supplies.
			Cookie = new byte[16];

			Buffer.Read(Cookie, 0, 16);
			KexAlgos.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			HostKeyAlgos.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			EncAlgosCS.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			EncAlgosSC.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			MACAlgosCS.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			MACAlgosSC.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			CompAlgosCS.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			CompAlgosSC.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			LangCS.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			LangSC.Append(Buffer.ReadPrefixedString().Split(new char[] { ',' } ));
			bFirstKexFollows = Buffer.ReadBool();
			Buffer.ReadUInt32(true); // skip the reserved bytes.
		}

		public void ParseKexDHInit(ref UtilAPI.BigNum ClientDHPub)
		{
			PrepareForPayloadProcessing();
			if(PacketType != SSHCommonAPI.Transport.PacketType.SSH_MSG_KEXDH_INIT)
				throw new Exception("ParseKexDHInit error!");

			ClientDHPub = Buffer.ReadBigNum();
		}

		public void ParseKexDHReply(out UtilAPI.AsymmetricKey HostKey, out UtilAPI.BigNum ServerPubKey, out byte[] SigBlob)
		{
			PrepareForPayloadProcessing();
			if(PacketType != SSHCommonAPI.Transport.PacketType.SSH_MSG_KEXDH_REPLY)
				throw new Exception("ParseKexDHReply error!");

			// Reads the host key blob first (only DSS is accepted, others throw), then the
			// server's DH value, then the signature blob.
			HostKey = Buffer.ReadPublicKeyBlob();
			ServerPubKey = Buffer.ReadBigNum();
			SigBlob = Buffer.ReadPrefixedByteString();
		}

		public void ParseKexNewKeys()
		{
			PrepareForPayloadProcessing();
			if(PacketType != SSHCommonAPI.Transport.PacketType.SSH_MSG_NEWKEYS)
				throw new Exception("ParseKexNewKeys error!");
		}

		public void ParseServiceRequest(out string strServiceName)
		{
			PrepareForPayloadProcessing();
			if(PacketType != SSHCommonAPI.Transport.PacketType.SSH_MSG_SERVICE_REQUEST)
				throw new Exception("ParseServiceRequest error!");

			strServiceName = Buffer.ReadPrefixedString();
		}

		public void ParseAuthRequest()
		{
			PrepareForPayloadProcessing();
			// Only checks the type; Position is left at 6 for the caller to read the request's
			// fields.
			if(PacketType != SSHCommonAPI.Transport.PacketType.SSH_MSG_USERAUTH_REQUEST)
				throw new Exception("ParseAuthRequest error!");
		}
	}
}
