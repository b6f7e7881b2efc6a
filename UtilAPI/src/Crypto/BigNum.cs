using System;
using Org.BouncyCastle.Math;

namespace UtilAPI
{
	/// <summary>
	/// Arbitrary-size integer in the two forms SSH uses: mpint (uint32 length, then two's
	/// complement big-endian, zero as no bytes) and plain unsigned big-endian binary.
	/// </summary>
	public class BigNum : IDisposable
	{
		private BigInteger m_Value = BigInteger.Zero;

		public BigNum()
		{
		}

		internal BigNum(BigInteger Value)
		{
			m_Value = Value;
		}

		internal BigInteger Value
		{
			get { return m_Value; }
		}

		/// <summary>
		/// Reads an mpint whose 4-byte length prefix is included in Buf.
		/// </summary>
		public void FromMPI(byte[] Buf)
		{
			int nLen = (Buf[0] << 24) | (Buf[1] << 16) | (Buf[2] << 8) | Buf[3];
			m_Value = nLen == 0 ? BigInteger.Zero : new BigInteger(Buf, 4, nLen);
		}

		/// <summary>
		/// The mpint with its length prefix; a positive number whose top bit is set gets a leading
		/// zero byte.
		/// </summary>
		public byte[] ToMPI()
		{
			byte[] Num = m_Value.SignValue == 0 ? new byte[0] : m_Value.ToByteArray();
			byte[] Result = new byte[Num.Length + 4];
			Result[0] = (byte)(Num.Length >> 24);
			Result[1] = (byte)(Num.Length >> 16);
			Result[2] = (byte)(Num.Length >> 8);
			Result[3] = (byte)Num.Length;
			Array.Copy(Num, 0, Result, 4, Num.Length);
			return Result;
		}

		// Reads unsigned big-endian bytes.
		public void FromBin(byte[] Buf)
		{
			m_Value = new BigInteger(1, Buf);
		}

		// Less than zero, zero or more than zero as this number is below, equal to or above Num.
		public int Compare(BigNum Num)
		{
			return m_Value.CompareTo(Num.m_Value);
		}

		// Drops the value, so a secret does not outlive its use.
		public void Dispose()
		{
			m_Value = BigInteger.Zero;
		}
	}
}
