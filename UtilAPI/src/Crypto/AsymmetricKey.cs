using System;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;

namespace UtilAPI
{
	public enum KeyType
	{
		DSA,
		RSA
	}

	// The public numbers of a DSA key.
	public class DSAParams
	{
		public BigNum P;
		public BigNum Q;
		public BigNum G;
		public BigNum Y;
	}

	// The public numbers of an RSA key.
	public class RSAParams
	{
		public BigNum E;
		public BigNum N;
	}

	/// <summary>
	/// An RSA or DSA key: its public half, and its private half when it was read from a private
	/// key file.
	/// </summary>
	public class AsymmetricKey
	{
		private AsymmetricKeyParameter m_Public;
		private AsymmetricKeyParameter m_Private;

		internal AsymmetricKeyParameter PrivateKey
		{
			get { return m_Private; }
		}

		public KeyType GetKeyType()
		{
			if(m_Public is DsaPublicKeyParameters)
				return KeyType.DSA;
			if(m_Public is RsaKeyParameters)
				return KeyType.RSA;
			throw new InvalidOperationException("No key loaded.");
		}

		public DSAParams GetDSAParams()
		{
			DsaPublicKeyParameters Key = (DsaPublicKeyParameters)m_Public;
			DSAParams Params = new DSAParams();
			Params.P = new BigNum(Key.Parameters.P);
			Params.Q = new BigNum(Key.Parameters.Q);
			Params.G = new BigNum(Key.Parameters.G);
			Params.Y = new BigNum(Key.Y);
			return Params;
		}

		public RSAParams GetRSAParams()
		{
			RsaKeyParameters Key = (RsaKeyParameters)m_Public;
			RSAParams Params = new RSAParams();
			Params.E = new BigNum(Key.Exponent);
			Params.N = new BigNum(Key.Modulus);
			return Params;
		}

		// Makes this a DSA public key.
		public void SetDSAParams(DSAParams Params)
		{
			m_Public = new DsaPublicKeyParameters(Params.Y.Value, new DsaParameters(Params.P.Value, Params.Q.Value, Params.G.Value));
			m_Private = null;
		}

		/// <summary>
		/// Reads an OpenSSL PEM public key ("BEGIN PUBLIC KEY" or "BEGIN RSA PUBLIC KEY"); false
		/// when the data holds no RSA or DSA public key.
		/// </summary>
		public bool LoadPubKey(byte[] Data)
		{
			try
			{
				object Key = new PemReader(new StreamReader(new MemoryStream(Data))).ReadObject();
				return _SetKey(Key as AsymmetricKeyParameter, null);
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reads an unencrypted RSA or DSA private key from a PEM file, as `ssh-keygen -m PEM`
		/// writes it; false when the file cannot be read or holds no such key.
		/// </summary>
		public bool LoadPrivateKey(string strPemFile)
		{
			try
			{
				using(StreamReader Reader = File.OpenText(strPemFile))
				{
					AsymmetricCipherKeyPair Pair = new PemReader(Reader).ReadObject() as AsymmetricCipherKeyPair;
					return Pair != null && _SetKey(Pair.Public, Pair.Private);
				}
			}
			catch(Exception)
			{
				return false;
			}
		}

		private bool _SetKey(AsymmetricKeyParameter Public, AsymmetricKeyParameter Private)
		{
			if(!(Public is DsaPublicKeyParameters) && !(Public is RsaKeyParameters && !Public.IsPrivate))
				return false;

			m_Public = Public;
			m_Private = Private;
			return true;
		}
	}
}
