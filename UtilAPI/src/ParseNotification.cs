using System;

namespace UtilAPI
{
	/// <summary>
	/// Tells of login, quota and file events: a line each in the notification file that the
	/// settings name, giving the event, host, user and what it concerns.
	/// </summary>
	public class ParseNotification : IDisposable
	{
		// The host of the session's later notifications.
		private Host m_Host;

		public void SetDataSource(Host host, User user)
		{
			m_Host = host;
		}

		// A failed login; strUserName names the user when there is no such user.
		public void SendLoginNotification(PARSENotiEvent nEvent, Host host, User user, uint nFailedLogins, string strUserName)
		{
			Write(nEvent, host, (user != null) ? user.UserName : strUserName, (nFailedLogins > 0) ? nFailedLogins + " failed logins" : "");
		}

		// A quota threshold reached or limit passed, with the user's files and bytes.
		public void SendQuotaNotification(PARSENotiEvent nEvent, Host host, User user, int nSessionID, uint nFileCount, ulong nTotalSize, QuotaRule rule, string strFile)
		{
			Write(nEvent, host, (user != null) ? user.UserName : "", String.Format("{0} files, {1} bytes, {2}", nFileCount, nTotalSize, strFile));
		}

		// A file or folder event; the destination is set for a rename.
		public void SendNotification(PARSENotiEvent nEvent, int nSessionID, string strUserName, string strSrcFile, string strDstFile)
		{
			Write(nEvent, m_Host, strUserName, (strDstFile != null) ? strSrcFile + " -> " + strDstFile : strSrcFile);
		}

		private void Write(PARSENotiEvent nEvent, Host host, string strUserName, string strConcerns)
		{
			Core.WriteNotification(String.Join("\t", new string[] { nEvent.ToString(), (host != null) ? host.HostName : "", strUserName, strConcerns }));
		}

		public void Dispose()
		{
			m_Host = null;
		}
	}
}
