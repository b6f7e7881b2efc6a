using System;

namespace UtilAPI
{
	/// <summary>
	/// A user's stored public key, as the text of an RFC 4716 or PEM public key file.
	/// </summary>
	public class Certificate : IDisposable
	{
		private byte[] m_Data;

		internal Certificate(byte[] data)
		{
			m_Data = data;
		}

		public byte[] GetCertificate()
		{
			return m_Data;
		}

		public void Dispose()
		{
		}
	}
}
