/*
 * Holds the per-connection state that a listener's transport uses for SSH or FTP service. The
 * constructor copies the service type from the listener, records both socket endpoints and sets
 * the default host. `LoadListenerSettings` then fills the SSH algorithm lists from the listener.
 * Once the host and user are known, `GetUserData` builds or reuses the quota usage and the
 * bandwidth limit. The logging and notification methods stamp every record with the cached user
 * and host names, the endpoints and `GetHashCode()` as the session id.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime;


using SSHServerAPI;
using SSHCommonAPI.Transport;

using UtilAPI;


namespace SSHServerAPI.Transport
{
    public class ServerSession : Session
    {
        public string FullServerVersion
        {
            get
            {
                // The SSH banner is complete, while the FTP one is a format string with
                // placeholders that must be filled before use.
                return (m_nServiceType == SSHServerAPI.Transport.ServiceType.SSH) ? s_strSSHFullServerVersion : s_strFTPFullServerVersion;
            }
        }
        public string ShortServerVersion
        {
            get
            {
                return (m_nServiceType == SSHServerAPI.Transport.ServiceType.SSH) ? s_strSSHShortServerVersion : s_strFTPShortServerVersion;
            }
        }

        public SSHListener Listener
        {
            set
            {
                m_Listener = value;
            }

            get
            {
                return m_Listener;
            }
        }

        public Host Host
        {
            set
            {
                m_Host = value;
                // Caches the host name so logging keeps reading a plain string; a null host caches
                // an empty string.
                m_strHost = (m_Host != null) ? m_Host.HostName : String.Empty;
            }
            get
            {
                return m_Host;
            }
        }

        public User User
        {
            set
            {
                m_User = value;
                // Same caching as Host; until this setter runs, m_strUser stays null, which
                // `LogUser` relies on to fall back to its parameter.
                m_strUser = (m_User != null) ? m_User.UserName : String.Empty;
            }

            get
            {
                return m_User;
            }
        }

        public bool KeyExchanged
        {
            get
            {
                return m_KeyExchanged;
            }

            set
            {
                m_KeyExchanged = value;
            }
        }

        public ParseNotification Notification
        {
            get
            {
                return m_Notification;
            }
            
        }

        public uint BWLimit
        {
            get
            {
                return m_BWLimit;
            }
            
        }

        public SessionQuotaUsage QuotaUsage
        {
            set
            {
                m_QuotaUsage = value;
            }
            get
            {
                return m_QuotaUsage;
            }
        }

        
        public ServerSession(SSHListener listener, BaseTransport Core, Socket socket, 
                             Host defaultHost) 
        {
            m_Listener = listener;
            m_Core = Core;
            
            // A listener that is neither SSH nor FTPS leaves the field's default of FTP in place.
            if (listener.IsSSH)
                m_nServiceType = SSHServerAPI.Transport.ServiceType.SSH;
            else if (listener.IsFTPS)
                m_nServiceType = SSHServerAPI.Transport.ServiceType.ImplicitSSL;

            // The endpoints are cast to IPEndPoint; a null endpoint leaves the empty-string and
            // zero-port defaults.
            if (socket.LocalEndPoint != null)
            {
                m_strServerAddress = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                m_nServerPort = ((IPEndPoint)socket.LocalEndPoint).Port;
            }

            if (socket.RemoteEndPoint != null)
            {
                m_strClientAddress = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
                m_nClientPort = ((IPEndPoint)socket.RemoteEndPoint).Port;
            }

            // Goes through the property so that m_strHost is cached as well.
            Host = defaultHost;
        }
        /// <summary>
        /// The user, notification and quota usage are disposed, but the host is only dropped, not
        /// disposed. The notification created by the field initializer ends here too, so
        /// `Notification` is null afterwards.
        /// </summary>
        public void Dispose()
        {
            if (m_User != null)
            {
                m_User.Dispose();
                m_User = null;
            }

            if (m_Host != null)
                m_Host = null;

            if (m_Notification != null)
            {
                m_Notification.Dispose();
                m_Notification = null;
            }

            if (m_QuotaUsage != null)
            {
                m_QuotaUsage.Dispose();
                m_QuotaUsage = null;
            }
        }

        /// <summary>
        /// Every call appends to the algorithm lists, and nothing here clears them first. Each list
        /// is built in the order the names are appended.
        /// </summary>
        public void LoadListenerSettings()
        {
            string[] encrypt = null;
            string[] compress = null;
            string[] hmac = null;

            // The key exchange list is fixed and does not depend on the listener settings.
            KexAlgorithms.Append("diffie-hellman-group1-sha1");
            KexAlgorithms.Append("diffie-hellman-group14-sha1");

            // The short listener settings take precedence; the longer-named properties are used
            // only when the short one is an empty string.
            string enc  = m_Listener.EncryptionAlgs;
            if (enc.Length == 0)
                enc = m_Listener.EncryptionAlgorithms;
            string comp = m_Listener.CompressionAlgs;
            if (comp.Length == 0)
                comp = m_Listener.CompressionAlgorithms;
            string mac  = m_Listener.MACAlgs;
            if (mac.Length == 0)
                mac = m_Listener.MACAlgorithms;

            // Host keys are loaded before the check, and a listener with neither a DSA nor an RSA
            // key stops the session setup with an exception.
            m_Listener.LoadHostKeys();
            if ((m_Listener.DSAHostKey == null) && (m_Listener.RSAHostKey == null))
                throw new ApplicationException(UtilAPI.Core.GetString("Error.NoHostKey"));

            // When both keys exist, "ssh-dss" is appended before "ssh-rsa".
            if (m_Listener.DSAHostKey != null )
            {
                DSAHostKey = m_Listener.DSAHostKey;
                HostKeyAlgorithms.Append("ssh-dss");
            }
            if (m_Listener.RSAHostKey != null)
            {
                RSAHostKey = m_Listener.RSAHostKey;
                HostKeyAlgorithms.Append("ssh-rsa");
            }


            // The value is split on ',' only, so surrounding spaces stay in the names. For
            // example, "aes128-cbc,3des-cbc" gives two entries, and each is appended to both the
            // read and the write direction.
            encrypt = (enc == null || enc.Length <= 0) ? null : enc.Split(',');
            if (encrypt != null && encrypt.Length > 0 )
            {
                ReadIO.Encryption.Append(encrypt);
                WriteIO.Encryption.Append(encrypt);
            }
            else
            {
                // With no configured list, five CBC ciphers are offered in this order, identically
                // for both directions.
                ReadIO.Encryption.Append("aes256-cbc");
                ReadIO.Encryption.Append("aes128-cbc");
                ReadIO.Encryption.Append("3des-cbc");
                ReadIO.Encryption.Append("blowfish-cbc");
                ReadIO.Encryption.Append("cast128-cbc");

                WriteIO.Encryption.Append("aes256-cbc");
                WriteIO.Encryption.Append("aes128-cbc");
                WriteIO.Encryption.Append("3des-cbc");
                WriteIO.Encryption.Append("blowfish-cbc");
                WriteIO.Encryption.Append("cast128-cbc");
            }

            compress = (comp == null || comp.Length <= 0) ? null : comp.Split(',');
            if (compress != null && compress.Length > 0) 
            {
                ReadIO.Compression.Append(compress);
                WriteIO.Compression.Append(compress);
            }
            else
            {
                // With no configured compression list, only "none" is offered.
                ReadIO.Compression.Append("none");
                WriteIO.Compression.Append("none");
            }

            hmac = (mac == null || mac.Length <= 0) ? null : mac.Split(',');
            if (hmac != null && hmac.Length > 0) 
            {
                ReadIO.HMAC.Append(hmac);
                WriteIO.HMAC.Append(hmac);
            }
            else 
            {
                // Default MAC list, with hmac-sha1 preferred over hmac-md5.
                ReadIO.HMAC.Append("hmac-sha1");
                ReadIO.HMAC.Append("hmac-md5");

                WriteIO.HMAC.Append("hmac-sha1");
                WriteIO.HMAC.Append("hmac-md5");
            }

        }

        /// <summary>
        /// Unlike the other log methods, this one can log a user name before the User property is
        /// set.
        /// </summary>
        public void LogUser(LogLevel level, LogSeverity severity, LogType type, string username, string hostname, string msgID, params object[] args)
        {
            // m_strUser is null only while no user has been assigned. After assignment it is the
            // user name or an empty string, and the parameter is ignored.
            string sTmpUser = (m_strUser != null) ? m_strUser : username;

            // GetHashCode() serves as the session id, matching `SessionID`, so all entries from
            // one connection share it.
            UtilAPI.Core.Log(level, GetHashCode(), sTmpUser, m_strHost,
                m_strServerAddress, m_nServerPort, m_strClientAddress, m_nClientPort,
                severity, type, null, null, null,
                ServiceName, 0, 0, 0, null, msgID, args);
        }
        
        public void Log(LogLevel level, LogSeverity severity, LogType type, uint errnum, 
                        string msgID, params object[] args)
        {
            UtilAPI.Core.Log(level, GetHashCode(), m_strUser, m_strHost,
                m_strServerAddress, m_nServerPort, m_strClientAddress, m_nClientPort,
                severity, type, null, null, null,
                ServiceName, 0, 0, errnum, null, msgID, args);
        }

        /// <summary>
        /// Same as `Log` but also records the FTP command and its parameters.
        /// </summary>
        public void FTPLog(LogLevel level, LogSeverity severity, LogType type, 
                           string cmd, string cmdParams, uint errnum, 
                           string msgID, params object[] args)
        {
            UtilAPI.Core.Log(level, GetHashCode(), m_strUser, m_strHost,
                m_strServerAddress, m_nServerPort, m_strClientAddress, m_nClientPort,
                severity, type, cmd, cmdParams, null,
                ServiceName, 0, 0, errnum, null, msgID, args);
        }

        /// <summary>
        /// The full form; here the caller supplies the service name instead of `ServiceName`.
        /// </summary>
        public void Log(LogLevel level, LogSeverity severity, LogType type, string cmd, 
                        string cmdParams, string filename, string service, ulong filesize, 
                        uint xfertime, uint errnum, byte[] signature, string msgID, params object[] args)
        {
            UtilAPI.Core.Log(level, GetHashCode(), m_strUser, m_strHost,
                m_strServerAddress, m_nServerPort, m_strClientAddress, m_nClientPort,
                severity, type, cmd, cmdParams, filename,
                service, filesize, xfertime, errnum, signature, msgID, args);
        }

        /// <summary>
        /// With no host this does nothing. Log types other than the four listed are not counted.
        /// </summary>
        public void IncErrorByType( LogType type)
        {
            if(Host != null)
            {
                switch(type)
                {
                    case LogType.LogTypeNet:
                        Host.IncNetErrors();
                        break;
                    case LogType.LogTypeUser:
                        Host.IncUserErrors();
                        break;
                    case LogType.LogTypeOS:
                        Host.IncOSErrors();
                        break;
                    case LogType.LogTypeProtocol:
                        Host.IncProtocolErrors();
                        break;
        
                }
            }
        }

        /// <summary>
        /// Does nothing unless host, user and home folder are all non-null, in which case m_BWLimit
        /// also keeps its previous value.
        /// </summary>
        public void GetUserData(Folder homeFolder)
        {
            if (Host != null && User != null && homeFolder != null)
            {
                // An existing usage record for this host and user is reused as is; the user's
                // rules are read and the folder scanned only when none exists.
                m_QuotaUsage = UtilAPI.Core.GetQuotaUsage(Host, User);

                if (m_QuotaUsage == null)
                {
                    uint nMaxFileCount = 0;
                    uint nFileCountThreshold = 0;

                    User.GetFileQuota(ref m_fileCountQR, ref m_fileCountTR);

                    if (m_fileCountQR != null)
                    {
                        nMaxFileCount = m_fileCountQR.MaxFileCount;
                        // The "no limit" and "no threshold" sentinels become 0 here, so 0 means
                        // unlimited until they are mapped back in the `AddQuotaUsage` call.
                        if (nMaxFileCount == SessionQuotaUsage.NO_FILE_LIMIT)
                            nMaxFileCount = 0;
                    }

                    if (m_fileCountTR != null)
                    {
                        nFileCountThreshold = m_fileCountTR.QuotaCountThreshold;
                        if (nFileCountThreshold == SessionQuotaUsage.NO_FILE_THRESHOLD)
                            nFileCountThreshold = 0;
                    }

                    long nTotalFileSize = 0;
                    long nFileSizeThreshold = 0;

                    User.GetSpaceQuota(ref m_diskSpaceQR, ref m_diskSpaceTR);

                    // Only a positive limit that is not the sentinel is converted to bytes;
                    // otherwise the size stays 0, meaning unlimited.
                    if (m_diskSpaceQR != null &&
                        m_diskSpaceQR.MaxDiskSpace != SessionQuotaUsage.NO_FILE_LIMIT && m_diskSpaceQR.MaxDiskSpace > 0)
                        nTotalFileSize = CalculateBytes(m_diskSpaceQR.MaxDiskSpace, m_diskSpaceQR.MaxDiskSpaceUnits);

                    if (m_diskSpaceTR != null &&
                        m_diskSpaceTR.QuotaSpaceThreshold != SessionQuotaUsage.NO_FILE_LIMIT && m_diskSpaceTR.QuotaSpaceThreshold > 0)
                        nFileSizeThreshold = CalculateBytes(m_diskSpaceTR.QuotaSpaceThreshold, m_diskSpaceTR.QuotaSpaceThresholdUnits);

                    QuotaUsageInfo totalUsageInfo = new QuotaUsageInfo();
                    // The recursive scan of the home folder runs only if some limit or threshold
                    // is active. Otherwise the usage starts from an empty QuotaUsageInfo.
                    if (nTotalFileSize != 0 || nMaxFileCount != 0 || nFileCountThreshold != 0 || nFileSizeThreshold != 0)
                        homeFolder.GetQuotaUsageInfo(ref totalUsageInfo, true/*recursive*/);

                    // Each 0 is turned back into the matching sentinel, so for example a file
                    // count of 0 is passed as NO_FILE_LIMIT.
                    m_QuotaUsage = UtilAPI.Core.AddQuotaUsage(
                        Host, User, ref totalUsageInfo,
                        (nMaxFileCount == 0) ? SessionQuotaUsage.NO_FILE_LIMIT : nMaxFileCount,
                        (nTotalFileSize == 0) ? SessionQuotaUsage.NO_SPACE_LIMIT : (ulong)nTotalFileSize,
                        (nFileCountThreshold == 0) ? SessionQuotaUsage.NO_FILE_THRESHOLD : nFileCountThreshold,
                        (nFileSizeThreshold == 0) ? SessionQuotaUsage.NO_SPACE_THRESHOLD : (ulong)nFileSizeThreshold);
                }

                if (Host != null && Notification != null)
                    Notification.SetDataSource(Host, User);

                m_BWLimit = User.GetBWLimit();
                if (m_BWLimit > 0)
                {
                    // The limit is logged as configured and then multiplied by 1000 for internal
                    // use. For example, a configured 50 is logged as 50 and stored as 50000.
                    Log(LogLevel.LVL_PROGRESS, LogSeverity.SEV_INFORMATION, LogType.GENERAL, 0, 
                        "Info.BWLimit", m_BWLimit);
                    m_BWLimit *= 1000;
                }
            }
        }

        /// <summary>
        /// The units codes are 0, 1 and 2 for kilo, mega and giga, each a power of 1024. For
        /// example, amount 5 with units 1 gives 5 × 1048576 = 5242880. Any other code returns the
        /// amount unchanged.
        /// </summary>
        private long CalculateBytes(long amount, long units)
        {
            long value = amount;

            switch (units)
            {
                case 0:         // Kilobytes
                    value *= 1024;
                    break;
                case 1:         // Megabytes
                    value *= (1024 * 1024);
                    break;
                case 2:         // Gigabytes
                    value *= (1024 * 1024 * 1024);
                    break;
            }

            return value;
        }

        /// <summary>
        /// The reported total adds bytes that were not counted in the usage. For example, a usage
        /// of 1000 bytes plus 200 bytes not added reports 1200. QuotaUsage is dereferenced, so it
        /// must already be set.
        /// </summary>
        public void SendQuotaNotification(PARSENotiEvent nEvent, string srcFile, ulong nBytesNotAdded)
        {
            UtilAPI.QuotaUsageInfo usageinfo = new UtilAPI.QuotaUsageInfo();
            QuotaUsage.GetQuotaUsageInfo(ref usageinfo);

            m_Notification.SendQuotaNotification(nEvent, m_Host, m_User, this.GetHashCode(),
                                                 usageinfo.m_nFileCount,
                                                 usageinfo.m_nTotalFileSize + nBytesNotAdded,
                                                 null/*QuotaRule qr*/, srcFile);
        }

        /// <summary>
        /// Reports the current count and size unchanged. Like the overload above, it needs a
        /// non-null QuotaUsage.
        /// </summary>
        public void SendQuotaNotification(PARSENotiEvent nEvent, string srcFile)
        {
            UtilAPI.QuotaUsageInfo usageinfo = new UtilAPI.QuotaUsageInfo();
            QuotaUsage.GetQuotaUsageInfo(ref usageinfo);

            m_Notification.SendQuotaNotification(nEvent, m_Host, m_User, GetHashCode(),
                                                 usageinfo.m_nFileCount, usageinfo.m_nTotalFileSize,
                                                 null/*QuotaRule qr*/, srcFile);
        }

        /// <summary>
        /// m_User is dereferenced here, so this needs an authenticated user.
        /// </summary>
        public void SendNotification(PARSENotiEvent nEvent, string pSrcFile, string pDstFile)
        {
            m_Notification.SendNotification(nEvent, GetHashCode(), m_User.UserName, pSrcFile, pDstFile);
        }

        /// <summary>
        /// Same value that the log and notification calls pass, which links a session's log entries
        /// and notifications to one id.
        /// </summary>
        public int SessionID
        {
            get
            {
                return GetHashCode();
            }
        }
        public string ServiceName
        {
            get
            {
                // ServiceType.FTP falls through to the default "FTP".
                switch (m_nServiceType)
                {
                    case SSHServerAPI.Transport.ServiceType.ExplicitSSL:
                        return "FTP/SSL";
                    case SSHServerAPI.Transport.ServiceType.ImplicitSSL:
                        return "FTPS";
                    case SSHServerAPI.Transport.ServiceType.SSH:
                        return "SSH";
                }
                return "FTP";
            }
        }
        public SSHServerAPI.Transport.ServiceType ServiceType
        {
            get
            {
                return m_nServiceType;
            }
            set
            {
                m_nServiceType = value;
            }
        }

        
        /// <summary>
        /// Created with the session and released in `Dispose`.
        /// </summary>
        private UtilAPI.ParseNotification m_Notification = new UtilAPI.ParseNotification();
                        
        private User m_User;
        private Host m_Host;
        private BaseTransport m_Core;
        private SSHListener m_Listener;
        private string m_strClientAddress			= "";
        private string m_strServerAddress			= "";
        private bool m_KeyExchanged			= false;
        private SSHServerAPI.Transport.ServiceType m_nServiceType     = SSHServerAPI.Transport.ServiceType.FTP;

        private QuotaRule m_fileCountQR;
        private QuotaRule m_fileCountTR;
        private QuotaRule m_diskSpaceQR;
        private QuotaRule m_diskSpaceTR;
        private uint m_BWLimit;
        
        private SessionQuotaUsage m_QuotaUsage;
        private int m_nClientPort;
        private int m_nServerPort;
        /// <summary>
        /// Cached name strings read by the log methods; see the Host and User setters.
        /// </summary>
        private string m_strUser;
        private string m_strHost;

        /// <summary>
        /// SSH banners are complete strings, while the FTP banners carry composite-format
        /// placeholders.
        /// </summary>
        static readonly string s_strSSHFullServerVersion			= "SSH-2.0-WS_FTP-SSH_1.1";
        static readonly string s_strSSHShortServerVersion			= "SSH-2.0";
        static readonly string s_strFTPFullServerVersion			= "220{0}{1} {2}2 WS_FTP Server 6.1({3})";
        static readonly string s_strFTPShortServerVersion			= "220{0}FTP";
    }
 
}
