/*
 * Keeps the server's activity counts in one static array of sixteen UInt32 values, so every
 * WMIProvider instance reads and moves the same numbers. The Inc and Dec methods pass a delta of 1
 * or -1 to Add. The properties read a value through Get. Both paths lock the array itself, so a
 * read never sees a half-done update. Add also keeps MaximumConnections as the highest value
 * CurrentConnections has reached.
 */
using System;

namespace UtilAPI
{
	/// <summary>
	/// The server's counts, shared by every instance in the process and moved by the code that
	/// does the counted thing.
	/// </summary>
	public class WMIProvider
	{
		/// <summary>
		/// The members take the values 0 to 15 in the order written and are used directly as
		/// indexes into s_Counts, so the array's length of 16 must grow with any member added.
		/// </summary>
		internal enum Count
		{
			ConnectionAttempts, CurrentConnections, FilesDeleted, FilesReceived, FilesReceivedErrors,
			FilesSent, FilesSentErrors, LogonAttempts, MaximumConnections, NetworkErrors, OSErrors,
			ProtocolErrors, ReceivesInProgress, SendsInProgress, TotalConnections, UserErrors,
		}

		private static UInt32[] s_Counts = new UInt32[16];

		// Moves a count, never below 0; the maximum follows the current connections.
		internal static void Add(Count count, int nDelta)
		{
			lock(s_Counts)
			{
				// A decrement when the count is already 0 is dropped, so a Dec with no Inc before
				// it leaves 0 instead of wrapping to UInt32.MaxValue.
				if(nDelta < 0 && s_Counts[(int)count] == 0)
					return;

				// The uint and int add as long before the cast back, so 5 with a delta of -1 gives
				// 4.
				s_Counts[(int)count] = (UInt32)(s_Counts[(int)count] + nDelta);
				int nMax = (int)Count.MaximumConnections;
				// This runs after every Add, whichever count moved, and it can only raise the
				// maximum. If current connections go 3, 2, 4, the maximum reads 3, 3, 4.
				s_Counts[nMax] = Math.Max(s_Counts[nMax], s_Counts[(int)Count.CurrentConnections]);
			}
		}

		/// <summary>
		/// Reads under the same lock as Add.
		/// </summary>
		private static UInt32 Get(Count count)
		{
			lock(s_Counts)
				return s_Counts[(int)count];
		}

		/// <summary>
		/// Through these methods only SendsInProgress and ReceivesInProgress go down; every other
		/// count here only rises.
		/// </summary>
		public void IncConnectionAttempts() { Add(Count.ConnectionAttempts, 1); }
		public void IncFilesSent() { Add(Count.FilesSent, 1); }
		public void IncFilesSentErrors() { Add(Count.FilesSentErrors, 1); }
		public void IncFilesReceived() { Add(Count.FilesReceived, 1); }
		public void IncFilesReceivedErrors() { Add(Count.FilesReceivedErrors, 1); }
		public void IncFilesDeleted() { Add(Count.FilesDeleted, 1); }
		public void IncSendsInProgress() { Add(Count.SendsInProgress, 1); }
		public void DecSendsInProgress() { Add(Count.SendsInProgress, -1); }
		public void IncReceivesInProgress() { Add(Count.ReceivesInProgress, 1); }
		public void DecReceivesInProgress() { Add(Count.ReceivesInProgress, -1); }

		/// <summary>
		/// Each getter returns the shared value, so any instance gives the same reading as any
		/// other.
		/// </summary>
		public UInt32 ConnectionAttempts { get { return Get(Count.ConnectionAttempts); } }
		public UInt32 CurrentConnections { get { return Get(Count.CurrentConnections); } }
		public UInt32 FilesDeleted { get { return Get(Count.FilesDeleted); } }
		public UInt32 FilesReceived { get { return Get(Count.FilesReceived); } }
		public UInt32 FilesReceivedErrors { get { return Get(Count.FilesReceivedErrors); } }
		public UInt32 FilesSent { get { return Get(Count.FilesSent); } }
		public UInt32 FilesSentErrors { get { return Get(Count.FilesSentErrors); } }
		public UInt32 LogonAttempts { get { return Get(Count.LogonAttempts); } }
		public UInt32 MaximumConnections { get { return Get(Count.MaximumConnections); } }
		public UInt32 NetworkErrors { get { return Get(Count.NetworkErrors); } }
		public UInt32 OSErrors { get { return Get(Count.OSErrors); } }
		public UInt32 ProtocolErrors { get { return Get(Count.ProtocolErrors); } }
		public UInt32 ReceivesInProgress { get { return Get(Count.ReceivesInProgress); } }
		public UInt32 SendsInProgress { get { return Get(Count.SendsInProgress); } }
		public UInt32 TotalConnections { get { return Get(Count.TotalConnections); } }
		public UInt32 UserErrors { get { return Get(Count.UserErrors); } }
	}
}
