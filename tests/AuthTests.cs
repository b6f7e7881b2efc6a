/*
 * Drives SSH user authentication over a loopback session. One test sends a full request through
 * Process, which the licence check refuses. The others use AuthBehindCheck, which reaches the
 * processor's private fields and GetHostUserByName by reflection. It can then hand
 * USERAUTH_REQUEST packets straight to the password, host-based and public-key steps. The tests
 * cover replies, connection slots, password changes, failed-login limits and key signatures.
 * Helpers read and check the server's reply packets.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using SSHCommonAPI;
using SSHCommonAPI.Transport;
using UtilAPI;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Auth.Processor from the point Process reaches after its licence check, which always refuses:
	/// the user looked up by the processor's own GetHostUserByName and, as Process does for a new
	/// name, the failed tries read and a connection slot taken.
	/// </summary>
	class AuthBehindCheck : SSHServerAPI.Transport.Auth.Processor
	{
		/// <summary>
		/// Start makes the server send SERVICE_ACCEPT and a banner; reading both here clears them,
		/// so each test's next ReadPacket sees the reply to its own request.
		/// </summary>
		public AuthBehindCheck(LoopbackSession session)
		{
			Core = session.Core;
			PacketIn = new PacketIn();
			Start();
			session.ReadPacket(PacketType.SSH_MSG_SERVICE_ACCEPT);
			session.ReadPacket(PacketType.SSH_MSG_USERAUTH_BANNER);
		}

		public User Lookup(string strUser, out Host host)
		{
			// GetHostUserByName returns host and user through out parameters; Invoke writes them
			// back into args[1] and args[2], which is why the array is built first.
			object[] args = { strUser, null, null };
			typeof(SSHServerAPI.Transport.Auth.Processor).GetMethod("GetHostUserByName", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, args);
			host = (Host)args[1];
			// Stored as Process would store them, so the later steps and UserAuthFailed find this
			// host and user.
			Set("m_AuthHost", host);
			Set("m_AuthUser", args[2]);
			Set("m_FQUserName", strUser);
			return (User)args[2];
		}

		/// <summary>
		/// A USERAUTH_REQUEST handed to the method's step with PacketIn after the method name;
		/// the fields follow the method name.
		/// </summary>
		public bool Request(string strUser, string strMethod, params object[] fields)
		{
			// The packet carries user, service and method, then the fields. The loop skips those
			// three strings so the step starts reading at its first field.
			PacketIn.Buffer = LoopbackSession.Packet(PacketType.SSH_MSG_USERAUTH_REQUEST, new object[] { strUser, "ssh-connection", strMethod }.Concat(fields).ToArray());
			PacketIn.ParseAuthRequest();
			for(int i = 0; i < 3; i++)
				PacketIn.Buffer.ReadPrefixedString();

			// A user is looked up only when the name changes. Repeated requests for the same name
			// keep the failed-try count and the slot already taken, as one login attempt does.
			User user = (User)Get("m_AuthUser");
			if(user == null || user.UserName != strUser)
			{
				Host host;
				user = Lookup(strUser, out host);
				Set("m_FailedLoginTries", user.FailedLoginCount);
				// A system administrator takes no slot; anyone else must get one, and with OneSlot
				// a second user would fail this assertion.
				Assert.True(user.SysAdmin || host.IncrementConnection(user.AnonUser));
			}
			Set("m_ServiceName", "ssh-connection");
			Set("m_MethodName", strMethod);
			// Auth_PWD and Auth_HB are the processor's method names; any other name goes to the
			// public-key step.
			return (strMethod == Auth_PWD) ? ProcessPwdAuth() : (strMethod == Auth_HB) ? ProcessHostBasedAuth() : ProcessPubKeyAuth();
		}

		// What Process does for a name the host does not know.
		public bool NoSuchUser()
		{
			// The host is cleared so the failure is handled as for an unknown name, not against
			// the host an earlier Lookup left set.
			Set("m_AuthHost", null);
			return UserAuthFailed(false);
		}

		private object Get(string strName)
		{
			// Reflection looks on the base type because GetField on the derived type does not
			// return private fields declared by a base class.
			return typeof(SSHServerAPI.Transport.Auth.Processor).GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
		}

		private void Set(string strName, object value)
		{
			typeof(SSHServerAPI.Transport.Auth.Processor).GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, value);
		}
	}

	public class AuthTests
	{
		private static void Disconnected(LoopbackSession s, string strMsgID)
		{
			// The reason must be ServiceNotAvailable and the text the message looked up by that
			// id.
			SSH2BufferStream packet = s.ReadPacket(PacketType.SSH_MSG_DISCONNECT);
			Assert.Equal((uint)DisconnectCode.ServiceNotAvailable, packet.ReadUInt32(true));
			Assert.Equal(UtilAPI.Core.GetString(strMsgID), packet.ReadPrefixedString());
		}

		private static string Failure(LoopbackSession s)
		{
			// The string is the list of methods the client may still try.
			return s.ReadPacket(PacketType.SSH_MSG_USERAUTH_FAILURE).ReadPrefixedString();
		}

		// True when the host has a free slot (the settings below give it one).
		private static bool SlotFree(Host host)
		{
			// Takes a slot and gives it straight back, so the probe leaves the host's count as it
			// found it.
			bool bFree = host.IncrementConnection(false);
			if(bFree)
				host.DecrementConnection(false);
			return bFree;
		}

		private static XmlElement Add(XmlElement parent, string strName, params string[] attrs)
		{
			// attrs are name and value pairs; an odd count throws at attrs[i + 1].
			XmlElement e = parent.OwnerDocument.CreateElement(strName);
			for(int i = 0; i < attrs.Length; i += 2)
				e.SetAttribute(attrs[i], attrs[i + 1]);
			return (XmlElement)parent.AppendChild(e);
		}

		private static void OneSlot(XmlElement root)
		{
			((XmlElement)root.SelectSingleNode("Host")).SetAttribute("MaxConnections", "1");
		}

		[Fact]
		public void ALoginOnALiveConnectionIsRefusedByTheLicenceCheck()
		{
			using(LoopbackSession s = new LoopbackSession(null))
			{
				s.KeysExchanged();
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_SERVICE_REQUEST, "ssh-userauth"));
				s.ReadPacket(PacketType.SSH_MSG_SERVICE_ACCEPT);
				s.ReadPacket(PacketType.SSH_MSG_USERAUTH_BANNER);
				// Even the right password ends in a disconnect with Error.Expired, because Process
				// refuses before any user is checked.
				s.Process(LoopbackSession.Packet(PacketType.SSH_MSG_USERAUTH_REQUEST, "admin", "ssh-connection", "password", false, "admin-pw"));
				Disconnected(s, "Error.Expired");
			}
		}

		[Fact]
		public void PasswordLoginAndItsRefusals()
		{
			using(LoopbackSession s = new LoopbackSession(null, OneSlot))
			{
				AuthBehindCheck auth = new AuthBehindCheck(s);
				Host host;
				// An unknown host part gives no user and no host. A bare unknown name gives no
				// user, and NoSuchUser answers with a failure listing both methods.
				Assert.Null(auth.Lookup("alice@elsewhere", out host));
				Assert.Null(host);
				Assert.Equal("alice", auth.Lookup("alice@localhost", out host).UserName);
				Assert.Null(auth.Lookup("nobody", out host));
				Assert.False(auth.NoSuchUser());
				Assert.Equal("publickey,password", Failure(s));

				// A wrong password and an unsupported method each fail without a session user, and
				// the slot is free again after each.
				Assert.False(auth.Request("alice", "password", false, "wrong"));
				Assert.Equal("publickey,password", Failure(s));
				Assert.Null(s.Session.User);
				Assert.True(SlotFree(host));
				Assert.False(auth.Request("alice", "hostbased"));
				Assert.Equal("publickey,password", Failure(s));
				Assert.True(SlotFree(host));

				// The right password logs alice in on the looked-up host and keeps the host's only
				// slot.
				Assert.True(auth.Request("alice", "password", false, "alice-pw"));
				s.ReadPacket(PacketType.SSH_MSG_USERAUTH_SUCCESS);
				Assert.Same(host, s.Session.Host);
				Assert.Equal("alice", s.Session.User.UserName);
				// The logged-in user keeps the only slot: the host is full.
				Assert.False(SlotFree(host));
			}

			// A wrong password for an account disabled or expired since its lookup.
			foreach(string strUser in new string[] { "disabled", "expired" })
			{
				using(LoopbackSession s = new LoopbackSession(null, OneSlot))
				{
					// Here true means the session ends: the reply is a disconnect naming the
					// account state, and the slot is released.
					Assert.True(new AuthBehindCheck(s).Request(strUser, "password", false, "wrong"));
					Disconnected(s, (strUser == "disabled") ? "Error.DisableAccount" : "Error.AccountExpired");
					Assert.True(SlotFree(s.Listener.DefaultHost));
				}
			}
		}

		[Fact]
		public void AnExpiredOrForcedPasswordIsChangedWhenTheUserMay()
		{
			using(LoopbackSession s = new LoopbackSession(null, root => ((XmlElement)root.SelectSingleNode("Host/User[@Name='alice']")).SetAttribute("AllowPassChange", "false")))
			{
				Host host = s.Listener.DefaultHost;
				foreach(string strUser in new string[] { "pwexpired", "mustchange" })
				{
					AuthBehindCheck auth = new AuthBehindCheck(s);
					// The right old password gets a change request instead of a login. Sending it
					// again with the change flag and a new password logs in.
					Assert.False(auth.Request(strUser, "password", false, strUser + "-pw"));
					Assert.Equal(UtilAPI.Core.GetString("Info.PasswordExpired"), s.ReadPacket(PacketType.Userauth_PWChangeReq).ReadPrefixedString());

					Assert.True(auth.Request(strUser, "password", true, strUser + "-pw", "new-pw"));
					s.ReadPacket(PacketType.SSH_MSG_USERAUTH_SUCCESS);
					User user = host.GetUserByName(strUser);
					Assert.True(user.Authenticate("new-pw") && !user.ForceChangePassword);
					// The change stores today's date, so DaysToExpirePassword equals
					// PassExpireOption and is above 0 when expiry is set.
					Assert.False(user.PassExpireOption > 0 && user.DaysToExpirePassword() <= 0);
				}

				// alice may not change her password, so the request fails and her old password
				// still works.
				Assert.False(new AuthBehindCheck(s).Request("alice", "password", true, "alice-pw", "new-pw"));
				Assert.Equal("publickey,password", Failure(s));
				Assert.True(host.GetUserByName("alice").Authenticate("alice-pw"));
			}
		}

		[Fact]
		public void FailedLoginRulesActOnceTheTriesPassTheirLimits()
		{
			// The host's rules: a notification past 2 tries, a disconnect past 3, disabled past 5.
			using(LoopbackSession s = new LoopbackSession(null))
			{
				AuthBehindCheck auth = new AuthBehindCheck(s);
				string strNotifications = Path.Combine(s.Folder, "notifications.log");
				for(int i = 1; i <= 3; i++)
				{
					Assert.False(auth.Request("alice", "password", false, "wrong"));
					Failure(s);
					// The notification is written only on the third failure.
					Assert.Equal(i == 3, File.Exists(strNotifications) && File.ReadAllText(strNotifications).Contains("LoginFailedLimitThresholdReached\tlocalhost\talice\t3 failed logins"));
				}
				// The fourth failure passes the disconnect limit, so the session ends, but the
				// account stays enabled because the disable limit is higher.
				Assert.True(auth.Request("alice", "password", false, "wrong"));
				Disconnected(s, "Error.FailedLoginLimit");
				Assert.False(s.Listener.DefaultHost.GetUserByName("alice").AccountDisabled);
			}

			// Four tries made before, and no disconnect limit for alice.
			using(LoopbackSession s = new LoopbackSession(null, root =>
			{
				XmlElement alice = (XmlElement)root.SelectSingleNode("Host/User[@Name='alice']");
				// User values override the host's, since GetRule reads the user's settings first.
				alice.SetAttribute("FailedLoginCount", "4");
				alice.SetAttribute("FailedLoginDisconnect", "0");
			}))
			{
				AuthBehindCheck auth = new AuthBehindCheck(s);
				// Counting on from 4, the fifth failure leaves the account enabled and the sixth
				// disables it.
				for(int i = 5; i <= 6; i++)
				{
					Assert.False(auth.Request("alice", "password", false, "wrong"));
					Failure(s);
					Assert.Equal(i == 6, s.Listener.DefaultHost.GetUserByName("alice").AccountDisabled);
				}
			}
		}

		private static AsymmetricKey ClientKey(string strFile)
		{
			AsymmetricKey key = new AsymmetricKey();
			// Loads a private key from the test data and fails the test if it cannot be read.
			Assert.True(key.LoadPrivateKey(WireFormatTests.DataFile(strFile)));
			return key;
		}

		private static byte[] Blob(AsymmetricKey key)
		{
			// The public half in SSH wire format, as carried in the request and in PK_OK.
			SSHPubKeyFormat format = new SSHPubKeyFormat();
			format.Parse(key);
			return format.ToStream().ToArray();
		}

		// The signature a client sends (RFC 4252, 7) for the user name it sent.
		private static byte[] Sign(LoopbackSession s, AsymmetricKey key, string strAlgo, string strUser)
		{
			// The signed data is the session hash, the request type, user, service and method, a
			// true flag, the algorithm and the key blob. The signature over its SHA-1 hash is then
			// wrapped with the algorithm name.
			SSH2BufferStream data = new SSH2BufferStream();
			data.WritePrefixedString(s.Session.ID.Hash);
			data.WriteByte((byte)PacketType.SSH_MSG_USERAUTH_REQUEST);
			foreach(string str in new string[] { strUser, "ssh-connection", "publickey" })
				data.WritePrefixedStringUTF8(str);
			data.WriteBool(true);
			data.WritePrefixedStringUTF8(strAlgo);
			data.WritePrefixedString(Blob(key));

			SSH2BufferStream sig = new SSH2BufferStream();
			sig.WritePrefixedStringUTF8(strAlgo);
			sig.WritePrefixedString(new Signature().Sign(SHA1.Create().ComputeHash(data.ToArray()), key));
			return sig.ToArray();
		}

		[Fact]
		public void PublicKeyLoginWithTheStoredKey()
		{
			// alice's key as RFC 4716, pem's as a PEM public key, dsa's a DSA key; two hosts with
			// local account databases.
			string strDSA = File.ReadAllText(WireFormatTests.DataFile("dsa.pub")).Split(' ')[1];
			using(LoopbackSession s = new LoopbackSession(null, root =>
			{
				((XmlElement)root.SelectSingleNode("Key[@ID='alice']")).InnerText = File.ReadAllText(WireFormatTests.DataFile("rsa.ssh2"));
				Add(root, "Key", "ID", "pem").InnerText = File.ReadAllText(WireFormatTests.DataFile("rsa.pkcs8"));
				Add(root, "Key", "ID", "dsa").InnerText = "---- BEGIN SSH2 PUBLIC KEY ----\n" + strDSA + "\n---- END SSH2 PUBLIC KEY ----\n";
				XmlElement host = (XmlElement)root.SelectSingleNode("Host");
				Add(host, "User", "Name", "pem", "Home", "/pem", "KeyID", "pem");
				Add(host, "User", "Name", "dsa", "Home", "/dsa", "KeyID", "dsa");
				// Two extra hosts, each with an alice under the same key id but a different
				// account database type.
				foreach(string strType in new string[] { "LOCAL_SINGLE", "LOCAL_TLIST" })
					Add(Add(root, "Host", "Name", strType, "TopDir", "data/" + strType, "AuthDBType", strType), "User", "Name", "alice", "Home", "/alice", "KeyID", "alice");
			}))
			{
				s.KeysExchanged();
				AuthBehindCheck auth = new AuthBehindCheck(s);
				AsymmetricKey rsa = ClientKey("rsa.pem"), dsa = ClientKey("dsa.pem");

				foreach(string strUser in new string[] { "alice", "pem" })
				{
					// Without a signature the server only confirms it would accept the key,
					// echoing algorithm and blob, and nobody is logged in.
					Assert.False(auth.Request(strUser, "publickey", false, "ssh-rsa", Blob(rsa)));
					SSH2BufferStream ok = s.ReadPacket(PacketType.SSH_MSG_USERAUTH_PK_OK);
					Assert.Equal("ssh-rsa", ok.ReadPrefixedString());
					Assert.Equal(Blob(rsa), ok.ReadPrefixedByteString());
				}
				// pem's request signed for another user name.
				Assert.False(auth.Request("pem", "publickey", true, "ssh-rsa", Blob(rsa), Sign(s, rsa, "ssh-rsa", "alice")));
				// The signature covers "alice", so it does not verify for pem and the login fails.
				Failure(s);
				Assert.Null(s.Session.User);

				// Two logins on one processor: alice first, then dsa, whose user then becomes the
				// session's user.
				Assert.True(auth.Request("alice", "publickey", true, "ssh-rsa", Blob(rsa), Sign(s, rsa, "ssh-rsa", "alice")));
				s.ReadPacket(PacketType.SSH_MSG_USERAUTH_SUCCESS);
				Assert.True(auth.Request("dsa", "publickey", true, "ssh-dss", Blob(dsa), Sign(s, dsa, "ssh-dss", "dsa")));
				s.ReadPacket(PacketType.SSH_MSG_USERAUTH_SUCCESS);
				Assert.Equal("dsa", s.Session.User.UserName);

				// A key cut short, a key that is not the user's, and hosts that allow passwords only.
				Assert.False(auth.Request("alice", "publickey", false, "ssh-rsa", Blob(rsa).Take(100).ToArray()));
				Failure(s);
				foreach(string strUser in new string[] { "alice", "alice@LOCAL_SINGLE", "alice@LOCAL_TLIST" })
				{
					// Plain alice offers the DSA key, which is not hers; the other hosts are
					// offered her own RSA key.
					Assert.False(auth.Request(strUser, "publickey", false, (strUser == "alice") ? "ssh-dss" : "ssh-rsa", Blob((strUser == "alice") ? dsa : rsa)));
					Failure(s);
				}
			}
		}
	}
}
