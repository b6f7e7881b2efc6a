/*
 * Runs the server as a Windows service. Main launches InstallUtil to install or uninstall this
 * executable, or hands a new instance to the service control manager. OnStart publishes the
 * counts, starts every listener Core supplies and arms a one-shot heartbeat; each beat calls every
 * listener, refreshes the performance counters and re-arms the timer. OnStop detaches the
 * heartbeat, stops the listeners and cleans Core up.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using Microsoft.Win32;
using UtilAPI;

namespace SSHServer
{
	public class SSHService : ServiceBase
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Timers.Timer HeartBeatTimer;
		private UtilAPI.Listener[] listeners = null;
		private SSHServerAPI.PerfMonProvider m_oPerfMon = null;
		private SSHServerAPI.WS_FTP_Server m_oWMI = null;

		public SSHService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// Runs once per instance, so Core is ready before OnStart uses it for listeners and
			// logging.
			UtilAPI.Core.Init(false /* Server - Service EXE */);
		}

		// The main entry point for the process
		static void Main(string[] args)
		{
			// Seen as an IList, the array offers Contains with exact, case-sensitive matches; with
			// no switch or any other argument the process runs as the service.
			System.Collections.IList argList = args;

			if ( argList.Contains("-install") )
			{
				string frameworkPath = GetFrameworkPath();
				string exeName = GetExeName();

				// The quotes keep a path with spaces as one argument, and Process.Start returns
				// without waiting for InstallUtil to finish.
				Process.Start(frameworkPath + "v2.0.50727\\InstallUtil.exe", "\"" + exeName + "\"");
			}
			else if ( argList.Contains("-remove") || argList.Contains("-uninstall") )
			{
				string frameworkPath = GetFrameworkPath();
				string exeName = GetExeName();

				Process.Start(frameworkPath + "v2.0.50727\\InstallUtil.exe", "-uninstall \"" + exeName + "\"");
			}
			else
			{
				ServiceBase.Run(new SSHService());
			}
		}

		private void InitializeComponent()
		{
			this.HeartBeatTimer = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)(this.HeartBeatTimer)).BeginInit();
			this.ServiceName = "Priveren WS_FTP Server";
			((System.ComponentModel.ISupportInitialize)(this.HeartBeatTimer)).EndInit();

		}

		protected override void Dispose( bool disposing )
		{
			Core.SetExiting(true);

			if( disposing && (components != null) )
			{
				components.Dispose();
				components = null;
			}

			// Runs whatever disposing is, so after a normal stop it follows the cleanup OnStop
			// already did.
			Core.Cleanup();

			base.Dispose( disposing );
		}

		/// <summary>
		/// Factory passed to Core.GetListeners; OnStart, the heartbeat and OnStop cast every
		/// listener to SSHListener, so it must keep returning that type.
		/// </summary>
		Listener _NewListener()
		{
			return new SSHServerAPI.SSHListener();
		}

		protected override void OnStart(string[] args)
		{
			Core.SetDefaultService("FTP");

			Log(UtilAPI.LogLevel.Major, UtilAPI.LogSeverity.Info, UtilAPI.LogType.Success, "***Priveren WS_FTP Server Starting**");

			// Publish the counts as performance counters and through WMI
			m_oPerfMon = new SSHServerAPI.PerfMonProvider();
			m_oPerfMon.Initialize();
			m_oWMI = new SSHServerAPI.WS_FTP_Server();
			m_oWMI.Published = true;

			listeners = Core.GetListeners(new Core.NewListenerCB(_NewListener), UtilAPI.ServiceType.SvcWSFTP);
			// Returning here leaves the heartbeat timer unarmed, so no beats run.
			if ( listeners == null )
			{
				Log(UtilAPI.LogLevel.Minor, UtilAPI.LogSeverity.Critical, UtilAPI.LogType.Failure, "Error.FailedCreateListener");
				return;
			}

			int i = 0;
			foreach ( Listener listener in listeners )
			{
				SSHServerAPI.SSHListener sshListener = (SSHServerAPI.SSHListener)listener;
				sshListener.Start();

				// A listener that fails to listen stays in the array and still receives heartbeats
				// and Stop.
				if ( sshListener.Listening )
				{
					string msg = "WS_FTP Server Listening on " + sshListener.Address + " port " + sshListener.Port;
					Log(UtilAPI.LogLevel.Major, UtilAPI.LogSeverity.Info, UtilAPI.LogType.Success, msg);

					i++;
				}
				else
				{
					string msg = "WS_FTP Server failed to listen on " + sshListener.Address + " port " + sshListener.Port;
					Log(UtilAPI.LogLevel.Minor, UtilAPI.LogSeverity.Critical, UtilAPI.LogType.Failure, msg);
				}
			}

			this.HeartBeatTimer.Enabled = true;
			this.HeartBeatTimer.Interval = 10000;
			this.HeartBeatTimer.Elapsed +=new ElapsedEventHandler(HeartBeatTimer_Elapsed);
			// With AutoReset off the timer fires once per Start; the handler restarts it when
			// done, so beats never overlap and each 10000 ms wait begins after the previous beat
			// ends.
			this.HeartBeatTimer.AutoReset = false;
			this.HeartBeatTimer.Start();
		}

		private void HeartBeatTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Stop the timer. Restart it at the end.
			HeartBeatTimer.Stop();
			// The catch lets the timer restart after any failure; an exception in one listener
			// skips the remaining listeners and Publish for that beat.
			try
			{
				if ( listeners != null )
				{
					foreach ( Listener listener in listeners )
					{
						SSHServerAPI.SSHListener sshListener = (SSHServerAPI.SSHListener)listener;
						sshListener.OnHeartbeat();
					}
				}

				// Copy the counts into the performance counters
				m_oPerfMon.Publish();
			}
			catch ( Exception exc )
			{
				Log(UtilAPI.LogLevel.Minor, UtilAPI.LogSeverity.Critical, UtilAPI.LogType.Success, exc.ToString());
			}

			HeartBeatTimer.Start();
		}

		protected override void OnStop()
		{
			Log(UtilAPI.LogLevel.Major, UtilAPI.LogSeverity.Info, UtilAPI.LogType.Success, "***Priveren WS_FTP Service Stopping***");

			// The heartbeat stops with the service; OnStart attaches its handler again. A beat
			// still running restarts the timer only for one tick that no handler takes.
			this.HeartBeatTimer.Stop();
			this.HeartBeatTimer.Elapsed -= new ElapsedEventHandler(HeartBeatTimer_Elapsed);

			Core.SetExiting(true);
			if ( listeners != null )
			{
				foreach ( Listener listener in listeners )
				{
					SSHServerAPI.SSHListener sshListener = (SSHServerAPI.SSHListener)listener;
					sshListener.Stop();
				}
			}

			Core.Cleanup();
		}

		/// <summary>
		/// msgID carries both full messages and dotted ids such as Error.FailedCreateListener; all
		/// go to Core.Log unchanged under the FTP service.
		/// </summary>
		protected void Log(UtilAPI.LogLevel level, UtilAPI.LogSeverity severity, UtilAPI.LogType type, string msgID, params object[] args)
		{
			Core.Log(level, severity, type, "FTP", 0, msgID, args);
		}

		protected static void InstallCXManager(int nInstall)
		{
		}


		private static string GetFrameworkPath()
		{
			// InstallRoot is joined to the version folder with no separator added, so it must end
			// with one; a missing key or value throws NullReferenceException.
			return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework").GetValue("InstallRoot").ToString();
		}

		private static string GetExeName()
		{
			return System.Reflection.Assembly.GetExecutingAssembly().Location;
		}
	}
}
