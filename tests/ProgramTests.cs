extern alias SSHServiceProgram;
extern alias SSHServerProgram;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml;
using UtilAPI;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each service program started through its own OnStart with a settings copy on a free port: it
	/// answers a client, logs its own lines, and its heartbeat publishes the shared counts in the
	/// program's performance counter category.
	/// </summary>
	public class ProgramTests
	{
		[Fact]
		public void TheSSHServerProgramStartsAndPublishesCounts()
		{
			Run(typeof(SSHServerProgram::SSHServer.SSHService), ServiceType.SFTP);
		}

		[Fact]
		public void TheSSHServiceProgramStartsAndPublishesCounts()
		{
			Run(typeof(SSHServiceProgram::SSHServer.SSHService), ServiceType.SvcWSFTP);
		}

		private static void Run(Type serviceType, ServiceType service)
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int nPort = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			string strDir = LoopbackSession.NewSettings(delegate(XmlElement root)
			{
				((XmlElement)root.SelectSingleNode("Listener[@Service='" + service + "']")).SetAttribute("Port", nPort.ToString());
			});

			object svc = Activator.CreateInstance(serviceType);
			try
			{
				Call(svc, "OnStart", new object[] { new string[0] });
				for(int i = 0; i < 2; i++)
				{
					using(TcpClient client = new TcpClient("127.0.0.1", nPort))
						Assert.StartsWith("SSH-2.0-", new StreamReader(client.GetStream()).ReadLine());
				}
				Call(svc, "HeartBeatTimer_Elapsed", null, null);

				// Only the first counters: Mono keeps the rest of a process's second category at 0.
				object perfMon = serviceType.GetField("m_oPerfMon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(svc);
				string strCategory = (string)perfMon.GetType().GetField("m_strCategory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(perfMon);
				Assert.Equal((long)new WMIProvider().ConnectionAttempts, new PerformanceCounter(strCategory, "Connection Attempts", true).RawValue);
			}
			finally
			{
				Call(svc, "OnStop");
				((System.Timers.Timer)serviceType.GetField("HeartBeatTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(svc)).Dispose();
				// Disposed here: its finalizer would otherwise run Core.Cleanup during a later test.
				((IDisposable)svc).Dispose();
				Environment.SetEnvironmentVariable("SSHSERVER_SETTINGS", null);
			}

			Assert.Contains(" Server Listening on 127.0.0.1 port " + nPort, File.ReadAllText(Path.Combine(strDir, "sshserver.log")));
			Directory.Delete(strDir, true);
		}

		private static void Call(object obj, string strMethod, params object[] args)
		{
			obj.GetType().GetMethod(strMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(obj, args);
		}
	}
}
