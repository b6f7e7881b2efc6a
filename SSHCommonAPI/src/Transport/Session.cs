/*
 * Holds per-connection state: the client version, key-exchange and host-key algorithm sets,
 * separate read and write IOConfig, the exchange hash used as session ID, and the RSA and DSA host
 * keys. HostKey chooses between the two keys based on the selected host-key algorithm name.
 */
namespace SSHCommonAPI.Transport {
	using UtilAPI;

	public class Session {
		public string ClientVersion {
			get {return m_strClientVersion;}
			set {m_strClientVersion = value;}
		}
		
		string m_strClientVersion;

		public StringSet KexAlgorithms {
			get {return m_KexAlgos;}
		}
		
		public StringSet HostKeyAlgorithms {
			get {return m_HostKeyAlgos;}
		}
		
		public IOConfig ReadIO {
			get {return m_ReadIO;}
		}
		
		public IOConfig WriteIO {
			get {return m_WriteIO;}
		}

		public Kex.ExchangeHash ID {
			get {return m_SessionID;}
			set {m_SessionID = value;}
		}

		public AsymmetricKey RSAHostKey {
			get {return m_RSAHostKey;}
			set {m_RSAHostKey = value;}
		}

		public AsymmetricKey DSAHostKey {
			get {return m_DSAHostKey;}
			set {m_DSAHostKey = value;}
		}

		public AsymmetricKey HostKey {
			get {
				// Matching is by substring and "rsa" is checked first, so "ssh-dss" falls through
				// to the "dss" test and yields the DSA key, while a name matching neither yields
				// null.
				if (HostKeyAlgorithms.Selected.IndexOf("rsa") >= 0)
					return RSAHostKey;
				else if (HostKeyAlgorithms.Selected.IndexOf("dsa") >= 0 ||
					HostKeyAlgorithms.Selected.IndexOf("dss") >= 0) 
					return DSAHostKey;
				else return null;
			}

			// Uses the same matching as the getter, and with no match the assigned key is dropped.
			set {
				if (HostKeyAlgorithms.Selected.IndexOf("rsa") >= 0)
					m_RSAHostKey = value;
				else if (HostKeyAlgorithms.Selected.IndexOf("dsa") >= 0 ||
					HostKeyAlgorithms.Selected.IndexOf("dss") >= 0)
					m_DSAHostKey = value;
			}
		}

		/// <summary>
		/// Builds a new stream on every read from whichever key HostKey currently resolves to.
		/// </summary>
		public SSH2BufferStream HostKeyBlob {
			get {
				SSH2BufferStream tmp = new SSH2BufferStream();
				tmp.WritePublicKey(HostKey);
				return tmp;
			}
		}

		StringSet m_KexAlgos = new StringSet();
		StringSet m_HostKeyAlgos = new StringSet();
		IOConfig m_ReadIO = new IOConfig();
		IOConfig m_WriteIO = new IOConfig();
		Kex.ExchangeHash m_SessionID;

		AsymmetricKey m_RSAHostKey;
		AsymmetricKey m_DSAHostKey;
	}
}
