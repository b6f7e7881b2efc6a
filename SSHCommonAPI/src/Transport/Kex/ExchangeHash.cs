/*
 * Builds the key-exchange hash by serializing both version strings, I_C, I_S, the host key blob
 * and the three MPIs in that order, then hashing the buffer. The server path also signs a second
 * hash of that result with the host key, while the client path stores the signature blob it was
 * given.
 */
namespace SSHCommonAPI.Transport.Kex {
	using UtilAPI;
	using System.IO;

	public class ExchangeHash {
		public byte[] Hash {
			get {return m_Hash;}
			set {m_Hash = value;}
		}

		public byte[] Signature {
			get {return m_Sig;}
			set {m_Sig = value;}
		}

		public void ComputeServer(string HashAlgo, string ClientVersion, string ServerVersion, byte[] I_C, byte[] I_S, Stream HostKeyBlob, BigNum ClientKey, BigNum ServerKey, BigNum SharedSecret, AsymmetricKey HostKey) {
			SSH2BufferStream tmpStr = new SSH2BufferStream();
			tmpStr.WritePrefixedString(ClientVersion);
			tmpStr.WritePrefixedString(ServerVersion);
			tmpStr.WritePrefixedString(I_C);
			tmpStr.WritePrefixedString(I_S);
			tmpStr.WriteStream(HostKeyBlob, true);
			tmpStr.WriteMPI(ClientKey);
			tmpStr.WriteMPI(ServerKey);
			tmpStr.WriteMPI(SharedSecret);

			Hash tmpHash = new Hash();
			tmpHash.Init(HashAlgo);
			tmpHash.Update(tmpStr.GetBuffer(), 0, (int)tmpStr.Length);

			m_Hash = tmpHash.Final();

			// The same Hash object is reinitialized for a second digest taken over m_Hash, so the
			// signature covers the hash of the hash, not m_Hash itself.
			tmpHash.Init(HashAlgo);
			tmpHash.Update(m_Hash, 0, m_Hash.Length);
			byte[] DataToSign = tmpHash.Final();

			m_Sig = new Signature().Sign(DataToSign, HostKey);
		}

		public void ComputeClient(string HashAlgo, string ClientVersion, string ServerVersion, byte[] I_C, byte[] I_S, Stream HostKeyBlob, BigNum ClientKey, BigNum ServerKey, BigNum SharedSecret, AsymmetricKey HostKey, byte[] SigBlob) {
			SSH2BufferStream tmpStr = new SSH2BufferStream();
			tmpStr.WritePrefixedString(ClientVersion);
			tmpStr.WritePrefixedString(ServerVersion);
			tmpStr.WritePrefixedString(I_C);
			tmpStr.WritePrefixedString(I_S);
			tmpStr.WriteStream(HostKeyBlob, true);
			tmpStr.WriteMPI(ClientKey);
			tmpStr.WriteMPI(ServerKey);
			tmpStr.WriteMPI(SharedSecret);

			Hash tmpHash = new Hash();
			tmpHash.Init(HashAlgo);
			tmpHash.Update(tmpStr.GetBuffer(), 0, (int)tmpStr.Length);

			m_Hash = tmpHash.Final();

			tmpHash.Init(HashAlgo);
			tmpHash.Update(m_Hash, 0, m_Hash.Length);
			tmpHash.Final();

			// The signature is taken from SigBlob as given rather than produced here.
			m_Sig = SigBlob;
		}

		/// <summary>
		/// Both start empty until a Compute method runs, so the getters do not return null unless
		/// null is assigned.
		/// </summary>
		byte[] m_Hash = new byte[0];
		byte[] m_Sig = new byte[0];
	}
}
