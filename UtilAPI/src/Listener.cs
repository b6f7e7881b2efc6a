namespace UtilAPI
{
	/// <summary>
	/// A listener's settings, as Core.GetListeners reads them from the settings file; the server
	/// part derives from it to accept connections.
	/// </summary>
	public class Listener
	{
		protected string		m_strAddress = "127.0.0.1";
		protected int			m_nPort = 22;
		protected string		m_strEncryptionAlgs = "";
		protected string		m_strEncryptionAlgorithms = "";
		protected string		m_strCompressionAlgs = "";
		protected string		m_strCompressionAlgorithms = "";
		protected string		m_strMACAlgs = "";
		protected string		m_strMACAlgorithms = "";
		protected string		m_strBanner = "";
		protected bool			m_bSupressBanner;
		protected bool			m_bPKAuthEnabled = true;
		protected bool			m_bPwdAuthEnabled = true;
		protected int			m_nNetworkTimeout = 600;
		protected bool			m_bForceKeyRex;
		protected bool			m_bIsSSH = true;
		protected bool			m_bIsFTPS;
		protected string		m_strDSAHostKeyFile = "";
		protected string		m_strRSAHostKeyFile = "";
		protected string		m_strName = "";
		protected Host			m_DefaultHost;

		// Address and port the listener binds.
		public string Address { get { return m_strAddress; } set { m_strAddress = value; } }
		public int Port { get { return m_nPort; } set { m_nPort = value; } }
		// The listener's own algorithm lists (comma separated), empty when it names none.
		public string EncryptionAlgs { get { return m_strEncryptionAlgs; } set { m_strEncryptionAlgs = value; } }
		public string CompressionAlgs { get { return m_strCompressionAlgs; } set { m_strCompressionAlgs = value; } }
		public string MACAlgs { get { return m_strMACAlgs; } set { m_strMACAlgs = value; } }
		// The server-wide algorithm lists that stand when the listener names none.
		public string EncryptionAlgorithms { get { return m_strEncryptionAlgorithms; } set { m_strEncryptionAlgorithms = value; } }
		public string CompressionAlgorithms { get { return m_strCompressionAlgorithms; } set { m_strCompressionAlgorithms = value; } }
		public string MACAlgorithms { get { return m_strMACAlgorithms; } set { m_strMACAlgorithms = value; } }
		public string Banner { get { return m_strBanner; } set { m_strBanner = value; } }
		public bool SupressBanner { get { return m_bSupressBanner; } set { m_bSupressBanner = value; } }
		public bool PKAuthEnabled { get { return m_bPKAuthEnabled; } set { m_bPKAuthEnabled = value; } }
		public bool PwdAuthEnabled { get { return m_bPwdAuthEnabled; } set { m_bPwdAuthEnabled = value; } }
		// Seconds a connection or channel may stay idle.
		public int NetworkTimeout { get { return m_nNetworkTimeout; } set { m_nNetworkTimeout = value; } }
		public bool ForceKeyRex { get { return m_bForceKeyRex; } set { m_bForceKeyRex = value; } }
		public bool IsSSH { get { return m_bIsSSH; } set { m_bIsSSH = value; } }
		public bool IsFTPS { get { return m_bIsFTPS; } set { m_bIsFTPS = value; } }
		// PEM files of the host keys, empty when the listener has none of that kind.
		public string DSAHostKeyFile { get { return m_strDSAHostKeyFile; } set { m_strDSAHostKeyFile = value; } }
		public string RSAHostKeyFile { get { return m_strRSAHostKeyFile; } set { m_strRSAHostKeyFile = value; } }
		// The listener's name in the settings, shown in the session list.
		public string Name { get { return m_strName; } set { m_strName = value; } }
		// The host that a user name without "@host" logs on to.
		public Host DefaultHost { get { return m_DefaultHost; } set { m_DefaultHost = value; } }
	}
}
