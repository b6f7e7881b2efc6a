using System;

namespace UtilAPI
{
	/// <summary>
	/// The files and bytes a user has.
	/// </summary>
	public struct QuotaUsageInfo
	{
		public uint		m_nFileCount;
		public ulong	m_nTotalFileSize;
	}

	/// <summary>
	/// The quota usage of one user of a host, shared by that user's sessions; each session
	/// disposes it when done.
	/// </summary>
	public class SessionQuotaUsage : IDisposable
	{
		// The limits that stand for none; no count reaches them.
		public const uint	NO_FILE_LIMIT		= UInt32.MaxValue;
		public const ulong	NO_SPACE_LIMIT		= UInt64.MaxValue;
		public const uint	NO_FILE_THRESHOLD	= UInt32.MaxValue;
		public const ulong	NO_SPACE_THRESHOLD	= UInt64.MaxValue;

		// Core's key and the sessions holding it.
		internal string		m_strKey;
		internal int		m_nRefs = 1;
		private uint		m_nFiles;
		private ulong		m_nBytes;
		private uint		m_nMaxFiles;
		private ulong		m_nMaxBytes;
		private uint		m_nFileThreshold;
		private ulong		m_nSpaceThreshold;

		internal SessionQuotaUsage(string strKey, QuotaUsageInfo info, uint nMaxFiles, ulong nMaxBytes, uint nFileThreshold, ulong nSpaceThreshold)
		{
			m_strKey = strKey;
			m_nFiles = info.m_nFileCount;
			m_nBytes = info.m_nTotalFileSize;
			m_nMaxFiles = nMaxFiles;
			m_nMaxBytes = nMaxBytes;
			m_nFileThreshold = nFileThreshold;
			m_nSpaceThreshold = nSpaceThreshold;
		}

		// True when that many more files would pass the file limit.
		public bool IsOverFileLimit(uint nAddFiles)
		{
			lock(this)
				return (ulong)m_nFiles + nAddFiles > m_nMaxFiles;
		}

		// True when that many more bytes would pass the space limit.
		public bool IsOverSpaceLimit(ulong nAddBytes)
		{
			lock(this)
				return m_nBytes + nAddBytes > m_nMaxBytes;
		}

		// True when the files have reached the threshold.
		public bool IsOverFileThreshold()
		{
			lock(this)
				return m_nFiles >= m_nFileThreshold;
		}

		// True when the bytes have reached the threshold.
		public bool IsOverSpaceThreshold()
		{
			lock(this)
				return m_nBytes >= m_nSpaceThreshold;
		}

		// Counts files and bytes added (negative when deleted).
		public void Add(int nFiles, long nBytes)
		{
			lock(this)
			{
				m_nFiles = (uint)Math.Max(0, m_nFiles + nFiles);
				m_nBytes = (ulong)Math.Max(0, (long)m_nBytes + nBytes);
			}
		}

		public void GetQuotaUsageInfo(ref QuotaUsageInfo info)
		{
			lock(this)
			{
				info.m_nFileCount = m_nFiles;
				info.m_nTotalFileSize = m_nBytes;
			}
		}

		public void Dispose()
		{
			Core.ReleaseQuotaUsage(this);
		}
	}
}
