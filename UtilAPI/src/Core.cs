using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;

namespace UtilAPI
{
	/// <summary>
	/// Server-wide services: message strings, settings, the log and the shared counts.
	/// </summary>
	public class Core
	{
		// Makes a listener for GetListeners to fill.
		public delegate Listener NewListenerCB();

		// Receives every event that passes the log level.
		public delegate void LogCB(LogLevel level, int sessionID, string userID, string host, string listenerAddr, int listenerPort, string clientAddr, int clientPort, LogSeverity severity, LogType type, string cmd, string cmdParams, string filename, string service, UInt64 filesize, UInt32 xfertime, UInt32 errnum, string msgID, params object[] args);

		public static event LogCB LogEvent;

		// Guards the settings, the log file and the tables below.
		private static object s_Sync = new object();
		private static XmlDocument s_Settings;
		private static string s_strSettingsFile;
		// The hosts by name, and the quota usage shared by the sessions of one host and user.
		private static Hashtable s_Hosts = new Hashtable(StringComparer.OrdinalIgnoreCase);
		private static Hashtable s_QuotaUsage = new Hashtable();
		private static StreamWriter s_Log;
		private static LogLevel s_LogLevel = LogLevel.INFO;
		private static string s_strDefaultService = "";
		private static bool s_bExiting;

		// The strings resource held by SSHResources.
		private static ResourceManager s_Strings = new ResourceManager("SSHResources.Strings", typeof(SSHResources.Base).Assembly);

		/// <summary>
		/// The text of a message id; an id the resource does not hold comes back unchanged, since
		/// some callers pass a format string instead of an id.
		/// </summary>
		public static string GetString(string strID)
		{
			if(strID == null || strID.Length == 0)
				return strID;

			string strText = null;
			try
			{
				strText = s_Strings.GetString(strID);
			}
			catch(MissingManifestResourceException)
			{
			}

			return strText != null ? strText : strID;
		}

		/// <summary>
		/// Fills {0}, {1}… with the arguments; text whose placeholders the arguments do not cover
		/// comes back as it is.
		/// </summary>
		public static string FormatString(string strFormat, params object[] args)
		{
			if(strFormat == null || args == null || args.Length == 0)
				return strFormat;

			try
			{
				return String.Format(strFormat, args);
			}
			catch(FormatException)
			{
				return strFormat;
			}
		}

		/// <summary>
		/// Loads the settings file (SSHSERVER_SETTINGS, else SSHServer.xml beside UtilAPI.dll) and
		/// opens the log; everything read from an earlier file is dropped.
		/// </summary>
		public static void Init(bool bSSHServer)
		{
			lock(s_Sync)
			{
				Cleanup();
				string strFile = Environment.GetEnvironmentVariable("SSHSERVER_SETTINGS");
				if(strFile == null || strFile.Length == 0)
					strFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Core).Assembly.CodeBase).LocalPath), "SSHServer.xml");

				XmlDocument settings = new XmlDocument();
				settings.PreserveWhitespace = true;
				settings.Load(strFile);
				s_strSettingsFile = Path.GetFullPath(strFile);
				s_Settings = settings;
				s_bExiting = false;

				XmlElement root = s_Settings.DocumentElement;
				string strLevel = root.GetAttribute("LogLevel");
				s_LogLevel = strLevel.Length > 0 ? (LogLevel)Enum.Parse(typeof(LogLevel), strLevel, true) : LogLevel.INFO;

				s_Hosts.Clear();
				foreach(XmlElement e in root.SelectNodes("Host"))
				{
					Host host = new Host(e);
					s_Hosts[host.HostName] = host;
				}

				string strLog = GetPath(root, "LogFile");
				if(strLog != null)
				{
					s_Log = new StreamWriter(new FileStream(strLog, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
					s_Log.AutoFlush = true;
				}
			}
		}

		public static void SetExiting(bool bExiting)
		{
			s_bExiting = bExiting;
		}

		/// <summary>
		/// Closes the log and forgets the quota usage; safe to call more than once.
		/// </summary>
		public static void Cleanup()
		{
			lock(s_Sync)
			{
				if(s_Log != null)
					s_Log.Close();
				s_Log = null;
				s_QuotaUsage.Clear();
			}
		}

		// The service named in log lines that name none.
		public static void SetDefaultService(string strService)
		{
			s_strDefaultService = strService;
		}

		/// <summary>
		/// Makes a listener through the callback for each listener of that service in the settings
		/// and fills its settings; null when there is none.
		/// </summary>
		public static Listener[] GetListeners(NewListenerCB cb, ServiceType type)
		{
			ArrayList listeners = new ArrayList();
			lock(s_Sync)
			{
				if(s_Settings == null)
					return null;

				XmlElement root = s_Settings.DocumentElement;
				foreach(XmlElement e in root.SelectNodes("Listener"))
				{
					if((ServiceType)Enum.Parse(typeof(ServiceType), e.GetAttribute("Service"), true) != type)
						continue;

					Listener listener = cb();
					// The server-wide settings first, then the listener's own.
					SetProperties(listener, root);
					SetProperties(listener, e);
					listener.DSAHostKeyFile = GetPath(e, "DSAHostKeyFile") ?? "";
					listener.RSAHostKeyFile = GetPath(e, "RSAHostKeyFile") ?? "";

					string strHost = e.GetAttribute("Host");
					XmlElement first = (XmlElement)root.SelectSingleNode("Host");
					if(strHost.Length == 0 && first != null)
						strHost = first.GetAttribute("Name");
					listener.DefaultHost = (Host)s_Hosts[strHost];
					listeners.Add(listener);
				}
			}
			return listeners.Count > 0 ? (Listener[])listeners.ToArray(typeof(Listener)) : null;
		}

		// Sets each string, number or flag property of the listener that the element names.
		private static void SetProperties(Listener listener, XmlElement e)
		{
			foreach(XmlAttribute attr in e.Attributes)
			{
				PropertyInfo prop = typeof(Listener).GetProperty(attr.Name);
				if(prop != null && prop.CanWrite && (prop.PropertyType == typeof(string) || prop.PropertyType.IsPrimitive))
					prop.SetValue(listener, Convert.ChangeType(attr.Value, prop.PropertyType, CultureInfo.InvariantCulture), null);
			}
		}

		/// <summary>
		/// The host of that name, null when there is none.
		/// </summary>
		public static Host GetHost(string strName)
		{
			if(strName == null)
				return null;

			lock(s_Sync)
				return (Host)s_Hosts[strName];
		}

		public static void Log(LogLevel level, LogSeverity severity, LogType type, string service, UInt32 errnum, string msgID, params object[] args)
		{
			Log(level, 0, null, null, null, 0, null, 0, severity, type, null, null, null, service, 0, 0, errnum, null, msgID, args);
		}

		/// <summary>
		/// Writes a line for the event to the log file and hands it to LogEvent when its level
		/// passes the level set; never throws.
		/// </summary>
		public static void Log(LogLevel level, int sessionID, string userID, string host, string listenerAddr, int listenerPort, string clientAddr, int clientPort, LogSeverity severity, LogType type, string cmd, string cmdParams, string filename, string service, UInt64 filesize, UInt32 xfertime, UInt32 errnum, byte[] signature, string msgID, params object[] args)
		{
			try
			{
				if(level > s_LogLevel)
					return;

				if(service == null || service.Length == 0)
					service = s_strDefaultService;

				string strMessage = FormatString(GetString(msgID), args);
				lock(s_Sync)
				{
					if(s_Log != null)
					{
						string[] fields = { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), severity.ToString(), type.ToString(), service,
							sessionID.ToString("x"), userID, host, Address(listenerAddr, listenerPort), Address(clientAddr, clientPort),
							(cmd + " " + cmdParams).Trim(), filename, filesize.ToString(), errnum.ToString(), strMessage };
						s_Log.WriteLine(String.Join("\t", fields).Replace('\r', ' ').Replace('\n', ' '));
					}
				}

				LogCB cb = LogEvent;
				if(cb != null)
					cb(level, sessionID, userID, host, listenerAddr, listenerPort, clientAddr, clientPort, severity, type,
						cmd, cmdParams, filename, service, filesize, xfertime, errnum, msgID, args);
			}
			catch(Exception)
			{
			}
		}

		private static string Address(string strAddress, int nPort)
		{
			return (strAddress == null || strAddress.Length == 0) ? "" : strAddress + ":" + nPort;
		}

		public static LogLevel GetLogLevel()
		{
			return s_LogLevel;
		}

		// Puts the client's address where the banner has {0}.
		public static string FormatBannerMessage(string strBanner, string strClientAddress)
		{
			return FormatString(strBanner, strClientAddress);
		}

		// What parts a user name from a host name in "user@host".
		public static string GetHostSeparator()
		{
			lock(s_Sync)
			{
				string strSep = (s_Settings != null) ? s_Settings.DocumentElement.GetAttribute("HostSeparator") : "";
				return strSep.Length > 0 ? strSep : "@";
			}
		}

		public static void IncLogonAttempts()
		{
			WMIProvider.Add(WMIProvider.Count.LogonAttempts, 1);
		}

		/// <summary>
		/// The product's licence check.
		/// </summary>
		public static bool IsOKToRun()
		{
			return Licence.IsValid();
		}

		/// <summary>
		/// The quota usage the sessions of that user share, null when none has been added; each
		/// session that gets it disposes it when done.
		/// </summary>
		public static SessionQuotaUsage GetQuotaUsage(Host host, User user)
		{
			lock(s_Sync)
			{
				SessionQuotaUsage usage = (SessionQuotaUsage)s_QuotaUsage[QuotaKey(host, user)];
				if(usage != null)
					usage.m_nRefs++;
				return usage;
			}
		}

		/// <summary>
		/// Starts the quota usage of that user from the counts found on disk and the limits; when
		/// another session added it first, that one is shared and its counts are returned in info.
		/// </summary>
		public static SessionQuotaUsage AddQuotaUsage(Host host, User user, ref QuotaUsageInfo info, uint nMaxFiles, ulong nMaxBytes, uint nFileThreshold, ulong nSpaceThreshold)
		{
			lock(s_Sync)
			{
				string strKey = QuotaKey(host, user);
				SessionQuotaUsage usage = (SessionQuotaUsage)s_QuotaUsage[strKey];
				if(usage == null)
				{
					usage = new SessionQuotaUsage(strKey, info, nMaxFiles, nMaxBytes, nFileThreshold, nSpaceThreshold);
					s_QuotaUsage[strKey] = usage;
				}
				else
					usage.m_nRefs++;

				usage.GetQuotaUsageInfo(ref info);
				return usage;
			}
		}

		// Drops a session's hold on the quota usage; the last one takes it off the table.
		internal static void ReleaseQuotaUsage(SessionQuotaUsage usage)
		{
			lock(s_Sync)
			{
				if(--usage.m_nRefs == 0 && s_QuotaUsage[usage.m_strKey] == usage)
					s_QuotaUsage.Remove(usage.m_strKey);
			}
		}

		private static string QuotaKey(Host host, User user)
		{
			return (host.HostName + "/" + user.UserName).ToLowerInvariant();
		}

		/// <summary>
		/// The stored public key of that id, null when there is none.
		/// </summary>
		public static Certificate GetCertificateByID(string strID)
		{
			lock(s_Sync)
			{
				XmlElement key = (strID != null && s_Settings != null) ? FindElement(s_Settings.DocumentElement, "Key", "ID", strID) : null;
				if(key == null)
					return null;

				// The key's lines without the settings file's indentation.
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				foreach(string strLine in key.InnerText.Split('\n'))
				{
					if(strLine.Trim().Length > 0)
						sb.Append(strLine.Trim()).Append('\n');
				}
				return new Certificate(System.Text.Encoding.ASCII.GetBytes(sb.ToString()));
			}
		}

		// The child element with that name whose attribute has that value (any case).
		internal static XmlElement FindElement(XmlElement parent, string strName, string strAttr, string strValue)
		{
			lock(s_Sync)
			{
				foreach(XmlElement e in parent.SelectNodes(strName))
				{
					if(String.Compare(e.GetAttribute(strAttr), strValue, StringComparison.OrdinalIgnoreCase) == 0)
						return e;
				}
				return null;
			}
		}

		// A setting of an element, null when it is not set.
		internal static string GetSetting(XmlElement e, string strName)
		{
			lock(s_Sync)
				return e.HasAttribute(strName) ? e.GetAttribute(strName) : null;
		}

		/// <summary>
		/// Sets settings of an element (name, value, name, value…) and saves the settings file when
		/// one changed and the element is from the file loaded now.
		/// </summary>
		internal static void SetSettings(XmlElement e, params string[] nameValues)
		{
			lock(s_Sync)
			{
				bool bChanged = false;
				for(int i = 0; i < nameValues.Length; i += 2)
				{
					if(e.GetAttribute(nameValues[i]) != nameValues[i + 1])
					{
						e.SetAttribute(nameValues[i], nameValues[i + 1]);
						bChanged = true;
					}
				}
				if(bChanged && e.OwnerDocument == s_Settings)
					s_Settings.Save(s_strSettingsFile);
			}
		}

		// The full path that a setting names relative to the settings file, null when not set.
		internal static string GetPath(XmlElement e, string strName)
		{
			string strPath = e.GetAttribute(strName);
			if(strPath.Length == 0)
				return null;

			return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(s_strSettingsFile), strPath));
		}

		// Appends a line to the notification file, when the settings name one.
		internal static void WriteNotification(string strLine)
		{
			lock(s_Sync)
			{
				string strFile = (s_Settings != null) ? GetPath(s_Settings.DocumentElement, "NotificationFile") : null;
				if(strFile != null)
					File.AppendAllText(strFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + strLine + Environment.NewLine);
			}
		}

		// The folder of the session list, null when the settings name none.
		internal static string GetSessionFolder()
		{
			lock(s_Sync)
				return (s_Settings != null) ? GetPath(s_Settings.DocumentElement, "SessionFolder") : null;
		}
	}
}
