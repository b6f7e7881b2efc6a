using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml;

namespace UtilAPI
{
	/// <summary>
	/// A user of a host, read from the settings; the changes the server makes are saved back.
	/// Rules the user does not set come from the host.
	/// </summary>
	public class User : IDisposable
	{
		private Host		m_Host;
		private XmlElement	m_Settings;

		internal User(Host host, XmlElement e)
		{
			m_Host = host;
			m_Settings = e;
		}

		public string UserName
		{
			get { return Get("Name"); }
		}

		public bool AnonUser
		{
			get { return GetBool("Anonymous"); }
		}

		// System administrators take no connection slot.
		public bool SysAdmin
		{
			get { return GetBool("SysAdmin"); }
		}

		public bool AccountDisabled
		{
			get { return GetBool("Disabled"); }
		}

		public bool AllowPassChange
		{
			get { return Get("AllowPassChange") == null || GetBool("AllowPassChange"); }
		}

		// Set when the user must change the password at the next login.
		public bool ForceChangePassword
		{
			get { return GetBool("ForceChangePassword"); }
			set { Core.SetSettings(m_Settings, "ForceChangePassword", value ? "true" : "false"); }
		}

		public uint FailedLoginCount
		{
			get { return GetUInt(Get("FailedLoginCount")); }
		}

		// Days a password stays valid, 0 when it does not expire.
		public int PassExpireOption
		{
			get { return (int)GetUInt(GetRule("PassExpireDays")); }
		}

		// The user's home under the host's top folder, "/" when unset.
		public string HomeFolder
		{
			get { return Get("Home") ?? "/"; }
		}

		// The id of the user's public key.
		public string SSLCertID
		{
			get { return Get("KeyID"); }
		}

		// True when the account's expiry date has passed.
		public bool IsExpired()
		{
			string strDate = Get("Expires");
			return strDate != null && DateTime.Parse(strDate, CultureInfo.InvariantCulture) < DateTime.Today;
		}

		// Days until the password expires; 0 or less when it has.
		public int DaysToExpirePassword()
		{
			string strDate = Get("PasswordChanged");
			DateTime changed = (strDate != null) ? DateTime.Parse(strDate, CultureInfo.InvariantCulture) : DateTime.MinValue;
			return (int)(changed.AddDays(PassExpireOption) - DateTime.Today).TotalDays;
		}

		/// <summary>
		/// True when the password matches the stored hash; an anonymous user takes any password.
		/// </summary>
		public bool Authenticate(string strPassword)
		{
			if(AnonUser)
				return true;

			string strHash = Get("Password");
			if(strHash == null || strPassword == null || strHash.IndexOf(':') < 0)
				return false;

			return HashPassword(strPassword, Convert.FromBase64String(strHash.Split(':')[0])) == strHash;
		}

		/// <summary>
		/// Stores the hash of a new password, with today as the day it changed; false for an
		/// empty password.
		/// </summary>
		public bool SetPassword(string strPassword)
		{
			if(strPassword == null || strPassword.Length == 0)
				return false;

			byte[] salt = new byte[16];
			using(RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(salt);
			Core.SetSettings(m_Settings, "Password", HashPassword(strPassword, salt),
				"PasswordChanged", DateTime.Today.ToString("yyyy-MM-dd"));
			return true;
		}

		// "salt:hash" in base64, PBKDF2 with SHA-1 over 10000 rounds.
		private static string HashPassword(string strPassword, byte[] salt)
		{
			using(Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(strPassword, salt, 10000))
				return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(kdf.GetBytes(20));
		}

		public void SetFailedLoginCount(uint nCount)
		{
			Core.SetSettings(m_Settings, "FailedLoginCount", nCount.ToString());
		}

		public void SetAccountDisabled(bool bDisabled)
		{
			Core.SetSettings(m_Settings, "Disabled", bDisabled ? "true" : "false");
		}

		// The failed logins after which a notification is sent, null when unset.
		public LoginRule GetFailedLoginThresholdRule()
		{
			return GetLoginRule("FailedLoginThreshold");
		}

		// The failed logins after which the account is disabled, or the connection closed.
		public LoginRule GetFailedLoginLimitRule(bool bDisable)
		{
			return GetLoginRule(bDisable ? "FailedLoginDisable" : "FailedLoginDisconnect");
		}

		private LoginRule GetLoginRule(string strName)
		{
			string strLimit = GetRule(strName);
			return (strLimit != null) ? new LoginRule(GetUInt(strLimit)) : null;
		}

		// The file count limit and threshold, each null when unset.
		public void GetFileQuota(ref QuotaRule quota, ref QuotaRule threshold)
		{
			quota = threshold = null;
			if(GetRule("MaxFiles") != null)
			{
				quota = new QuotaRule();
				quota.MaxFileCount = GetUInt(GetRule("MaxFiles"));
			}
			if(GetRule("FileThreshold") != null)
			{
				threshold = new QuotaRule();
				threshold.QuotaCountThreshold = GetUInt(GetRule("FileThreshold"));
			}
		}

		// The space limit and threshold in SpaceUnits (KB 0, MB 1, GB 2), each null when unset.
		public void GetSpaceQuota(ref QuotaRule quota, ref QuotaRule threshold)
		{
			quota = threshold = null;
			int nUnits = Array.IndexOf(new string[] { "KB", "MB", "GB" }, (GetRule("SpaceUnits") ?? "KB").ToUpperInvariant());
			if(GetRule("MaxSpace") != null)
			{
				quota = new QuotaRule();
				quota.MaxDiskSpace = GetUInt(GetRule("MaxSpace"));
				quota.MaxDiskSpaceUnits = nUnits;
			}
			if(GetRule("SpaceThreshold") != null)
			{
				threshold = new QuotaRule();
				threshold.QuotaSpaceThreshold = GetUInt(GetRule("SpaceThreshold"));
				threshold.QuotaSpaceThresholdUnits = nUnits;
			}
		}

		// The bandwidth limit in KB/s, 0 for none.
		public uint GetBWLimit()
		{
			return GetUInt(GetRule("BWLimit"));
		}

		public void Dispose()
		{
		}

		private string Get(string strName)
		{
			return Core.GetSetting(m_Settings, strName);
		}

		private bool GetBool(string strName)
		{
			return String.Compare(Get(strName), "true", StringComparison.OrdinalIgnoreCase) == 0;
		}

		// A rule of the user, else of the host.
		private string GetRule(string strName)
		{
			return Get(strName) ?? Core.GetSetting(m_Host.Settings, strName);
		}

		private static uint GetUInt(string strValue)
		{
			uint nValue;
			uint.TryParse(strValue, out nValue);
			return nValue;
		}
	}

	/// <summary>
	/// A failed-login rule: the number of failures it allows.
	/// </summary>
	public class LoginRule : IDisposable
	{
		private uint m_nFailedLoginLimit;

		internal LoginRule(uint nLimit)
		{
			m_nFailedLoginLimit = nLimit;
		}

		public uint FailedLoginLimit
		{
			get { return m_nFailedLoginLimit; }
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A quota rule: a file count or disk space limit, or the threshold that warns of it.
	/// </summary>
	public class QuotaRule
	{
		public uint		MaxFileCount;
		public uint		QuotaCountThreshold;
		public long		MaxDiskSpace;
		public int		MaxDiskSpaceUnits;
		public long		QuotaSpaceThreshold;
		public int		QuotaSpaceThresholdUnits;
	}
}
