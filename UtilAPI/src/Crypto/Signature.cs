using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;

namespace UtilAPI
{
	public enum SignatureVerifierType
	{
		DSA,
		RSA
	}

	/// <summary>
	/// Signs a SHA-1 digest with the private half of a key: ssh-dss gives r|s, 20 bytes each;
	/// ssh-rsa gives the PKCS#1 v1.5 signature, as long as the modulus.
	/// </summary>
	public class Signature
	{
		// DER header of a SHA-1 DigestInfo, which PKCS#1 v1.5 puts before the digest.
		private static readonly byte[] s_SHA1Info = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 };

		internal static byte[] DigestInfo(byte[] Digest)
		{
			return Arrays.Concatenate(s_SHA1Info, Digest);
		}

		// Returns null when the key holds no private half.
		public byte[] Sign(byte[] Digest, AsymmetricKey Key)
		{
			AsymmetricKeyParameter Private = Key.PrivateKey;
			if(Private is DsaPrivateKeyParameters)
			{
				DsaSigner Signer = new DsaSigner();
				Signer.Init(true, Private);
				BigInteger[] RS = Signer.GenerateSignature(Digest);
				return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(20, RS[0]), BigIntegers.AsUnsignedByteArray(20, RS[1]));
			}
			if(Private is RsaKeyParameters)
			{
				Pkcs1Encoding Rsa = new Pkcs1Encoding(new RsaBlindedEngine());
				Rsa.Init(true, Private);
				byte[] Info = DigestInfo(Digest);
				return Rsa.ProcessBlock(Info, 0, Info.Length);
			}
			return null;
		}
	}

	/// <summary>
	/// Checks a client's signature over a SHA-1 digest with its public key.
	/// </summary>
	public class SignatureVerifier : IDisposable
	{
		private SignatureVerifierType m_Type;
		private AsymmetricKeyParameter m_Key;
		private string m_strReason;

		public SignatureVerifier(SignatureVerifierType Type)
		{
			m_Type = Type;
		}

		// Why the last Verify failed; null after a success.
		public string Reason
		{
			get { return m_strReason; }
		}

		public void SetDSAParams(BigNum P, BigNum Q, BigNum G, BigNum Y)
		{
			m_Key = new DsaPublicKeyParameters(Y.Value, new DsaParameters(P.Value, Q.Value, G.Value));
		}

		public void SetRSAParams(BigNum E, BigNum N)
		{
			m_Key = new RsaKeyParameters(false, N.Value, E.Value);
		}

		/// <summary>
		/// DSA: the blob holds r and s in two equal halves. RSA: the blob is the PKCS#1 v1.5
		/// signature; leading zero bytes (SSHSignatureFormat's padding) do not matter.
		/// </summary>
		public bool Verify(byte[] Digest, byte[] Sig)
		{
			m_strReason = null;
			bool bOK = false;
			try
			{
				if(m_Type == SignatureVerifierType.DSA)
				{
					DsaSigner Signer = new DsaSigner();
					Signer.Init(false, m_Key);
					int nHalf = Sig.Length / 2;
					bOK = Signer.VerifySignature(Digest, new BigInteger(1, Sig, 0, nHalf), new BigInteger(1, Sig, nHalf, nHalf));
				}
				else
				{
					Pkcs1Encoding Rsa = new Pkcs1Encoding(new RsaBlindedEngine());
					Rsa.Init(false, m_Key);
					byte[] Block = BigIntegers.AsUnsignedByteArray(Rsa.GetInputBlockSize(), new BigInteger(1, Sig));
					bOK = Arrays.AreEqual(Rsa.ProcessBlock(Block, 0, Block.Length), Signature.DigestInfo(Digest));
				}
				if(!bOK)
					m_strReason = "Signature does not match";
			}
			catch(Exception exc)
			{
				m_strReason = exc.Message;
			}
			return bOK;
		}

		public void Dispose()
		{
			m_Key = null;
		}
	}
}
