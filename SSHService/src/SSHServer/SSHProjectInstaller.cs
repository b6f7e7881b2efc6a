/*
 * Registers this executable as a Windows service when InstallUtil runs over it: RunInstaller
 * exposes this installer, which installs the service to run as LocalSystem and start only
 * manually.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SSHServer
{
	[RunInstaller(true)]
	public class SSHProjectInstaller : System.Configuration.Install.Installer
	{
		private ServiceInstaller serviceInstaller;
		private ServiceProcessInstaller processInstaller;
		public SSHProjectInstaller()
		{

			processInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstaller();

			processInstaller.Account = ServiceAccount.LocalSystem;
			serviceInstaller.StartType = ServiceStartMode.Manual;
			// Matches the ServiceName set in SSHService.
			serviceInstaller.ServiceName = "Priveren WS_FTP Server";

			this.Installers.Add(serviceInstaller);
			this.Installers.Add(processInstaller);
		}



	}
}
