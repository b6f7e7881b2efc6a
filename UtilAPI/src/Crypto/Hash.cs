using System;
using System.Security.Cryptography;

namespace UtilAPI
{
	/// <summary>
	/// A digest fed in pieces. Init takes an algorithm name: one holding "md5" gives MD5, one
	/// holding "sha1" SHA-1, so "sha1" and the kex names such as diffie-hellman-group1-sha1 work.
	/// </summary>
	public class Hash
	{
		private HashAlgorithm m_Hash;

		public void Init(string strAlgo)
		{
			if(strAlgo.IndexOf("md5") >= 0)
				m_Hash = MD5.Create();
			else if(strAlgo.IndexOf("sha1") >= 0)
				m_Hash = SHA1.Create();
			else
				throw new ArgumentException("Unknown hash: " + strAlgo);
		}

		public void Update(byte[] Buf, int nOffset, int nCount)
		{
			m_Hash.TransformBlock(Buf, nOffset, nCount, null, 0);
		}

		// The digest of everything given since Init.
		public byte[] Final()
		{
			m_Hash.TransformFinalBlock(new byte[0], 0, 0);
			return m_Hash.Hash;
		}
	}

	/// <summary>
	/// The MAC of one direction of the transport (hmac-sha1, hmac-md5). Update adds data, Final
	/// returns the MAC and starts the next packet's with the same key. As a CryptoStream transform
	/// it adds what passes through and passes it on unchanged.
	/// </summary>
	public class HMACTransform : ICryptoTransform
	{
		private HMAC m_HMAC;

		public void Init(string strAlgo, byte[] Key)
		{
			if(strAlgo == "hmac-md5")
				m_HMAC = new HMACMD5(Key);
			else if(strAlgo == "hmac-sha1")
				m_HMAC = new HMACSHA1(Key);
			else
				throw new ArgumentException("Unknown MAC: " + strAlgo);
		}

		public void Update(byte[] Buf, int nOffset, int nCount)
		{
			m_HMAC.TransformBlock(Buf, nOffset, nCount, null, 0);
		}

		public byte[] Final()
		{
			m_HMAC.TransformFinalBlock(new byte[0], 0, 0);
			return m_HMAC.Hash;
		}

		public int InputBlockSize
		{
			get { return 1; }
		}

		public int OutputBlockSize
		{
			get { return 1; }
		}

		public bool CanTransformMultipleBlocks
		{
			get { return true; }
		}

		public bool CanReuseTransform
		{
			get { return true; }
		}

		public int TransformBlock(byte[] InBuf, int nInOffset, int nCount, byte[] OutBuf, int nOutOffset)
		{
			Update(InBuf, nInOffset, nCount);
			Array.Copy(InBuf, nInOffset, OutBuf, nOutOffset, nCount);
			return nCount;
		}

		public byte[] TransformFinalBlock(byte[] InBuf, int nInOffset, int nCount)
		{
			byte[] OutBuf = new byte[nCount];
			TransformBlock(InBuf, nInOffset, nCount, OutBuf, 0);
			return OutBuf;
		}

		public void Dispose()
		{
		}
	}
}
