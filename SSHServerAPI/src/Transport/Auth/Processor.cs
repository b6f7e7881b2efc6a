using System;
using System.Security.Cryptography;
using System.Collections;

using UtilAPI;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using SSHServerAPI.Transport;

namespace SSHServerAPI.Transport.Auth
{
	public class Processor : SSHServerAPI.Transport.Processor
	{
		private enum AuthState {
			INIT = 0,
			PK,
			PWD,
			HB
		};

		public static string Auth_NONE  = "none";
		public static string Auth_PK    = "publickey";
		public static string Auth_PWD   = "password";
		public static string Auth_HB    = "hostbased";

		public static string ServiceName = "ssh-userauth";

		private ArrayList     m_AvailMethods;
		private string        m_ServiceName;		
		private string        m_MethodName;
		private AuthState     m_AuthState;
		private uint          m_FailedLoginLimit;
		private uint          m_FailedLoginTries;

		private User          m_AuthUser = null;
		private Host          m_AuthHost = null;
		private string        m_FQUserName = null;

		// true if the server requests a password change
		private bool          m_bServerReqPwdChange;

		public Processor() : base()
		{
		}
		
		public override void Start()
		{
			// send our doing the "trust me" on the "ssh-connection"
			// this is to let the client start immediately 
			// just like the cisco's devices do

			PacketOut pOut = new PacketOut();
			pOut.BuildServiceAccept(ServiceName);
			Core.SendPacket(pOut);

			string strBanner = Core.ServerSession.Listener.Banner;
			if (strBanner != null && strBanner.Length > 0) {
				string strMessage;
				if (Core.ClientIPEndPoint.Address != null) {
					strMessage = UtilAPI.Core.FormatBannerMessage(strBanner, Core.ClientIPEndPoint.Address.ToString());
				} else {
					strMessage = strBanner;
				}
				pOut = new PacketOut();
				pOut.WritePacketType(PacketType.Userauth_Banner);
				pOut.Payload.WritePrefixedStringUTF8(strMessage);
				pOut.Payload.WritePrefixedString(String.Empty);
				Core.SendPacket(pOut);
			}

			m_AvailMethods = new ArrayList();
			
			if (Core.ServerSession.Listener.PKAuthEnabled) {
				m_AvailMethods.Add(Processor.Auth_PK);
			}

			if (Core.ServerSession.Listener.PwdAuthEnabled) {
				m_AvailMethods.Add(Processor.Auth_PWD);
			}

			if (m_AvailMethods.Count == 0) {
				Core.ServerSession.Log(LogLevel.Error, LogSeverity.Error, LogType._Server, 0, "Error.NoAuthMethodEnable");
			}

			m_AuthHost = null;
			m_AuthUser = null;
			m_FailedLoginLimit = 0;
			m_FailedLoginTries = 0;

			m_AuthState = AuthState.INIT;
		}

		public override bool Process()
		{
			//
			// SSH_MSG_USERAUTH_REQUST from client can be:
			// 1. username - fully qualifed username@hostname 
			//		this name will be mapped to the correct host/user (not everytime cause a host lookup)
			//		we need this call to see how to negociatiate the auth method with this client
			//
			//	actual authentication happens with the 
			// 2. non-username - which should be the same qualified usernameread 
			//		that was sent with the initial auth request
			// 3. SSH2MessageType (e.g. PublicKey)
			// 4. EncryptedMessage, which is the actual authentication data that is encrypted
			//
			PacketIn.ParseAuthRequest();
			UtilAPI.Core.IncLogonAttempts();
			string strUser = PacketIn.Buffer.ReadPrefixedString();

			if (UtilAPI.Core.IsOKToRun() == false) {
				Core.ServerSession.Log(LogLevel.Error, LogSeverity.Error, LogType.Unknown, 0, "Error.Expired");
				Core.Disconnect(DisconnectCode.ServiceNotAvailable, "Error.Expired");
				return true;
			}

			//check to see if we need a new lookup or not
			if (m_AuthUser == null || m_AuthUser.UserName != strUser) {
				// A new user name replaces the previous lookup, so the connection slot taken for
				// the old host/user is released first. System administrators never took a slot, so
				// they are skipped.
				if (m_AuthHost != null && m_AuthUser.SysAdmin == false) {
					//need to decrement on the previous connection
					m_AuthHost.DecrementConnection(m_AuthUser.AnonUser);
				}

				// we have to look up host/user
				GetHostUserByName(strUser, out m_AuthHost, out m_AuthUser);
				m_FQUserName = strUser;

				if(m_AuthHost == null) {
					// there is no host of such name, kick him out
					Core.ServerSession.LogUser(UtilAPI.LogLevel.Error, LogSeverity.Error, LogType.Authentication, strUser, "", "Error.NoHost");
					Core.Disconnect(DisconnectCode.ServiceNotAvailable, "Error.NoHost");
					return true;
				}

				System.Net.IPAddress clientIP = (Core.ClientIPEndPoint != null) ? Core.ClientIPEndPoint.Address : null;
				if (clientIP == null || m_AuthHost.ShouldDenyAccess(clientIP)) {
					// this host does not this client to access
					Core.ServerSession.LogUser(UtilAPI.LogLevel.Error, LogSeverity.Error, LogType.Authentication, strUser, m_AuthHost.HostName, "Error.GrantAccess");
					Core.Disconnect(DisconnectCode.ServiceNotAvailable, "Error.GrantAccess");
					return true;
				}

				if (m_AuthUser == null) {
					// there is no user of such name, send user-authentication-failure 
					// make sure that we attempt the rest of the login regardless (hence the m_AuthUser==null) rather than the disconnect code below
					Core.ServerSession.LogUser(UtilAPI.LogLevel.Error, LogSeverity.Error, LogType.Authentication, strUser, m_AuthHost.HostName, "Error.NoUser");
					Core.ServerSession.Notification.SendLoginNotification(PARSENotiEvent.LoginFailedNoSuchUser, m_AuthHost, m_AuthUser, 0, strUser);
					// The host is cleared so that UserAuthFailed neither releases a slot that was
					// never taken nor dereferences the null user.
					m_AuthHost = null;  //do not keep the host since we never do a null check if this has been acquired
					return UserAuthFailed(false);
				}

				if (m_AuthUser.AccountDisabled) {
					// this account has been disabled, kick him/her out
					Core.ServerSession.User = m_AuthUser;
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.DisableAccount");
					Core.ServerSession.Notification.SendLoginNotification(PARSENotiEvent.LoginFailedNoSuchUser, m_AuthHost, m_AuthUser, 0, null);
					Core.Disconnect(DisconnectCode.ServiceNotAvailable, "Error.DisableAccount");
					return true;
				}

				if (m_AuthUser.IsExpired()) {
					// we have the expiration set, and current time is 
					// past the expiration date, so we need to block this login
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.AccountExpired");
					Core.ServerSession.Notification.SendLoginNotification(PARSENotiEvent.LoginFailedAccountExpired, m_AuthHost, m_AuthUser, 0, null);
					Core.Disconnect(DisconnectCode.ServiceNotAvailable, "Error.AccountExpired");
					return true;
				}

				// we have a valid unexpired account
				m_FailedLoginTries = m_AuthUser.FailedLoginCount;

				bool bOK = true;	// this has to be overriden if !SysAdmin

				// - check the total connections to make sure
				// we are still allowed to connect to this host
				if (m_AuthUser.SysAdmin == false) { 
					// only non-admin users are going to get checked for max-connections
					bOK = m_AuthHost.IncrementConnection(m_AuthUser.AnonUser);
				}
						
				if (bOK == false) {
					// this host has allowed max connections
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, 
							"Error.TooManyConnections", m_AuthHost.HostName);

					Core.Disconnect(DisconnectCode.TooManyConnections);
					return true;
				}

				m_AuthState = AuthState.INIT;
			}
			
			//
			// the next string portion is the service name ("ssh-connection"
			// or "ssh-userauth"
			//
			string strServiceName = PacketIn.Buffer.ReadPrefixedString();

			//if the service has changed from the previous one then restart the auth state machine
			if (m_ServiceName == null || m_ServiceName != strServiceName) {
				m_AuthState = AuthState.INIT;
				m_ServiceName = strServiceName;
				// Only "ssh-connection" is accepted. Any other service releases the slot and
				// disconnects.
				if (m_ServiceName != "ssh-connection") {
					if (m_AuthUser.SysAdmin == false) {
						m_AuthHost.DecrementConnection(m_AuthUser.AnonUser);
					}
					LogUser(LogLevel.Error, LogSeverity.Error, LogType._Server, "Error.UnexpectedService", m_ServiceName);
					Core.Disconnect(DisconnectCode.ServiceNotAvailable);
					return true;
				}
			}

			//
			// next string is the auth-method-name: hostbased, password, or publickey
			//
			string strMethodName = PacketIn.Buffer.ReadPrefixedString();

			//if the auth state is back in INIT, then we are back to square one, and need to renegotiate authentication
			if (m_AuthState == AuthState.INIT) {
				m_MethodName = strMethodName;
				LogUser (LogLevel.Debug, LogSeverity.Alert, LogType.Unknown, "Info.BeginAuth", m_MethodName);
			} else if (m_MethodName != strMethodName) {
				// The method name cannot be changed throughout the authentication process
				if (m_AuthUser.SysAdmin == false) {
					m_AuthHost.DecrementConnection(m_AuthUser.AnonUser);
				}
				LogUser (LogLevel.Error, LogSeverity.Error, LogType._Server, "Error.AuthMethodChanged", m_MethodName, strMethodName);
				Core.Disconnect(DisconnectCode.ByApplication);
				return true;
			}

			if (String.Compare(m_MethodName, Processor.Auth_PWD, StringComparison.OrdinalIgnoreCase) == 0) {
				m_AuthState = AuthState.PWD;
				return ProcessPwdAuth();
			} else if (String.Compare(m_MethodName, Processor.Auth_PK, StringComparison.OrdinalIgnoreCase) == 0) {
				m_AuthState = AuthState.PK;
				return ProcessPubKeyAuth();
			} else if (String.Compare(m_MethodName, Processor.Auth_HB, StringComparison.OrdinalIgnoreCase) == 0) {
				m_AuthState = AuthState.HB;
				return ProcessHostBasedAuth();
			} else if (String.Compare(m_MethodName, Processor.Auth_NONE, StringComparison.OrdinalIgnoreCase) != 0)
				LogUser (LogLevel.Info, LogSeverity.Error, LogType.Authentication, "Error.MethodNotSupported", m_MethodName);
			
			// something really went wrong
			return UserAuthFailed(false);
		}

		protected bool ProcessPubKeyAuth()
		{
			if(Core.ServerSession.Listener.PKAuthEnabled == false) {
				LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.AuthMethodDisabled", m_MethodName);
				return UserAuthFailed(false);
			}

			// Hosts whose accounts come from local databases only allow password login.
			if (m_AuthHost != null && (m_AuthHost.AuthDBType == AuthDBType.LOCAL_SINGLE || m_AuthHost.AuthDBType == AuthDBType.LOCAL_TLIST)) {
				LogUser (LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Public Key Authentication Not Allowed");
				return UserAuthFailed(false);
			}
			
			// if this is FALSE we are attempting a "test" for key indentity
			bool bQuery = !PacketIn.Buffer.ReadBool();

			string strPubKeyAlgo = PacketIn.Buffer.ReadPrefixedString();

			if (!IsSupportedPubKeyAlgo(strPubKeyAlgo)) {
				LogUser(LogLevel.Error, LogSeverity.Error, LogType._Server, "Error.UnsupportedPubKeyAlgo", strPubKeyAlgo);
				return UserAuthFailed(false);
			}
			
			// A zero-length key blob is rejected before parsing.
			if (PacketIn.Buffer.ReadInt32(true) == 0) {
				LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.FailedAuth", m_MethodName);
				return UserAuthFailed(false);
			}

			SSHPubKeyFormat keyClient = new SSHPubKeyFormat();
			keyClient.Parse(PacketIn.Buffer);

			// verify that this client key is authorized
			if (VerifyClientKey(keyClient) == false) {
				//errors are logged in VerifyClientKey
				return UserAuthFailed(false);
			}
		
			LogUser(LogLevel.Debug, LogSeverity.Alert, LogType.Unknown, "Info.VerifyClientKey", keyClient.GetFingerprint());
					
			if (bQuery) {
                PacketOut pOut = new PacketOut();
                pOut.WritePacketType(PacketType.Userauth_PK_OK);
                pOut.Payload.WritePrefixedString(keyClient.KeyID);
                pOut.Payload.WriteStream(keyClient.ToStream(), true);
                Core.SendPacket(pOut);

                // sent, but NOT OK yet
                return false;
			} else {
				// verify the signature
		                if (VerifySignature(keyClient)) {
					// everything is OK
					return UserAuthSucceeded();
				} else {
					string strReason = String.Format("{0}:{1}", UtilAPI.Core.GetString("Error.VerifySignature"), m_strVerifyFailedReason);
					LogUser (LogLevel.Error, LogSeverity.Error, LogType.Authentication, strReason);
					return UserAuthFailed(false);
				}
			}
		}

		private string m_strVerifyFailedReason = String.Empty;

		protected bool ProcessHostBasedAuth()
		{
			// Host-based login is not supported. It fails as a refused method does: UserAuthFailed
			// releases the slot and sends the methods that are left.

			// not supported
			return UserAuthFailed(false);
		}

		protected bool ProcessPwdAuth()
		{
			bool bChangePwd = PacketIn.Buffer.ReadBool();
			string strPwd = PacketIn.Buffer.ReadPrefixedString();

			if (Core.ServerSession.Listener.PwdAuthEnabled &&
				m_AuthUser.Authenticate(strPwd)) {

				// make sure that if it's time to change the password, do so
				if ((m_AuthUser.PassExpireOption>0) && (m_AuthUser.DaysToExpirePassword() <= 0)) { 
					// we've passed the password exp, inform the client that we need a change
					m_bServerReqPwdChange = true;
				}

				// additionally, if the user requested one force ourselves to ask for a password change
				if (m_AuthUser.ForceChangePassword) {
					m_bServerReqPwdChange = true;
				}

				// The new password is read only after the old one has been verified, so a wrong
				// old password never changes anything.
				if (bChangePwd) {	// if this is TRUE, the new password follows the old one
					string strNewPwd = PacketIn.Buffer.ReadPrefixedString();

					// chnage the password
					if (!m_AuthUser.AllowPassChange) { // this user cannot change passwords
						LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.AllowChangePwd"); // you're not allowed to change your password!

						// kick em out - they're trying to pull something bad
						return UserAuthFailed(false);
					} else if(m_AuthUser.SetPassword(strNewPwd)) {
						// success
						LogUser(LogLevel.Info, LogSeverity.Information, LogType.Session, "Info.PasswordChanged");
						// The force flag is cleared only after the new password has been stored.
						m_AuthUser.ForceChangePassword = false;
						
						return UserAuthSucceeded();
					} else {
						LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.ChangePwd");
						// failed, send existing password change packet	
						PacketOut pOut = new PacketOut();
						// When setting the new password fails, the client is asked again for a
						// change. Returning false keeps the session in the PWD state.
						pOut.WritePacketType(SSHCommonAPI.Transport.PacketType.Userauth_PWChangeReq);
						pOut.Payload.WritePrefixedString(UtilAPI.Core.GetString("Error.ChangePwd"));
						pOut.Payload.WritePrefixedString("");
						Core.SendPacket(pOut);
						return false;
					}
				} else if (m_bServerReqPwdChange) { 
					// send host's default change message and let user log in after
					PacketOut pOut = new PacketOut();
					// The correct password was given but a change is required, so the login stays
					// pending until the client sends a request with a new password.
					pOut.WritePacketType(SSHCommonAPI.Transport.PacketType.Userauth_PWChangeReq);
					pOut.Payload.WritePrefixedString(UtilAPI.Core.GetString("Info.PasswordExpired"));
					pOut.Payload.WritePrefixedString("");
					Core.SendPacket(pOut);
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.PasswordExpired");
					Core.ServerSession.Notification.SendLoginNotification(PARSENotiEvent.LoginFailedPasswordExpired, m_AuthHost, m_AuthUser, 0, null);
					return false;
				} else {
					// success
					return UserAuthSucceeded();
				}
			} else {
				if (Core.ServerSession.Listener.PwdAuthEnabled == false) {
					LogUser(LogLevel.Info, LogSeverity.Alert, LogType.Unknown, "Error.AuthMethodDisabled", m_MethodName);
				} else if (m_AuthUser.IsExpired()) {
					// we have the expiration set, and current time is 
					// past the expiration date, so we need to block this login
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.AccountExpired");
					Core.ServerSession.Notification.SendLoginNotification(PARSENotiEvent.LoginFailedAccountExpired, m_AuthHost, m_AuthUser, 0, null);
					if (m_AuthUser.SysAdmin == false) {
						m_AuthHost.DecrementConnection(m_AuthUser.AnonUser);
					}
					Core.Disconnect(DisconnectCode.ServiceNotAvailable, "Error.AccountExpired");
					return true;
				} else if (m_AuthUser.AccountDisabled) {
					Core.ServerSession.User = m_AuthUser;
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.DisableAccount");
					Core.ServerSession.Notification.SendLoginNotification(PARSENotiEvent.LoginFailedNoSuchUser, m_AuthHost, m_AuthUser, 0, null);
					Core.Disconnect(DisconnectCode.ServiceNotAvailable, "Error.DisableAccount");
					return true;
				} else if (m_bServerReqPwdChange) {
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.PasswordExpired");
					Core.ServerSession.Notification.SendLoginNotification(PARSENotiEvent.LoginFailedPasswordExpired, m_AuthHost, m_AuthUser, 0, null);
				} else {
					Core.ServerSession.User = m_AuthUser;
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.FailedAuth", m_MethodName);
					// The session user is set only so that the log line carries the name, then
					// cleared so a failed login leaves no user on the session.
					Core.ServerSession.User = null;
				}
			}
			// something really went wrong
			return UserAuthFailed(false);
		}
		
		protected bool UserAuthSucceeded()
		{
			// success
			m_FailedLoginTries = 0;
			// The stored failure count is reset on every success, not only when it was above zero.
			m_AuthUser.SetFailedLoginCount(0); 

			// remove the authenticated method from further consideration
			m_AvailMethods.Remove(m_MethodName);

			// Send success packet
			PacketOut pOut = new PacketOut();
			pOut.WritePacketType(SSHCommonAPI.Transport.PacketType.Userauth_Success);
			Core.SendPacket(pOut);

			Core.ServerSession.Host = m_AuthHost;
			Core.ServerSession.User = m_AuthUser;

			// These have been copied to the ServerSession
			m_AuthHost = null;
			m_AuthUser = null;

			Core.ServerSession.Log(LogLevel.Info, LogSeverity.Information, LogType.Session, 0, "Info.EndAuth", m_MethodName);

			return true;
		}

		protected bool UserAuthFailed(bool bPartialSuccess)
		{
			// The slot is released on every failure. A retry goes back through the lookup in
			// Process, because m_AuthUser is cleared below, and takes the slot again.
			if (m_AuthHost != null && m_AuthUser.SysAdmin == false) {
				// decrement counter only IF !SysAdmin
				m_AuthHost.DecrementConnection(m_AuthUser.AnonUser);
			}

			///////////////////
			// check to see how many login approaches we have taken
			///////////////////
			m_FailedLoginTries++;

			// assuming a prior login rule has been established,
			// get the # of failed logins that should trigger the next operation
			if (m_AuthUser != null) {
				m_AuthUser.SetFailedLoginCount(m_FailedLoginTries); 
				//then check how many failed login attempts have happened
				uint uThreshold = 0;
				using (LoginRule rule = m_AuthUser.GetFailedLoginThresholdRule()) {
					if (rule != null) {
						uThreshold = rule.FailedLoginLimit;
					}
				}

				// Limits are exceeded only when the tries are strictly above them. For example,
				// with a limit of 3 the action fires on the 4th failure. A limit of 0 turns the
				// check off.
				if (0 < uThreshold && uThreshold < m_FailedLoginTries) {
					Core.ServerSession.Notification.SendLoginNotification(PARSENotiEvent.LoginFailedLimitThresholdReached, m_AuthHost, m_AuthUser, m_FailedLoginTries, null);
				}
				uint uDisableLimit = 0;
				using (LoginRule rule = m_AuthUser.GetFailedLoginLimitRule(true)) {
					if (rule != null) {
						uDisableLimit = rule.FailedLoginLimit;
					}
				}
				//if we have hit the threshold for disabling an account, then disable the account, and try the default limit anyway
				if (0 < uDisableLimit && uDisableLimit < m_FailedLoginTries) {
					m_AuthUser.SetAccountDisabled(true);
					LogUser(LogLevel.Info, LogSeverity.Alert, LogType.Unknown, "Error.DisableAccount");
				}

				using (LoginRule rule = m_AuthUser.GetFailedLoginLimitRule(false)) {
					if (rule != null) {
						m_FailedLoginLimit = rule.FailedLoginLimit;
					}
				}
				// m_FailedLoginLimit keeps its last value if no rule is found, so a limit read
				// earlier on this connection stays in force.
				if (0 < m_FailedLoginLimit && m_FailedLoginLimit < m_FailedLoginTries) {
					// we have reached the limit for failed login attempt,
					// we need to free the host slot and kick this user out
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.FailedLoginLimit");
					Core.Disconnect(DisconnectCode.ServiceNotAvailable, "Error.FailedLoginLimit");
					return true;
				}
			}

			if (m_AuthHost != null) {
				m_AuthHost = null;
			}

			if (m_AuthUser != null) {
				m_AuthUser = null;
			}

			// Send a failure packet back 
			System.Text.StringBuilder sbMethods = new System.Text.StringBuilder();
			for (int i=0; i<m_AvailMethods.Count; i++) {
				if (i != 0) {
					sbMethods.Append (',');
				}
				sbMethods.Append((string) m_AvailMethods[i]);
			}

			string strMethods = sbMethods.ToString();

			// An empty method list means nothing is left to offer, so the client is disconnected
			// instead of being sent an empty failure list.
			if (strMethods.Length > 0) {
				PacketOut pOut = new PacketOut();
				pOut.BuildUserAuthFailure(sbMethods.ToString(), bPartialSuccess);
				Core.SendPacket(pOut);
				
				return false;
			}
			// else
			LogUser(LogLevel.Error, LogSeverity.Error, LogType._Server, "Error.NoAuthMethods");
			Core.Disconnect(DisconnectCode.NoMoreAuthMethodsAvailable);
			return true;
		}

		private void GetHostUserByName(string strUserHost, out Host host, out User user)
		{
			//extract user and host name
			string strUserName = null;
			string strHostName = null;
			// Only the first separator splits the string, so "a@b@c" gives user "a" and host
			// "b@c". With no separator the host name stays null and the cache lookup decides the
			// host.
			int iHostSeperatorLocation = strUserHost.IndexOf( UtilAPI.Core.GetHostSeparator() );
			if (iHostSeperatorLocation >= 0)
			{
				// if there is a host separator, then host+user name are explicitly sent by the client
				strUserName = strUserHost.Substring(0, iHostSeperatorLocation);
				strHostName = strUserHost.Substring(iHostSeperatorLocation + 1);
			}
			else {
				// otherwise, only the username was sent by the client, server will match the user based on CSR
				strUserName = strUserHost;
			}
			
			// Retrieve the host from its name
			host = Core.ServerSession.Listener.GetHostFromCache(strHostName);
			
			// Retrive the user from its name
			user = (host != null) ? host.GetUserByName(strUserName) : null;
		}
			
		private bool VerifyClientKey(SSHPubKeyFormat ClientKey)
		{
			// Only RSA and DSS client keys are accepted. Other algorithms fail without a log
			// entry.
			if (!ClientKey.IsRSAKey && !ClientKey.IsDSSKey) { // accept only DSA and RSA
				return false;
			}
			using (Certificate cert = UtilAPI.Core.GetCertificateByID(m_AuthUser.SSLCertID)) {
				if (cert == null) {
					LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication, "Error.UserNoKey");
					return false;
				}

				byte[] data = cert.GetCertificate();
				if (data != null) {
					// The stored key is first tried in SSH base64 format. If that yields no RSA or
					// DSS key, it is loaded as a public key file.
					SSHPubKeyFormat key = SSHPubKeyFormat.FromBase64(data);
					if (key != null) {
						// key file can contain keys other than RSA&DSA
						if (key.IsDSSKey || key.IsRSAKey) {
							// they have to share the same type and default
							bool bEqual = ClientKey.IsEqual(key);
							if (!bEqual) {
								LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication,
									"Error.VerifyClientKey", ClientKey.GetFingerprint());
							}
							return bEqual;
						}
					}
					// try to load it as an OpenSSL key
					AsymmetricKey asyKey = new AsymmetricKey();
					if (asyKey.LoadPubKey(data))
					{
						key = new SSHPubKeyFormat();
						key.Parse(asyKey);
						bool bEqual = ClientKey.IsEqual(key);
						if (!bEqual)
						{
							LogUser(LogLevel.Error, LogSeverity.Error, LogType.Authentication,
								"Error.VerifyClientKey", ClientKey.GetFingerprint());
						}
						return bEqual;
					}
				}
			}
			return false; // other than RSA and DSA are not acceptable
		}

		private bool VerifySignature(SSHPubKeyFormat ClientKey)
		{
			int len = PacketIn.Buffer.ReadInt32(true);
			// A zero-length signature field means no signature was sent, so verification fails
			// before parsing.
			if (len == 0) {
				m_strVerifyFailedReason = "Invalid packet";
				return false;
			}

			SSHSignatureFormat signature	= new SSHSignatureFormat();
			signature.Parse(PacketIn.Buffer);
			if (!signature.IsWellFormed) {
				m_strVerifyFailedReason = "Ill formed signature";
				return false;
			}

			// The signature algorithm must match the key algorithm that was offered.
			if (ClientKey.KeyID != signature.KeyID) {
				m_strVerifyFailedReason = "Signature generated by a different signing key";
				return false;
			}

			// build the signed data packet
			SSH2BufferStream signedData = new SSH2BufferStream();

			signedData.WritePrefixedString(Core.ServerSession.ID.Hash);
			// The signed blob follows the SSH public key rule: session id, request type byte, user
			// name, service, "publickey", TRUE, algorithm and key blob. Any change in field order
			// or encoding makes every valid client signature fail.
			signedData.WriteByte((byte) PacketType.Userauth_Request);
			// The user name is the full string the client sent, separator and host part included,
			// because that is what the client signed; using only the bare user name would break
			// verification.
			signedData.WritePrefixedString(System.Text.Encoding.UTF8.GetBytes(m_FQUserName));
			signedData.WritePrefixedString(m_ServiceName);
			signedData.WritePrefixedString(Processor.Auth_PK);
			signedData.WriteBool(true);
			signedData.WritePrefixedString(ClientKey.KeyID);
			signedData.WriteStream(ClientKey.ToStream(), true);
			
			bool bOK = false;
			if (ClientKey.IsRSAKey) {
				bOK = VerifyRSASignature(ClientKey, signature, signedData.ToArray());
			} else {
				bOK = VerifyDSASignature(ClientKey, signature, signedData.ToArray());
			}

			return bOK;
		}
		
		private bool VerifyDSASignature(SSHPubKeyFormat ClientKey, SSHSignatureFormat signature, byte[] bufToHash)
		{
			bool bOK = false;
			using (SignatureVerifier signVerifier = new SignatureVerifier(SignatureVerifierType.DSA))
			{
				signVerifier.SetDSAParams(ClientKey.P, ClientKey.Q, ClientKey.G, ClientKey.Y);
				
				SHA1 sha1 = new SHA1CryptoServiceProvider();

				// The signed blob is hashed with SHA-1 before verification, as ssh-rsa and ssh-dss
				// signatures require.
				bOK = signVerifier.Verify(sha1.ComputeHash(bufToHash), signature.SignatureBlob);
				if (!bOK) {
					m_strVerifyFailedReason = signVerifier.Reason;
					if (String.IsNullOrEmpty(m_strVerifyFailedReason)) {
						m_strVerifyFailedReason = "Failed to verify DSA signature";
					}
				}
			}
			return bOK;
		}
		
		private bool VerifyRSASignature(SSHPubKeyFormat ClientKey, SSHSignatureFormat signature, byte[] bufToHash)
		{
			bool bOK = false;
			using (SignatureVerifier signVerifier = new SignatureVerifier(SignatureVerifierType.RSA))
			{
				signVerifier.SetRSAParams(ClientKey.E, ClientKey.N);

				SHA1 sha1 = new SHA1CryptoServiceProvider();

				bOK = signVerifier.Verify(sha1.ComputeHash(bufToHash), signature.SignatureBlob);
				if (!bOK) {
					m_strVerifyFailedReason = signVerifier.Reason;
					if (String.IsNullOrEmpty(m_strVerifyFailedReason)) {
						m_strVerifyFailedReason = "Failed to verify RSA signature";
					}
				}
			}
			return bOK;
		}

		private bool IsSupportedPubKeyAlgo(string strPubKeyAlgo)
		{
			// Client key algorithms are accepted only if they appear in the session's host key
			// algorithm set, using exact, case-sensitive matching.
			foreach (string base_algo in Core.ServerSession.HostKeyAlgorithms.Set)
			{
				if (base_algo == strPubKeyAlgo)
				{
					return true;
				}
			}
			return false;
		}

		// this will automatically add the appropriate host and user name
		// to have a proper graphic trail of what happened
		private void LogUser(LogLevel level, LogSeverity severity, LogType type, string msgID, params object[] args)
		{
			string	strHost = "";
			string	strUser = "";
			if (m_AuthHost != null) {
				strHost = m_AuthHost.HostName;
			}
			if (m_AuthUser != null) {
				strUser = m_AuthUser.UserName;
			}
			Core.ServerSession.LogUser(level, severity, type, strUser, strHost, msgID, args);
		}
	}
}
