using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace UtilAPI
{
	/// <summary>
	/// A folder of a host's tree on disk.
	/// </summary>
	public class Folder : IDisposable
	{
		private Host	m_Host;
		private string	m_strPath;

		// strPath: the folder's full path on disk, inside the host's top folder.
		public Folder(Host host, string strPath)
		{
			m_Host = host;
			m_strPath = System.IO.Path.GetFullPath(strPath);
		}

		public string Path
		{
			get { return m_strPath; }
		}

		/// <summary>
		/// The user's rights here: those of the longest Permission path of the host that holds
		/// this folder (the user's own before all users'), else all rights inside the user's home
		/// and none outside it.
		/// </summary>
		public PermissionSet GetPermissionSet(User user)
		{
			string strTop = m_Host.TopDir.TrimEnd(System.IO.Path.DirectorySeparatorChar);
			if(!IsUnder(m_strPath, strTop, System.IO.Path.DirectorySeparatorChar))
				return new PermissionSet("");

			// The folder as the settings name it: "/" and the path below the top folder.
			string strFolder = "/" + m_strPath.Substring(strTop.Length).Replace('\\', '/').Trim('/');
			XmlElement best = null;
			int nBest = -1;
			foreach(XmlElement e in m_Host.Settings.SelectNodes("Permission"))
			{
				string strPath = e.GetAttribute("Path").TrimEnd('/');
				string strUser = e.GetAttribute("User");
				int nScore = strPath.Length * 2 + (strUser.Length > 0 ? 1 : 0);
				if((strUser.Length == 0 || String.Compare(strUser, user.UserName, StringComparison.OrdinalIgnoreCase) == 0) &&
					IsUnder(strFolder, strPath, '/') && nScore > nBest)
				{
					best = e;
					nBest = nScore;
				}
			}
			if(best != null)
				return new PermissionSet(best.GetAttribute("Rights"));

			return new PermissionSet(IsUnder(strFolder, user.HomeFolder.TrimEnd('/'), '/') ? "all" : "");
		}

		// True when the path is the folder or below it.
		private static bool IsUnder(string strPath, string strFolder, char sep)
		{
			return strPath == strFolder || strPath.StartsWith(strFolder + sep, StringComparison.Ordinal);
		}

		// The folder's listing.
		public FolderCollection GetCollection()
		{
			return new FolderCollection(new DirectoryInfo(m_strPath));
		}

		// Adds the files and bytes in the folder (and below it) to info.
		public void GetQuotaUsageInfo(ref QuotaUsageInfo info, bool bRecursive)
		{
			SearchOption option = bRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
			foreach(FileInfo file in new DirectoryInfo(m_strPath).GetFiles("*", option))
			{
				info.m_nFileCount++;
				info.m_nTotalFileSize += (ulong)file.Length;
			}
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A folder's listing, walked one entry at a time.
	/// </summary>
	public class FolderCollection : IDisposable
	{
		private IEnumerator<FileSystemInfo> m_Entries;

		internal FolderCollection(DirectoryInfo dir)
		{
			m_Entries = dir.EnumerateFileSystemInfos().GetEnumerator();
		}

		// The next entry; false at the end.
		public bool Iterate(out FileSystemInfo entry)
		{
			entry = null;
			if(m_Entries == null || !m_Entries.MoveNext())
				return false;

			entry = m_Entries.Current;
			return true;
		}

		public void EndIterate()
		{
			if(m_Entries != null)
				m_Entries.Dispose();
			m_Entries = null;
		}

		public void Dispose()
		{
			EndIterate();
		}
	}

	/// <summary>
	/// A user's rights on a folder, from a list such as "list,read" ("all" for every right).
	/// </summary>
	public class PermissionSet
	{
		private string m_strRights;

		internal PermissionSet(string strRights)
		{
			m_strRights = "," + strRights.Replace(" ", "").ToLowerInvariant() + ",";
		}

		private bool Has(string strRight)
		{
			return m_strRights.Contains("," + strRight + ",") || m_strRights.Contains(",all,");
		}

		public bool CanList { get { return Has("list"); } }
		public bool CanRead { get { return Has("read"); } }
		public bool CanWrite { get { return Has("write"); } }
		public bool CanDelete { get { return Has("delete"); } }
		public bool CanMakeFolder { get { return Has("mkdir"); } }
		public bool CanRemoveFolder { get { return Has("rmdir"); } }
		public bool CanRename { get { return Has("rename"); } }
	}
}
