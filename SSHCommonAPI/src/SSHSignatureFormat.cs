/*
 * Reads an SSH signature as a key type name followed by a length-prefixed blob, left-padding the
 * blob with zero bytes to a multiple of 8.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;

namespace SSHCommonAPI
{
	public struct SSHSignatureFormat
	{
		private string m_KeyID;
		private byte[] m_SigBlob;

		public string KeyID
		{
			get
			{
				return m_KeyID;
			}
		}

		public byte[] SignatureBlob
		{
			get
			{
				return m_SigBlob;
			}
		}

		public bool IsWellFormed
		{
			get
			{
				return m_KeyID != null && m_KeyID.Length > 0 &&
					m_SigBlob != null && m_SigBlob.Length > 0 && 
					m_SigBlob.Length % 8 == 0;
			}
		}

		public void Parse(SSH2BufferStream bufStream)
		{
			try
			{
				m_KeyID = bufStream.ReadPrefixedString();
				int nLen = bufStream.ReadInt32(true);
				// ReadBytes caps the count at the bytes left.
				m_SigBlob = bufStream.ReadBytes(nLen);

				if(m_SigBlob.Length % 8 != 0)
				{
					// Pad at the beginning if the length is not a multiple of 8.
					byte[] pad = new byte[((m_SigBlob.Length/8)+1)*8];
					
					// A 20-byte blob becomes 24 bytes, with the data copied at offset 4.
					Array.Copy(m_SigBlob, 0, pad, pad.Length - m_SigBlob.Length, m_SigBlob.Length);

					m_SigBlob = pad;
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(exc);
			}
		}
	}
}
