using System;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace UtilAPI
{
	/// <summary>
	/// Diffie-Hellman for diffie-hellman-group1-sha1 (the 1024-bit group 2 of RFC 2409) and
	/// diffie-hellman-group14-sha1 (the 2048-bit group 14 of RFC 3526), generator 2.
	/// </summary>
	public class DHUtil
	{
		private static SecureRandom s_Rand = new SecureRandom();
		private DHParameters m_Group;
		private BigInteger m_X;
		private BigNum m_PubKey;

		// Picks the group of the kex name and makes a new random x and its public value g^x mod p.
		public void InitForServer(string strKexAlgo)
		{
			if(strKexAlgo == "diffie-hellman-group1-sha1")
				m_Group = DHStandardGroups.rfc2409_1024;
			else if(strKexAlgo == "diffie-hellman-group14-sha1")
				m_Group = DHStandardGroups.rfc3526_2048;
			else
				throw new ArgumentException("Unknown key exchange: " + strKexAlgo);

			do
				m_X = new BigInteger(m_Group.P.BitLength - 1, s_Rand);
			while(m_X.CompareTo(BigInteger.One) <= 0);
			m_PubKey = new BigNum(m_Group.G.ModPow(m_X, m_Group.P));
		}

		public BigNum GetPubKey()
		{
			return m_PubKey;
		}

		/// <summary>
		/// The shared secret peer^x mod p as unsigned big-endian bytes; a peer value outside
		/// 1 &lt; value &lt; p-1 is refused.
		/// </summary>
		public byte[] ComputeKey(BigNum PeerKey)
		{
			BigInteger Peer = PeerKey.Value;
			if(Peer.CompareTo(BigInteger.One) <= 0 || Peer.CompareTo(m_Group.P.Subtract(BigInteger.One)) >= 0)
				throw new ArgumentException("Diffie-Hellman value out of range.");
			return Peer.ModPow(m_X, m_Group.P).ToByteArrayUnsigned();
		}
	}
}
