using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Xml;

namespace UtilAPI
{
	/// <summary>
	/// A host of the settings: its top folder, its users, the addresses it denies and its
	/// connection limits.
	/// </summary>
	public class Host
	{
		private XmlElement		m_Settings;
		private string			m_strHostName;
		private string			m_strTopDir;
		private AuthDBType		m_AuthDBType;
		private ArrayList		m_Denied = new ArrayList();
		private int				m_nMaxConnections;
		private int				m_nMaxAnonConnections;
		private int				m_nConnections;
		private int				m_nAnonConnections;

		internal Host(XmlElement e)
		{
			m_Settings = e;
			m_strHostName = e.GetAttribute("Name");
			m_strTopDir = Core.GetPath(e, "TopDir");
			string strType = e.GetAttribute("AuthDBType");
			m_AuthDBType = strType.Length > 0 ? (AuthDBType)Enum.Parse(typeof(AuthDBType), strType, true) : AuthDBType.SETTINGS;
			int.TryParse(e.GetAttribute("MaxConnections"), out m_nMaxConnections);
			int.TryParse(e.GetAttribute("MaxAnonConnections"), out m_nMaxAnonConnections);
			foreach(XmlElement deny in e.SelectNodes("Deny"))
				m_Denied.Add(deny.GetAttribute("Address"));

			// The top folder and the users' homes are made when missing.
			Directory.CreateDirectory(m_strTopDir);
			foreach(XmlElement user in e.SelectNodes("User"))
				Directory.CreateDirectory(Path.Combine(m_strTopDir, user.GetAttribute("Home").TrimStart('/')));
		}

		public string HostName
		{
			get { return m_strHostName; }
		}

		// The folder on disk that is "/" for the host's users.
		public string TopDir
		{
			get { return m_strTopDir; }
		}

		public AuthDBType AuthDBType
		{
			get { return m_AuthDBType; }
		}

		internal XmlElement Settings
		{
			get { return m_Settings; }
		}

		/// <summary>
		/// The user of that name (any case), null when the host has none.
		/// </summary>
		public User GetUserByName(string strName)
		{
			XmlElement e = Core.FindElement(m_Settings, "User", "Name", strName);
			return (e != null) ? new User(this, e) : null;
		}

		/// <summary>
		/// True when the address is one the settings deny, or inside a denied network
		/// ("address/prefix length").
		/// </summary>
		public bool ShouldDenyAccess(IPAddress address)
		{
			byte[] client = address.GetAddressBytes();
			foreach(string strDenied in m_Denied)
			{
				string[] parts = strDenied.Split('/');
				byte[] net = IPAddress.Parse(parts[0]).GetAddressBytes();
				int nBits = (parts.Length > 1) ? int.Parse(parts[1]) : net.Length * 8;
				if(net.Length != client.Length)
					continue;

				int i = 0;
				while(i < nBits && ((net[i / 8] ^ client[i / 8]) & (0x80 >> (i % 8))) == 0)
					i++;
				if(i == nBits)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Takes a connection slot; false when the host, or for an anonymous user the anonymous
		/// slots, are full (a maximum of 0 is no limit).
		/// </summary>
		public bool IncrementConnection(bool bAnonUser)
		{
			lock(this)
			{
				if(0 < m_nMaxConnections && m_nMaxConnections <= m_nConnections)
					return false;
				if(bAnonUser && 0 < m_nMaxAnonConnections && m_nMaxAnonConnections <= m_nAnonConnections)
					return false;

				m_nConnections++;
				if(bAnonUser)
					m_nAnonConnections++;
			}
			WMIProvider.Add(WMIProvider.Count.CurrentConnections, 1);
			WMIProvider.Add(WMIProvider.Count.TotalConnections, 1);
			return true;
		}

		// Gives back a slot IncrementConnection took.
		public void DecrementConnection(bool bAnonUser)
		{
			lock(this)
			{
				if(m_nConnections == 0)
					return;

				m_nConnections--;
				if(bAnonUser && m_nAnonConnections > 0)
					m_nAnonConnections--;
			}
			WMIProvider.Add(WMIProvider.Count.CurrentConnections, -1);
		}

		public void IncNetErrors()
		{
			WMIProvider.Add(WMIProvider.Count.NetworkErrors, 1);
		}

		public void IncUserErrors()
		{
			WMIProvider.Add(WMIProvider.Count.UserErrors, 1);
		}

		public void IncOSErrors()
		{
			WMIProvider.Add(WMIProvider.Count.OSErrors, 1);
		}

		public void IncProtocolErrors()
		{
			WMIProvider.Add(WMIProvider.Count.ProtocolErrors, 1);
		}
	}
}
