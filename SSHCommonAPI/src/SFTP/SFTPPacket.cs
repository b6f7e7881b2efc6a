/*
 * Lays out an SFTP packet in a 30000-byte buffer: a big-endian length at offset 0, the type byte
 * at 4 and a big-endian request id at 5, with writing left at offset 5.
 */
using System;

namespace SSHCommonAPI.SFTP
{
	public class SFTPPacket : SSH2PacketBase
	{
		public SFTPPacket(PacketType pType)
		{
			m_Buf = new SSH2BufferStream (30000);
			m_Buf.Position = 5;
			SFTPPacketType = pType;
		}

		public PacketType SFTPPacketType
		{
			get
			{
				return (PacketType)GetByte(4);
			}
			set
			{
				SetByte(4, (int)value);
			}
		}

		public UInt32 SFTPPacketLength
		{
			get
			{
				return GetUInt(0, true);
			}
			set
			{
				SetUInt(0, value);
			}
		}

		public int RequestID
		{
			get
			{
				return GetInt(5);
			}

			set
			{
				SetInt(5, value);
			}
		}
	}
}
