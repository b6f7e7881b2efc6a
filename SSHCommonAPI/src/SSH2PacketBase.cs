/*
 * Gives packet classes a shared buffer and get/set helpers for fields at fixed offsets. Each
 * helper seeks to Index, reads or writes a big-endian value or a single byte, and restores the
 * caller's Position in a finally block. Because of that, field access never disturbs sequential
 * reading or writing.
 */
using System;

namespace SSHCommonAPI
{
	public class SSH2PacketBase
	{
		protected SSH2BufferStream m_Buf;

		public SSH2BufferStream Buffer
		{
			get
			{
				return m_Buf;
			}
			// Replacing the buffer rewinds it to 0, so the new data is read from its start.
			set
			{
				m_Buf = value;
				if(m_Buf != null)
					m_Buf.Position = 0;
			}
		}

		protected void Init()
		{
			if(m_Buf == null)
				m_Buf = new SSH2BufferStream();
		}

		protected void SetInt(long Index, int Val)
		{
			long nSavePos = m_Buf.Position;

			try
			{
				Init();
				m_Buf.Position = Index;
				
				m_Buf.WriteInt32(Val, true);
			}
			finally
			{
				m_Buf.Position = nSavePos;
			}
		}
		
		protected int GetInt(long Index)
		{
			long nSavePos = m_Buf.Position;

			try
			{
				Init();
				m_Buf.Position = Index;
				
				return m_Buf.ReadInt32(true);
			}
			finally
			{
				m_Buf.Position = nSavePos;
			}
		}

		protected void SetUInt(long Index, UInt32 Val)
		{
			long nSavePos = m_Buf.Position;

			try
			{
				Init();
				m_Buf.Position = Index;
				
				m_Buf.WriteUInt32(Val, true);
			}
			finally
			{
				m_Buf.Position = nSavePos;
			}
		}

		protected UInt32 GetUInt(long Index, bool bNetworkOrder)
		{
			long nSavePos = m_Buf.Position;

			try
			{
				Init();
				m_Buf.Position = Index;
				
				return m_Buf.ReadUInt32(bNetworkOrder);
			}
			finally
			{
				m_Buf.Position = nSavePos;
			}
		}

		protected void SetByte(long Index, int Val)
		{
			long nSavePos = m_Buf.Position;

			try
			{
				Init();
				m_Buf.Position = Index;
				
				// Convert.ToByte throws for values outside 0..255.
				m_Buf.WriteByte(Convert.ToByte(Val));
			}
			finally
			{
				m_Buf.Position = nSavePos;
			}
		}
		
		protected int GetByte(long Index)
		{
			long nSavePos = m_Buf.Position;

			try
			{
				Init();
				m_Buf.Position = Index;
				
				// Returns -1 when Index is at or past the end, as ReadByte does.
				return m_Buf.ReadByte();
			}
			finally
			{
				m_Buf.Position = nSavePos;
			}
		}
	}
}
