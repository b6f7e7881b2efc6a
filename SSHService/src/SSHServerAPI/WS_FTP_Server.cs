/*
 * Exposes the server's counts to WMI as read-only properties. Each getter reads its WMIProvider
 * property when queried, so a WMI query sees current values rather than a snapshot; the service
 * sets Published on one instance at start, which makes it visible to WMI clients.
 */
using System.Management.Instrumentation;
using UtilAPI;

namespace SSHServerAPI
{
	/// <summary>
	/// Instance instrumentation: each published object appears as one WMI instance, and its public
	/// properties become that instance's properties.
	/// </summary>
	[InstrumentationClass(InstrumentationType.Instance)]
	public class WS_FTP_Server : Instance
	{
		WMIProvider wmiProvider;

		public WS_FTP_Server()
		{
			wmiProvider = new WMIProvider();
		}

		/// <summary>
		/// Every property is get-only, so WMI clients can read the counts but not change them.
		/// </summary>
		public uint ConnectionAttempts
		{
			get
			{
				return wmiProvider.ConnectionAttempts;
			}
		}

		public uint CurrentConnections
		{
			get
			{
				return wmiProvider.CurrentConnections;
			}
		}

		public uint FilesDeleted
		{
			get
			{
				return wmiProvider.FilesDeleted;
			}
		}

		public uint FilesReceived
		{
			get
			{
				return wmiProvider.FilesReceived;
			}
		}

		public uint FilesReceivedErrors
		{
			get
			{
				return wmiProvider.FilesReceivedErrors;
			}
		}

		public uint FilesSent
		{
			get
			{
				return wmiProvider.FilesSent;
			}
		}

		public uint FilesSentErrors
		{
			get
			{
				return wmiProvider.FilesSentErrors;
			}
		}

		public uint LogonAttempts
		{
			get
			{
				return wmiProvider.LogonAttempts;
			}
		}

		public uint MaximumConnections
		{
			get
			{
				return wmiProvider.MaximumConnections;
			}
		}

		public uint NetworkErrors
		{
			get
			{
				return wmiProvider.NetworkErrors;
			}
		}

		public uint OSErrors
		{
			get
			{
				return wmiProvider.OSErrors;
			}
		}

		public uint ProtocolErrors
		{
			get
			{
				return wmiProvider.ProtocolErrors;
			}
		}

		public uint ReceivesInProgress
		{
			get
			{
				return wmiProvider.ReceivesInProgress;
			}
		}

		public uint SendsInProgress
		{
			get
			{
				return wmiProvider.SendsInProgress;
			}
		}

		public uint TotalConnections
		{
			get
			{
				return wmiProvider.TotalConnections;
			}
		}

		public uint UserErrors
		{
			get
			{
				return wmiProvider.UserErrors;
			}
		}
	}
}
