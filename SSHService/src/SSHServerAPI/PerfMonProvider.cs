/*
 * Mirrors the server's counts into Windows performance counters. The constructor only sets names
 * and creates a WMIProvider; Initialize must run next, registering the single-instance category
 * with sixteen NumberOfItems32 counters if it is absent, then opening each counter writable and
 * zeroing it. Publish, called from the service heartbeat, then copies every count from the
 * WMIProvider into its counter, and writes nothing until Initialize has succeeded.
 */
using System;
using System.Diagnostics;
using UtilAPI;

namespace SSHServerAPI
{
	public class PerfMonProvider
	{
		/// <summary>
		/// Source of every value Publish copies; created here, separate from the one WS_FTP_Server
		/// creates.
		/// </summary>
		WMIProvider m_oWMIProvider;
		/// <summary>
		/// Used as the category name both when registering the category and when opening each
		/// counter.
		/// </summary>
		string		m_strCategory;
		string		m_strDescription;
		/// <summary>
		/// Set only when Initialize succeeds; Publish checks it so it never writes through counters
		/// that were not opened.
		/// </summary>
		bool		m_bInit;

		// Counter names
		PerformanceCounter		m_oConnAttempts;
		PerformanceCounter		m_oCurrConnections;
		PerformanceCounter		m_oFilesDeleted;
		PerformanceCounter		m_oFilesReceived;
		PerformanceCounter		m_oFileReceiveErrors;
		PerformanceCounter		m_oFilesSent;
		PerformanceCounter		m_oFileSendErrors;
		PerformanceCounter		m_oLogonAttempts;
		PerformanceCounter		m_oMaxConnections;
		PerformanceCounter		m_oReceivesInProgress;
		PerformanceCounter		m_oSendsInProgress;
		PerformanceCounter		m_oTotalConnections;
		PerformanceCounter		m_oNetworkErrors;
		PerformanceCounter		m_oOSErrors;
		PerformanceCounter		m_oProtocolErrors;
		PerformanceCounter		m_oUserErrors;

		public PerfMonProvider()
		{
			m_strCategory = "Priveren WS_FTP Server";
			m_strDescription = "Priveren WS_FTP Server Performance Counters";
			m_oWMIProvider = new WMIProvider();
			m_bInit = false;
		}

		/// <summary>
		/// Both steps return true unless they throw, so Initialize either returns true or lets the
		/// exception reach the caller; &amp;&amp; skips CreateCounters if SetupCategory ever
		/// returns false.
		/// </summary>
		public bool Initialize()
		{
			if ( SetupCategory() && CreateCounters() )
			{
				m_bInit = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Registers the category only when no category of that name exists; an existing one is
		/// reused as is, so a counter added to this list later is not added to a category already
		/// on the machine.
		/// </summary>
		private bool SetupCategory()
		{
			bool bSuccess = true;

			if ( !System.Diagnostics.PerformanceCounterCategory.Exists(m_strCategory) )
			{
				// Create counter names
				CounterCreationDataCollection CollectionData =
					new CounterCreationDataCollection();

				// Create first Counter_Name.
				CounterCreationData ConnAttempts = new CounterCreationData();
				// NumberOfItems32 shows the last raw value set, which fits Publish overwriting
				// each counter with an absolute count.
				ConnAttempts.CounterType = PerformanceCounterType.NumberOfItems32;
				ConnAttempts.CounterName = "Connection Attempts";
				CollectionData.Add(ConnAttempts);

				CounterCreationData CurrConn = new CounterCreationData();
				CurrConn.CounterType = PerformanceCounterType.NumberOfItems32;
				CurrConn.CounterName = "Current Connections";
				CollectionData.Add(CurrConn);

				CounterCreationData FilesDeleted = new CounterCreationData();
				FilesDeleted.CounterType = PerformanceCounterType.NumberOfItems32;
				FilesDeleted.CounterName = "Files Deleted";
				CollectionData.Add(FilesDeleted);

				CounterCreationData FilesReceived = new CounterCreationData();
				FilesReceived.CounterType = PerformanceCounterType.NumberOfItems32;
				FilesReceived.CounterName = "Files Received";
				CollectionData.Add(FilesReceived);

				CounterCreationData FileReceiveErrors = new CounterCreationData();
				FileReceiveErrors.CounterType = PerformanceCounterType.NumberOfItems32;
				FileReceiveErrors.CounterName = "File Receive Errors";
				CollectionData.Add(FileReceiveErrors);

				CounterCreationData FilesSent = new CounterCreationData();
				FilesSent.CounterType = PerformanceCounterType.NumberOfItems32;
				FilesSent.CounterName = "Files Sent";
				CollectionData.Add(FilesSent);

				CounterCreationData FileSendErrors = new CounterCreationData();
				FileSendErrors.CounterType = PerformanceCounterType.NumberOfItems32;
				FileSendErrors.CounterName = "File Send Errors";
				CollectionData.Add(FileSendErrors);

				CounterCreationData LogonAttempts = new CounterCreationData();
				LogonAttempts.CounterType = PerformanceCounterType.NumberOfItems32;
				LogonAttempts.CounterName = "Logon Attempts";
				CollectionData.Add(LogonAttempts);

				CounterCreationData MaxConnections = new CounterCreationData();
				MaxConnections.CounterType = PerformanceCounterType.NumberOfItems32;
				MaxConnections.CounterName = "Maximum Connections";
				CollectionData.Add(MaxConnections);

				CounterCreationData ReceivesInProgress = new CounterCreationData();
				ReceivesInProgress.CounterType = PerformanceCounterType.NumberOfItems32;
				ReceivesInProgress.CounterName = "Receives in Progress";
				CollectionData.Add(ReceivesInProgress);

				CounterCreationData SendsInProgress = new CounterCreationData();
				SendsInProgress.CounterType = PerformanceCounterType.NumberOfItems32;
				SendsInProgress.CounterName = "Sends in Progress";
				CollectionData.Add(SendsInProgress);

				CounterCreationData TotalConn = new CounterCreationData();
				TotalConn.CounterType = PerformanceCounterType.NumberOfItems32;
				TotalConn.CounterName = "Total Connections";
				CollectionData.Add(TotalConn);

				CounterCreationData NetworkErrors = new CounterCreationData();
				NetworkErrors.CounterType = PerformanceCounterType.NumberOfItems32;
				NetworkErrors.CounterName = "Network Errors";
				CollectionData.Add(NetworkErrors);

				CounterCreationData OSErrors = new CounterCreationData();
				OSErrors.CounterType = PerformanceCounterType.NumberOfItems32;
				OSErrors.CounterName = "OS Errors";
				CollectionData.Add(OSErrors);

				CounterCreationData ProtocolErrors = new CounterCreationData();
				ProtocolErrors.CounterType = PerformanceCounterType.NumberOfItems32;
				ProtocolErrors.CounterName = "Protocol Errors";
				CollectionData.Add(ProtocolErrors);

				CounterCreationData UserErrors = new CounterCreationData();
				UserErrors.CounterType = PerformanceCounterType.NumberOfItems32;
				UserErrors.CounterName = "User Errors";
				CollectionData.Add(UserErrors);

				// Create new category with the counter we created.
				System.Diagnostics.PerformanceCounterCategory.Create( m_strCategory,
					m_strDescription,
					System.Diagnostics.PerformanceCounterCategoryType.SingleInstance,
					CollectionData);

				// Both branches report success; a failing Create surfaces as an exception, not as
				// false.
				bSuccess = true;
			}
			else
			{
				bSuccess = true;
			}

			return bSuccess;
		}

		private bool CreateCounters()
		{
			// Opened with readOnly false so RawValue can be written; setting 0 makes each counter
			// read zero until the first Publish.
			m_oConnAttempts = new PerformanceCounter(m_strCategory, "Connection Attempts", false);
			m_oConnAttempts.RawValue = 0;

			m_oCurrConnections = new PerformanceCounter(m_strCategory, "Current Connections", false);
			m_oCurrConnections.RawValue = 0;

			m_oFilesDeleted = new PerformanceCounter(m_strCategory, "Files Deleted", false);
			m_oFilesDeleted.RawValue = 0;

			m_oFilesReceived = new PerformanceCounter(m_strCategory, "Files Received", false);
			m_oFilesReceived.RawValue = 0;

			m_oFileReceiveErrors = new PerformanceCounter(m_strCategory, "File Receive Errors", false);
			m_oFileReceiveErrors.RawValue = 0;

			m_oFilesSent = new PerformanceCounter(m_strCategory, "Files Sent", false);
			m_oFilesSent.RawValue = 0;

			m_oFileSendErrors = new PerformanceCounter(m_strCategory, "File Send Errors", false);
			m_oFileSendErrors.RawValue = 0;

			m_oLogonAttempts = new PerformanceCounter(m_strCategory, "Logon Attempts", false);
			m_oLogonAttempts.RawValue = 0;

			m_oMaxConnections = new PerformanceCounter(m_strCategory, "Maximum Connections", false);
			m_oMaxConnections.RawValue = 0;

			m_oReceivesInProgress = new PerformanceCounter(m_strCategory, "Receives in Progress", false);
			m_oReceivesInProgress.RawValue = 0;

			m_oSendsInProgress = new PerformanceCounter(m_strCategory, "Sends in Progress", false);
			m_oSendsInProgress.RawValue = 0;

			m_oTotalConnections = new PerformanceCounter(m_strCategory, "Total Connections", false);
			m_oTotalConnections.RawValue = 0;

			m_oNetworkErrors = new PerformanceCounter(m_strCategory, "Network Errors", false);
			m_oNetworkErrors.RawValue = 0;

			m_oOSErrors = new PerformanceCounter(m_strCategory, "OS Errors", false);
			m_oOSErrors.RawValue = 0;

			m_oProtocolErrors = new PerformanceCounter(m_strCategory, "Protocol Errors", false);
			m_oProtocolErrors.RawValue = 0;

			m_oUserErrors = new PerformanceCounter(m_strCategory, "User Errors", false);
			m_oUserErrors.RawValue = 0;

			// Always true; a counter that cannot be opened or written throws instead.
			return true;
		}

		/// <summary>
		/// Overwrites each counter with the current total from the WMIProvider rather than adding a
		/// change, so publishing twice with the same counts leaves the counters unchanged.
		/// </summary>
		public bool Publish()
		{
			if ( m_bInit )
			{
				// Counters are written one by one, so a reader may see some from this beat and
				// some from the last; if one read or write throws, the ones after it keep last
				// beat's values and the heartbeat logs the exception.
				m_oConnAttempts.RawValue = (long)m_oWMIProvider.ConnectionAttempts;
				m_oCurrConnections.RawValue = (long)m_oWMIProvider.CurrentConnections;
				m_oFilesDeleted.RawValue = (long)m_oWMIProvider.FilesDeleted;
				m_oFilesReceived.RawValue = (long)m_oWMIProvider.FilesReceived;
				m_oFileReceiveErrors.RawValue = (long)m_oWMIProvider.FilesReceivedErrors;
				m_oFilesSent.RawValue = (long)m_oWMIProvider.FilesSent;
				m_oFileSendErrors.RawValue = (long)m_oWMIProvider.FilesSentErrors;
				m_oLogonAttempts.RawValue = (long)m_oWMIProvider.LogonAttempts;
				m_oMaxConnections.RawValue = (long)m_oWMIProvider.MaximumConnections;
				m_oReceivesInProgress.RawValue = (long)m_oWMIProvider.ReceivesInProgress;
				m_oSendsInProgress.RawValue = (long)m_oWMIProvider.SendsInProgress;
				m_oTotalConnections.RawValue = (long)m_oWMIProvider.TotalConnections;
				m_oNetworkErrors.RawValue = (long)m_oWMIProvider.NetworkErrors;
				m_oOSErrors.RawValue = (long)m_oWMIProvider.OSErrors;
				m_oProtocolErrors.RawValue = (long)m_oWMIProvider.ProtocolErrors;
				m_oUserErrors.RawValue = (long)m_oWMIProvider.UserErrors;
			}

			// Returns true even when nothing was written because Initialize had not succeeded.
			return true;
		}
	}
}
