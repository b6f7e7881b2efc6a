/*
 * Groups the algorithm name sets for one traffic direction: encryption, compression, HMAC and
 * language. Each is a StringSet created with the object and exposed through a getter with no
 * setter.
 */
namespace SSHCommonAPI.Transport {
	using UtilAPI;

	public class IOConfig {
		public StringSet Encryption {
			get {return m_Encryption;}
		}
		
		public StringSet Compression {
			get {return m_Compression;}
		}
		
		public StringSet HMAC {
			get {return m_HMAC;}
		}

		public StringSet Language {
			get {return m_Lang;}
		}

		StringSet m_Encryption = new StringSet();
		StringSet m_Compression = new StringSet();
		StringSet m_HMAC = new StringSet();
		StringSet m_Lang = new StringSet();
	}
}
