/*
 * Exercises UtilAPI's Core against a fresh copy of the shipped settings. It covers account lookup
 * and login rules, failed-login rules, connection limits, password changes, logging, listeners and
 * session files, quotas and folder rights. The constructor copies SSHServer.xml into a folder of
 * its own, points SSHSERVER_SETTINGS at it and calls Core.Init. The log, notification and session
 * files checked below then appear in that folder. Several tests change settings or user data, call
 * Core.Init again and check the change was kept.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using UtilAPI;
using Xunit;

namespace Tests
{
	// Each test loads its own copy of the shipped settings file from a temporary folder.
	public class UtilAPIServerTests : IDisposable
	{
		/// <summary>
		/// A new random name for each test instance keeps the tests' files apart.
		/// </summary>
		private string m_strDir = Path.Combine(Path.GetTempPath(), "utilapi-" + Guid.NewGuid().ToString("N"));

		public UtilAPIServerTests()
		{
			Directory.CreateDirectory(m_strDir);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SSHServer.xml"), Settings);
			Environment.SetEnvironmentVariable("SSHSERVER_SETTINGS", Settings);
			Core.Init(true);
		}

		public void Dispose()
		{
			Core.Cleanup();
			Environment.SetEnvironmentVariable("SSHSERVER_SETTINGS", null);
			Directory.Delete(m_strDir, true);
		}

		private string Settings
		{
			get { return Path.Combine(m_strDir, "SSHServer.xml"); }
		}

		// Splits "user@host" at the separator and looks both up, as Auth.Processor does.
		private static User Lookup(string strUserHost, out Host host)
		{
			// The separator comes from the settings. For "alice@localhost" i is 5, giving host
			// "localhost" and user "alice". With no separator i is -1 and the whole text is looked
			// up as the host.
			int i = strUserHost.IndexOf(Core.GetHostSeparator());
			host = Core.GetHost(strUserHost.Substring(i + 1));
			// An unknown host gives null instead of a user, as "alice@elsewhere" shows.
			return (host != null) ? host.GetUserByName(strUserHost.Substring(0, i)) : null;
		}

		[Fact]
		public void TheAccountRulesOfALogin()
		{
			Assert.False(Core.IsOKToRun());

			Host host;
			User alice = Lookup("alice@localhost", out host);
			Assert.Equal("alice", alice.UserName);
			Assert.True(alice.Authenticate("alice-pw"));
			Assert.False(alice.Authenticate("wrong"));
			// alice is an ordinary account: not expired, not disabled, no password expiry option
			// set.
			Assert.False(alice.IsExpired() || alice.AccountDisabled || alice.PassExpireOption > 0);
			Assert.Null(host.GetUserByName("nobody"));
			Host none;
			Assert.Null(Lookup("alice@elsewhere", out none));

			Assert.True(host.GetUserByName("disabled").AccountDisabled);
			Assert.True(host.GetUserByName("expired").IsExpired());
			User pwexpired = host.GetUserByName("pwexpired");
			// An expiry option that is set, with zero or fewer days left, means the password has
			// run out.
			Assert.True(pwexpired.PassExpireOption > 0 && pwexpired.DaysToExpirePassword() <= 0);
			Assert.True(host.GetUserByName("mustchange").ForceChangePassword);
			Assert.True(host.GetUserByName("anonymous").Authenticate("guest@example.com"));

			// The host's access rules deny this address while loopback is allowed.
			Assert.True(host.ShouldDenyAccess(IPAddress.Parse("192.0.2.77")));
			Assert.False(host.ShouldDenyAccess(IPAddress.Loopback));

			// The event, host and user name are written tab-separated to notifications.log in the
			// settings folder.
			new ParseNotification().SendLoginNotification(PARSENotiEvent.LoginFailedNoSuchUser, host, null, 0, "nobody");
			Assert.Contains("LoginFailedNoSuchUser\tlocalhost\tnobody", File.ReadAllText(Path.Combine(m_strDir, "notifications.log")));

			// Another separator set in the settings.
			XmlDocument doc = new XmlDocument();
			doc.Load(Settings);
			// A new separator takes effect only after the reload below; then "#" splits the login.
			doc.DocumentElement.SetAttribute("HostSeparator", "#");
			doc.Save(Settings);
			Core.Init(true);
			Assert.Equal("alice", Lookup("alice#localhost", out host).UserName);
		}

		[Fact]
		public void FailedLoginRulesAndTheirChangesAreKept()
		{
			Host host = Core.GetHost("localhost");
			User alice = host.GetUserByName("alice");
			// Each rule is disposed after use; the settings copy gives 2, 5 and 3.
			using(LoginRule rule = alice.GetFailedLoginThresholdRule())
				Assert.Equal(2u, rule.FailedLoginLimit);
			using(LoginRule rule = alice.GetFailedLoginLimitRule(true))
				Assert.Equal(5u, rule.FailedLoginLimit);
			using(LoginRule rule = alice.GetFailedLoginLimitRule(false))
				Assert.Equal(3u, rule.FailedLoginLimit);
			// A user's own rule stands before the host's.
			using(LoginRule rule = host.GetUserByName("mustchange").GetFailedLoginLimitRule(false))
				Assert.Equal(1u, rule.FailedLoginLimit);

			// Both changes are written back, so they are read again after Core.Init reloads the
			// settings.
			alice.SetFailedLoginCount(6);
			alice.SetAccountDisabled(true);
			Core.Init(true);
			alice = Core.GetHost("localhost").GetUserByName("alice");
			Assert.Equal(6u, alice.FailedLoginCount);
			Assert.True(alice.AccountDisabled);
		}

		[Fact]
		public void ConnectionLimitsOfAHost()
		{
			Host host = Core.GetHost("localhost");
			WMIProvider wmi = new WMIProvider();
			// The current count is taken first so that the check below is relative: ten increments
			// raise it by exactly 10.
			uint nCurrent = wmi.CurrentConnections;

			// One anonymous slot, ten in all.
			Assert.True(host.IncrementConnection(true));
			// A second anonymous connection is refused while the first holds the only slot.
			Assert.False(host.IncrementConnection(true));
			// Nine named connections bring the total to ten, and the eleventh is refused.
			for(int i = 1; i < 10; i++)
				Assert.True(host.IncrementConnection(false));
			Assert.False(host.IncrementConnection(false));
			Assert.Equal(nCurrent + 10, wmi.CurrentConnections);

			// Releasing the anonymous connection frees its slot again.
			host.DecrementConnection(true);
			Assert.True(host.IncrementConnection(true));
		}

		[Fact]
		public void APasswordChangeSurvivesAReload()
		{
			User user = Core.GetHost("localhost").GetUserByName("mustchange");
			Assert.True(user.Authenticate("mustchange-pw") && user.AllowPassChange);
			// An empty password is refused. The accepted change, with ForceChangePassword cleared,
			// must survive the reload.
			Assert.False(user.SetPassword(""));
			Assert.True(user.SetPassword("new-pw"));
			user.ForceChangePassword = false;

			Core.Init(true);
			user = Core.GetHost("localhost").GetUserByName("mustchange");
			Assert.True(user.Authenticate("new-pw"));
			Assert.False(user.Authenticate("mustchange-pw"));
			Assert.False(user.ForceChangePassword);
		}

		[Fact]
		public void TheLogWritesALineWithItsMessageWhenTheLevelPasses()
		{
			int nEvents = 0;
			// Counts LogEvent calls; only the Error entry passes the level, so the count and the
			// log both show one.
			Core.LogCB cb = delegate { nEvents++; };
			Core.LogEvent += cb;
			Core.Log(LogLevel.Error, 0x1234, "alice", "localhost", "127.0.0.1", 2222, "127.0.0.1", 50000, LogSeverity.Error,
				LogType.Authentication, null, null, null, "SSH", 0, 0, 0, null, "Error.FailedAuth", "password");
			Core.Log(LogLevel.DEBUG, LogSeverity.INFO, LogType.GENERAL, "SSH", 0, "Error.NoUser");
			Core.LogEvent -= cb;
			Core.Cleanup();

			string[] lines = File.ReadAllLines(Path.Combine(m_strDir, "sshserver.log"));
			Assert.Single(lines);
			// Fields are tab-separated, with the server address and port joined by a colon. The
			// message id is filled with its argument at the end of the line.
			Assert.Contains("alice\tlocalhost\t127.0.0.1:2222", lines[0]);
			Assert.EndsWith("Authentication with method password failed.", lines[0]);
			Assert.Equal(1, nEvents);
		}

		[Fact]
		public void ListenersAndASessionMarkedForTermination()
		{
			Listener[] listeners = Core.GetListeners(delegate { return new Listener(); }, ServiceType.SFTP);
			Assert.Single(listeners);
			Listener listener = listeners[0];
			Assert.Equal(2222, listener.Port);
			Assert.Equal(Path.Combine(m_strDir, "keys", "ssh_host_rsa_key"), listener.RSAHostKeyFile);
			Assert.Same(Core.GetHost("localhost"), listener.DefaultHost);
			Assert.Equal(2223, Core.GetListeners(delegate { return new Listener(); }, ServiceType.SvcWSFTP)[0].Port);

			SessionStats stats = new SessionStats();
			// The address is set before Init, which writes sessions/s1.session with the user in
			// it.
			stats.SetClientIPAddress("127.0.0.1:50000");
			stats.Init("s1", listener.DefaultHost, listener, listener.DefaultHost.GetUserByName("alice"));
			string strFile = Path.Combine(m_strDir, "sessions", "s1.session");
			Assert.Contains("user=alice", File.ReadAllText(strFile));
			Assert.False(stats.IsSessionMarkedForTermination());

			// A .terminate file named after the session marks it. Disposing the stats removes the
			// session file.
			File.WriteAllText(Path.Combine(m_strDir, "sessions", "s1.terminate"), "");
			Assert.True(stats.IsSessionMarkedForTermination());
			stats.Dispose();
			Assert.False(File.Exists(strFile));
		}

		[Fact]
		public void QuotaUsageIsSharedAndFoldersGiveTheirRights()
		{
			Host host = Core.GetHost("localhost");
			User user = host.GetUserByName("quota");
			Folder home = new Folder(host, Path.Combine(host.TopDir, "quota"));
			File.WriteAllBytes(Path.Combine(home.Path, "a.bin"), new byte[100]);

			// As ServerSession.GetUserData starts it.
			QuotaRule quota = null, threshold = null;
			// Both rules come back through the refs; the settings copy gives a file limit of 3.
			user.GetFileQuota(ref quota, ref threshold);
			Assert.Equal(3u, quota.MaxFileCount);
			// No usage is shared for this user until AddQuotaUsage registers one. GetQuotaUsage
			// then returns the same object, and the entry is gone only after both references are
			// disposed.
			Assert.Null(Core.GetQuotaUsage(host, user));
			QuotaUsageInfo info = new QuotaUsageInfo();
			home.GetQuotaUsageInfo(ref info, true);
			Assert.Equal(100ul, info.m_nTotalFileSize);
			// Starts from the 100 bytes found in home, with limits of 3 files and 1024 bytes and
			// the threshold rule's count; no space threshold is set.
			SessionQuotaUsage usage = Core.AddQuotaUsage(host, user, ref info, quota.MaxFileCount, 1024, threshold.QuotaCountThreshold, SessionQuotaUsage.NO_SPACE_THRESHOLD);
			SessionQuotaUsage second = Core.GetQuotaUsage(host, user);
			Assert.Same(usage, second);

			Assert.False(usage.IsOverFileThreshold());
			// Adding 1 file of 100 bytes through either reference changes the shared usage,
			// bringing the total to 200 bytes.
			second.Add(1, 100);
			Assert.True(usage.IsOverFileThreshold());
			Assert.False(usage.IsOverFileLimit(1) || usage.IsOverSpaceThreshold());
			// One more file stays within the limit of 3, while two more exceed it. 825 more bytes
			// (1024 - 199) take the total to 1025, over 1024.
			Assert.True(usage.IsOverFileLimit(2) && usage.IsOverSpaceLimit(1024 - 199));
			second.Dispose();
			usage.Dispose();
			Assert.Null(Core.GetQuotaUsage(host, user));

			FileSystemInfo entry;
			// home lists only a.bin.
			using(FolderCollection list = home.GetCollection())
			{
				Assert.True(list.Iterate(out entry) && entry.Name == "a.bin");
				Assert.False(list.Iterate(out entry));
			}

			User alice = host.GetUserByName("alice");
			// Rights differ by folder: alice may write in her own subfolder but not list the top
			// folder, and may read but not write pub, where admin may delete.
			Assert.True(new Folder(host, Path.Combine(host.TopDir, "alice", "sub")).GetPermissionSet(alice).CanWrite);
			Assert.False(new Folder(host, host.TopDir).GetPermissionSet(alice).CanList);
			PermissionSet pub = new Folder(host, Path.Combine(host.TopDir, "pub")).GetPermissionSet(alice);
			Assert.True(pub.CanRead && !pub.CanWrite);
			Assert.True(new Folder(host, Path.Combine(host.TopDir, "pub")).GetPermissionSet(host.GetUserByName("admin")).CanDelete);
		}
	}
}
