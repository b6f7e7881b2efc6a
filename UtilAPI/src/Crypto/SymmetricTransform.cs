using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace UtilAPI
{
	/// <summary>
	/// The CBC cipher of one direction of the transport (aes256-cbc, aes128-cbc, 3des-cbc,
	/// blowfish-cbc, cast128-cbc). Data may come in any amount: an incomplete block is held back
	/// until the rest arrives and only whole blocks come out, so the CBC chain carries on from call
	/// to call. Until Init it passes data through the same way in blocks of 8.
	/// </summary>
	public class SymmetricTransform : ICryptoTransform
	{
		private IBlockCipher m_Cipher;
		private byte[] m_Held = new byte[8];
		private int m_nHeld;

		public void Init(bool bEncrypt, string strAlgo, byte[] Key, byte[] IV)
		{
			IBlockCipher Engine;
			switch(strAlgo)
			{
				case "aes256-cbc":
				case "aes128-cbc":
					Engine = new AesEngine();
					break;
				case "3des-cbc":
					Engine = new DesEdeEngine();
					break;
				case "blowfish-cbc":
					Engine = new BlowfishEngine();
					break;
				case "cast128-cbc":
					Engine = new Cast5Engine();
					break;
				default:
					throw new ArgumentException("Unknown cipher: " + strAlgo);
			}

			m_Cipher = new CbcBlockCipher(Engine);
			m_Cipher.Init(bEncrypt, new ParametersWithIV(new KeyParameter(Key), IV));
			m_Held = new byte[m_Cipher.GetBlockSize()];
			m_nHeld = 0;
		}

		public int GetBlockSize()
		{
			return m_Held.Length;
		}

		/// <summary>
		/// Returns how many bytes it wrote to OutBuf: whole blocks only, held-back bytes first.
		/// </summary>
		public int TransformBlock(byte[] InBuf, int nInOffset, int nCount, byte[] OutBuf, int nOutOffset)
		{
			int nOut = 0;
			while(nCount > 0)
			{
				int n = Math.Min(m_Held.Length - m_nHeld, nCount);
				Array.Copy(InBuf, nInOffset, m_Held, m_nHeld, n);
				m_nHeld += n;
				nInOffset += n;
				nCount -= n;
				if(m_nHeld < m_Held.Length)
					break;

				if(m_Cipher != null)
					m_Cipher.ProcessBlock(m_Held, 0, OutBuf, nOutOffset + nOut);
				else
					Array.Copy(m_Held, 0, OutBuf, nOutOffset + nOut, m_Held.Length);
				nOut += m_Held.Length;
				m_nHeld = 0;
			}
			return nOut;
		}

		public byte[] TransformFinalBlock(byte[] InBuf, int nInOffset, int nCount)
		{
			byte[] OutBuf = new byte[m_nHeld + nCount];
			Array.Resize(ref OutBuf, TransformBlock(InBuf, nInOffset, nCount, OutBuf, 0));
			return OutBuf;
		}

		public int InputBlockSize
		{
			get { return GetBlockSize(); }
		}

		public int OutputBlockSize
		{
			get { return GetBlockSize(); }
		}

		public bool CanTransformMultipleBlocks
		{
			get { return true; }
		}

		public bool CanReuseTransform
		{
			get { return true; }
		}

		public void Dispose()
		{
		}
	}
}
