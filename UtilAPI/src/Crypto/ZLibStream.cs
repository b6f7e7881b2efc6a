using System;
using System.IO;
using Org.BouncyCastle.Utilities.Zlib;

namespace UtilAPI
{
	/// <summary>
	/// The "zlib" compression of one direction of the transport; its state carries on from packet
	/// to packet. The compressing side deflates each Write into IOStream and flushes it (partial
	/// flush), so the peer can inflate the packet at once; the other side inflates each Write into
	/// IOStream at its position and adds the inflated count to DecompressedLength.
	/// </summary>
	public class ZLibStream
	{
		private ZStream m_Z = new ZStream();
		private bool m_bCompress;
		private bool m_bTransform = true;
		private Stream m_IOStream;
		private int m_nDecompressedLength;
		private byte[] m_Out = new byte[16384];

		public ZLibStream(bool bCompress, Stream IOStream, int nLevel)
		{
			m_bCompress = bCompress;
			m_IOStream = IOStream;
			if(bCompress)
				m_Z.deflateInit(nLevel);
			else
				m_Z.inflateInit();
		}

		public Stream IOStream
		{
			get { return m_IOStream; }
			set { m_IOStream = value; }
		}

		// Bytes inflated since the caller last set it to 0.
		public int DecompressedLength
		{
			get { return m_nDecompressedLength; }
			set { m_nDecompressedLength = value; }
		}

		// With the transform off, Write copies its data to IOStream unchanged.
		public void EnableTransform(bool bEnable)
		{
			m_bTransform = bEnable;
		}

		public void Write(byte[] Buf, int nOffset, int nCount)
		{
			if(!m_bTransform)
			{
				m_IOStream.Write(Buf, nOffset, nCount);
				return;
			}

			// The input is copied first: the reading side is handed the buffer of the very stream
			// it writes into.
			m_Z.next_in = new byte[nCount];
			Array.Copy(Buf, nOffset, m_Z.next_in, 0, nCount);
			m_Z.next_in_index = 0;
			m_Z.avail_in = nCount;
			do
			{
				m_Z.next_out = m_Out;
				m_Z.next_out_index = 0;
				m_Z.avail_out = m_Out.Length;
				int nRet = m_bCompress ? m_Z.deflate(JZlib.Z_PARTIAL_FLUSH) : m_Z.inflate(JZlib.Z_PARTIAL_FLUSH);
				if(nRet != JZlib.Z_OK && nRet != JZlib.Z_BUF_ERROR && nRet != JZlib.Z_STREAM_END)
					throw new IOException("zlib error " + nRet + ": " + m_Z.msg);

				int nOut = m_Out.Length - m_Z.avail_out;
				m_IOStream.Write(m_Out, 0, nOut);
				if(!m_bCompress)
					m_nDecompressedLength += nOut;
			}
			while(m_Z.avail_out == 0);
		}

		public void Dispose(bool bDisposing)
		{
			if(m_bCompress)
				m_Z.deflateEnd();
			else
				m_Z.inflateEnd();
			m_Z.free();
		}
	}
}
