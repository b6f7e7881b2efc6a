/*
 * Mirrors the server's running counts into a Windows performance counter category. The constructor
 * sets the category name and description and creates a WMIProvider as the source of the counts.
 * Initialize must then run once: it makes sure the category exists and opens and zeroes sixteen
 * writable counters. Only after it succeeds does Publish copy each count from the provider into
 * its counter's RawValue. The service calls Initialize in OnStart and Publish on every heartbeat,
 * so the counters are refreshed once per beat.
 */
using System;
using System.Diagnostics;
using UtilAPI;


namespace SSHServerAPI
{
	public class PerfMonProvider 
	{

		/// <summary>
		/// Source of every value Publish writes; it is created in the constructor and read only in
		/// Publish.
		/// </summary>
		private WMIProvider m_oWMIProvider = null;

		/// <summary>
		/// Category name shared by SetupCategory and every counter opened in CreateCounters; a
		/// counter name missing from this category makes the PerformanceCounter constructor throw.
		/// </summary>
		private string m_strCategory;
		private string m_strDescription;
		/// <summary>
		/// Set only when Initialize succeeds; while it is false, Publish writes nothing and still
		/// returns true, so a call before Initialize or after a failed one does nothing.
		/// </summary>
		bool m_bInit = false;

		/// <summary>
		/// One writable handle per counter, filled by CreateCounters; each counter name used there
		/// must match a name given in SetupCategory.
		/// </summary>
		PerformanceCounter m_oConnAttempts;
		PerformanceCounter m_oCurrConnections;
		PerformanceCounter m_oFilesDeleted;
		PerformanceCounter m_oFilesReceived;
		PerformanceCounter m_oFileReceiveErrors;
		PerformanceCounter m_oFilesSent;
		PerformanceCounter m_oFileSendErrors;
		PerformanceCounter m_oLogonAttempts;
		PerformanceCounter m_oMaxConnections;
		PerformanceCounter m_oReceivesInProgress;
		PerformanceCounter m_oSendsInProgress;
		PerformanceCounter m_oTotalConnections;
		PerformanceCounter m_oNetworkErrors;
		PerformanceCounter m_oOSErrors;
		PerformanceCounter m_oProtocolErrors;
		PerformanceCounter m_oUserErrors;

		public PerfMonProvider()
		{
			m_strCategory = "Priveren SSH Server";
			m_strDescription = "Priveren SSH Server Performance Counters";

			m_oWMIProvider = new WMIProvider();
			m_bInit = false;

		}

		public bool Initialize()
		{
			// The order matters because counters can only be opened once the category exists; &&
			// skips CreateCounters when SetupCategory returns false.
			if (SetupCategory() && CreateCounters())
			{
				m_bInit = true;
				return true;
			}
			return false;
		}

		private bool SetupCategory()
		{
			bool bRetVal = true;

			// The category is created only when it is missing; an existing category is used as it
			// is and never rebuilt, so if it lacks any name used in CreateCounters, opening that
			// counter throws.
			if (!PerformanceCounterCategory.Exists(m_strCategory))
			{
				CounterCreationDataCollection categoryItems = new CounterCreationDataCollection();

				// counter types
				CounterCreationData ConnAttempts = new CounterCreationData();
				// NumberOfItems32 is a plain instantaneous count with no rate or averaging, so
				// each counter shows exactly the raw value Publish last wrote.
				ConnAttempts.CounterType=PerformanceCounterType.NumberOfItems32;
				ConnAttempts.CounterName="Connection Attempts";
				categoryItems.Add(ConnAttempts);

				CounterCreationData CurrConn = new CounterCreationData();
				CurrConn.CounterType=PerformanceCounterType.NumberOfItems32;
				CurrConn.CounterName="Current Connections";
				categoryItems.Add(CurrConn);

				CounterCreationData FilesDeleted = new CounterCreationData();
				FilesDeleted.CounterType=PerformanceCounterType.NumberOfItems32;
				FilesDeleted.CounterName="Files Deleted";
				categoryItems.Add(FilesDeleted);

				CounterCreationData FilesReceived = new CounterCreationData();
				FilesReceived.CounterType=PerformanceCounterType.NumberOfItems32;
				FilesReceived.CounterName="Files Received";
				categoryItems.Add(FilesReceived);

				CounterCreationData FileReceiveErrors = new CounterCreationData();
				FileReceiveErrors.CounterType=PerformanceCounterType.NumberOfItems32;
				FileReceiveErrors.CounterName="File Receive Errors";
				categoryItems.Add(FileReceiveErrors);

				CounterCreationData FilesSent = new CounterCreationData();
				FilesSent.CounterType=PerformanceCounterType.NumberOfItems32;
				FilesSent.CounterName="Files Sent";
				categoryItems.Add(FilesSent);

				CounterCreationData FileSendErrors = new CounterCreationData();
				FileSendErrors.CounterType=PerformanceCounterType.NumberOfItems32;
				FileSendErrors.CounterName="File Send Errors";
				categoryItems.Add(FileSendErrors);

				CounterCreationData LogonAttempts = new CounterCreationData();
				LogonAttempts.CounterType=PerformanceCounterType.NumberOfItems32;
				LogonAttempts.CounterName="Logon Attempts";
				categoryItems.Add(LogonAttempts);

				CounterCreationData MaxConnections = new CounterCreationData();
				MaxConnections.CounterType=PerformanceCounterType.NumberOfItems32;
				MaxConnections.CounterName="Maximum Connections";
				categoryItems.Add(MaxConnections);

				CounterCreationData ReceivesInProgress = new CounterCreationData();
				ReceivesInProgress.CounterType=PerformanceCounterType.NumberOfItems32;
				ReceivesInProgress.CounterName="Receives in Progress";
				categoryItems.Add(ReceivesInProgress);

				CounterCreationData SendsInProgress = new CounterCreationData();
				SendsInProgress.CounterType=PerformanceCounterType.NumberOfItems32;
				SendsInProgress.CounterName="Sends in Progress";
				categoryItems.Add(SendsInProgress);

				CounterCreationData TotalConn = new CounterCreationData();
				TotalConn.CounterType=PerformanceCounterType.NumberOfItems32;
				TotalConn.CounterName="Total Connections";
				categoryItems.Add(TotalConn);

				CounterCreationData NetworkErrors = new CounterCreationData();
				NetworkErrors.CounterType=PerformanceCounterType.NumberOfItems32;
				NetworkErrors.CounterName="Network Errors";
				categoryItems.Add(NetworkErrors);

				CounterCreationData OSErrors = new CounterCreationData();
				OSErrors.CounterType=PerformanceCounterType.NumberOfItems32;
				OSErrors.CounterName="OS Errors";
				categoryItems.Add(OSErrors);

				CounterCreationData ProtocolErrors = new CounterCreationData();
				ProtocolErrors.CounterType=PerformanceCounterType.NumberOfItems32;
				ProtocolErrors.CounterName="Protocol Errors";
				categoryItems.Add(ProtocolErrors);

				CounterCreationData UserErrors = new CounterCreationData();
				UserErrors.CounterType=PerformanceCounterType.NumberOfItems32;
				UserErrors.CounterName="User Errors";
				categoryItems.Add(UserErrors);

				// SingleInstance gives one set of counters for the whole machine with no instance
				// names; creating a category needs administrative rights and throws on failure
				// rather than returning false, and the installer runs the service as LocalSystem.
				PerformanceCounterCategory.Create(m_strCategory, m_strDescription, PerformanceCounterCategoryType.SingleInstance, categoryItems);
				bRetVal = true;
			}
			else
			{
				bRetVal = true;
			}
			// Both branches set true, so whether Initialize succeeds depends only on
			// CreateCounters and on no exception being thrown here.
			return bRetVal;
		}

		private bool CreateCounters()
		{
			// The false argument opens the counter for writing; setting RawValue to 0 clears any
			// value left from an earlier run of the service before the first Publish.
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

			// Returns true whenever it gets here; a counter that cannot be opened throws instead
			// of making this return false.
			return true;
		}

		public bool Publish()
		{
			if (m_bInit)
			{
				// Each assignment replaces the counter's value with the provider's current count
				// and nothing is summed here, so a count that falls in the provider, such as
				// Current Connections going from 5 to 3, also falls in the counter.
				m_oConnAttempts.RawValue		=	(long)m_oWMIProvider.ConnectionAttempts;
				m_oCurrConnections.RawValue		=	(long)m_oWMIProvider.CurrentConnections;
				m_oFilesDeleted.RawValue		=	(long)m_oWMIProvider.FilesDeleted;
				m_oFilesReceived.RawValue		=	(long)m_oWMIProvider.FilesReceived;
				m_oFileReceiveErrors.RawValue	=	(long)m_oWMIProvider.FilesReceivedErrors;
				m_oFilesSent.RawValue			=	(long)m_oWMIProvider.FilesSent;
				m_oFileSendErrors.RawValue		=	(long)m_oWMIProvider.FilesSentErrors;
				m_oLogonAttempts.RawValue		=	(long)m_oWMIProvider.LogonAttempts;
				m_oMaxConnections.RawValue		=	(long)m_oWMIProvider.MaximumConnections;
				m_oReceivesInProgress.RawValue	=	(long)m_oWMIProvider.ReceivesInProgress;
				m_oSendsInProgress.RawValue		=	(long)m_oWMIProvider.SendsInProgress;
				m_oTotalConnections.RawValue	=	(long)m_oWMIProvider.TotalConnections;
				m_oNetworkErrors.RawValue		=	(long)m_oWMIProvider.NetworkErrors;
				m_oOSErrors.RawValue			=	(long)m_oWMIProvider.OSErrors;
				m_oProtocolErrors.RawValue		=	(long)m_oWMIProvider.ProtocolErrors;
				m_oUserErrors.RawValue			=	(long)m_oWMIProvider.UserErrors;
			}
			// Returns true whether or not anything was written, so callers cannot use the result
			// to tell that Initialize never succeeded.
			return true;
		}
	}
}
