using System;
using System.Threading;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;
using System.Diagnostics;
using System.Security.Principal;
using UtilAPI;
using SSHServerAPI;
using Microsoft.Win32;

namespace SSHServer
{
	/// <summary>
	/// Run by InstallUtil through RunInstaller(true). The service runs as LocalSystem and must be
	/// started manually.
	/// </summary>
	[RunInstaller(true)]
	public class SSHProjectInstaller : Installer
	{
		private System.ServiceProcess.ServiceInstaller serviceInstaller;
		private System.ServiceProcess.ServiceProcessInstaller processInstaller;

		public SSHProjectInstaller()
		{
			processInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstaller();

			// Generic process stuff
			processInstaller.Account = ServiceAccount.LocalSystem;
	
			// Generic service stuff
			serviceInstaller.StartType = ServiceStartMode.Manual;
			// This has to equal the ServiceName set in InitializeComponent, or the installed
			// service will not match the running one.
			serviceInstaller.ServiceName = "Priveren SSH Server";

			Installers.Add(serviceInstaller);
			Installers.Add(processInstaller);
		}
	}

	public class SSHService : System.ServiceProcess.ServiceBase
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
		private System.Timers.Timer HeartBeatTimer;
		private Listener[] listeners = null;
		private PerfMonProvider m_oPerfMon = null;
		private SSH_Server m_oWMI = null;

		// Constructor
		public SSHService()
		{
			InitializeComponent();

			Core.Init(true);
		}

		// Windows Entry Point
		static void Main(string[] args)
		{
			IList argList = args;
			if (argList.Contains("-install"))
			{
				// The framework folder is hard-coded, so install uses InstallUtil from that
				// runtime under the registry InstallRoot. The exe path is quoted so paths with
				// spaces work.
				Process.Start(GetFrameworkPath() + "v2.0.50727\\InstallUtil.exe", @"""" + GetExeName() + @"""");
				return;
			}
			else if (argList.Contains("-remove") || argList.Contains("-uninstall"))
			{
				Process.Start(GetFrameworkPath() + "v2.0.50727\\InstallUtil.exe", @"-uninstall """ + GetExeName() + @"""");
				return;
			}
			else if (argList.Contains("-debug"))
			{
				// Runs the service in the foreground with Core's log shown in a DebugWindow;
				// closing the window stops the service.
				SSHService service = new SSHService();
				DebugWindow window = new DebugWindow();
				Core.LogCB logCB = new Core.LogCB(window.Log);
				Core.LogEvent += logCB;
				service.OnStart(args);
				System.Windows.Forms.Application.Run(window);
				Core.LogEvent -= logCB;
				service.OnStop();
				return;
			}

			// Without -install, -remove or -debug the process runs as a service; this call blocks until
			// the service stops.
			ServiceBase.Run(new SSHService() );
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.HeartBeatTimer = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)(this.HeartBeatTimer)).BeginInit();

			// Service name
			this.ServiceName = "Priveren SSH Server";

			((System.ComponentModel.ISupportInitialize)(this.HeartBeatTimer)).EndInit();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The exiting flag is set before Cleanup so Core can tell that shutdown is in
			// progress.
			Core.SetExiting(true);

			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
					components = null;
				}
			}

			Core.Cleanup( );
			base.Dispose( disposing );
		}

		// Support for the listener delegate
		private Listener _NewListener()
		{
			// Create the SSH listener
			return new SSHListener( );
		}


		// Do all our setup work here
		protected override void OnStart(string[] args)
		{
			Core.SetDefaultService("SFTP");
			// Log that we are starting up
			Log(LogLevel.basic, LogSeverity.force, LogType.both_server, "***Priveren SSH Server Starting**");

			// Publish the counts as performance counters and through WMI
			m_oPerfMon = new PerfMonProvider();
			m_oPerfMon.Initialize();
			m_oWMI = new SSH_Server();
			m_oWMI.Published = true;

			// Create a listener
			listeners = Core.GetListeners( new Core.NewListenerCB(_NewListener), UtilAPI.ServiceType.SFTP );
			// A null result stops startup before the heartbeat is set up. The service still
			// reports as started but does no work.
			if (listeners == null)
			{
				// Failed to create listener
				Log(LogLevel.error, LogSeverity.error, LogType.both_server, "Error.FailedCreateListener");
				return;
			}
			else
			{
				// count is only incremented; a listener that fails to bind is logged but does not
				// stop startup.
				int count = 0;
				foreach (Listener listener in listeners)
				{
					// Cast to SSHListener
					SSHListener sshlistener = (SSHListener)listener;

					// Start the listeners
					sshlistener.Start();

					string strLog;
					if (sshlistener.Listening)
					{
						strLog = "SSH Server Listening on " + sshlistener.Address + " port " + sshlistener.Port;
						// Log this
						Log(LogLevel.basic, LogSeverity.force, LogType.both_server, strLog);
						count++;
					}
					else
					{
						// Failed to listen on ip:port
						strLog = "SSH Server failed to listen on " + sshlistener.Address + " port " + sshlistener.Port;
						// Log this
						Log(LogLevel.error, LogSeverity.error, LogType.server_specific, strLog);
					}
				}
			}
			// Create the hearbeat timer
			this.HeartBeatTimer.Enabled = true;
			// AutoReset is false, so the timer fires once and the handler restarts it. A slow
			// heartbeat therefore never overlaps the next one.
			this.HeartBeatTimer.Interval = 10000; // Msec
			// This handler is added on every OnStart; OnStop takes it off again.
			this.HeartBeatTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.HeartBeatTimer_Elapsed);
			this.HeartBeatTimer.AutoReset = false;
			this.HeartBeatTimer.Start();
		}

		// Heartbeat timer event handler
		private void HeartBeatTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) 
		{
			// Stop the heartbeat
			this.HeartBeatTimer.Stop();

			// Exceptions are caught so a failing listener cannot stop the heartbeat; the timer is
			// restarted whatever happens.
			try
			{
				// Check to see if the listener ever got created
				if (listeners != null)
				{
					foreach (Listener listener in listeners)
					{
						// Cast to SSHListener
						SSHListener sshlistener = (SSHListener)listener;

						// Forward on to the listener
						sshlistener.OnHeartbeat();
					}
				}

				// Copy the counts into the performance counters
				m_oPerfMon.Publish();
			}
			catch (Exception ex)
			{
				Log(LogLevel.error, LogSeverity.error, LogType.both_server, ex.ToString());
			}

			// Start the heartbeat
			this.HeartBeatTimer.Start();
		}


		// Do all our cleanup work here
		protected override void OnStop()
		{
			// Log that we are stopping
			Log(LogLevel.basic, LogSeverity.force, LogType.both_server, "***Priveren SSH Service Stopping***");

			// The heartbeat stops with the service; OnStart attaches its handler again. A beat
			// still running restarts the timer only for one tick that no handler takes.
			this.HeartBeatTimer.Stop();
			this.HeartBeatTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.HeartBeatTimer_Elapsed);

			// Tell core we are exiting
			Core.SetExiting(true);

			// The listeners are stopped before Core.Cleanup, which Dispose calls again.
			if (listeners != null)
			{
				foreach (Listener listener in listeners)
				{
					// Cast to SSHListener
					SSHListener sshlistener = (SSHListener)listener;

					// Tell the listener to stop
					sshlistener.Stop();
				}
			}

			// Cleanup Core
			Core.Cleanup();
		}

		// Log helper function
		protected void Log(LogLevel level, LogSeverity severity, LogType type, string msgID, params object[] args)
		{
			Core.Log(level, severity, type, "SSH", 0, msgID, args);
		}

		protected static void InstallCXManager(int nInstall)
		{
		}

		/// <summary>
		/// Throws if the .NETFramework key or its InstallRoot value is missing.
		/// </summary>
		private static string GetFrameworkPath()
		{
			return Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework").GetValue("InstallRoot").ToString();
		}

		private static string GetExeName()
		{
			return System.Reflection.Assembly.GetExecutingAssembly().Location;
		}
	}
}
