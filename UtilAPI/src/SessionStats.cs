using System;
using System.IO;

namespace UtilAPI
{
	/// <summary>
	/// Puts a live session in the session list: a file <id>.session in the folder that the
	/// settings name. An administrator marks the session for termination by making <id>.terminate
	/// beside it.
	/// </summary>
	public class SessionStats : IDisposable
	{
		private string m_strUserName = "";
		private string m_strClientAddress = "";
		// The session's file in the list, null when it is in none.
		private string m_strFile;

		public void SetUserName(string strUserName)
		{
			m_strUserName = strUserName;
		}

		public void SetClientIPAddress(string strAddress)
		{
			m_strClientAddress = strAddress;
		}

		/// <summary>
		/// Writes the session (id, user, client address, host, listener, start) into the list.
		/// </summary>
		public void Init(string strID, Host host, Listener listener, User user)
		{
			string strFolder = Core.GetSessionFolder();
			if(strFolder == null)
				return;

			if(m_strUserName.Length == 0 && user != null)
				m_strUserName = user.UserName;
			string strListener = (listener == null) ? "" : (listener.Name.Length > 0) ? listener.Name : listener.Address + ":" + listener.Port;

			Directory.CreateDirectory(strFolder);
			m_strFile = Path.Combine(strFolder, strID + ".session");
			File.WriteAllLines(m_strFile, new string[] { "id=" + strID, "user=" + m_strUserName, "client=" + m_strClientAddress,
				"host=" + ((host != null) ? host.HostName : ""), "listener=" + strListener, "started=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
		}

		public bool IsSessionMarkedForTermination()
		{
			return m_strFile != null && File.Exists(Path.ChangeExtension(m_strFile, ".terminate"));
		}

		// Takes the session off the list.
		public void Dispose()
		{
			if(m_strFile != null)
			{
				File.Delete(m_strFile);
				File.Delete(Path.ChangeExtension(m_strFile, ".terminate"));
			}
			m_strFile = null;
		}
	}
}
