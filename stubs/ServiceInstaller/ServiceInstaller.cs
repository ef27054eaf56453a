// Stand-in for System.ServiceProcess's installers (the Windows service control manager cannot be
// had here): a service is registered as its key in the registry.
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;

namespace System.ServiceProcess
{
	public enum ServiceAccount
	{
		LocalService,
		NetworkService,
		LocalSystem,
		User
	}

	public enum ServiceStartMode
	{
		Automatic
	}

	public class ServiceProcessInstaller : Installer
	{
		public ServiceAccount Account { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class ServiceInstaller : Installer
	{
		private const string SERVICES_KEY = @"System\CurrentControlSet\Services\";

		public string ServiceName { get; set; } = "";
		public ServiceStartMode StartType { get; set; }

		/// <summary>
		/// Creates the service's key with ImagePath, Start and the account (ObjectName) set on the
		/// ServiceProcessInstaller beside it.
		/// </summary>
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			string strAccount = "";
			foreach (Installer installer in Parent.Installers)
			{
				ServiceProcessInstaller process = installer as ServiceProcessInstaller;
				if (process != null)
					strAccount = process.Account == ServiceAccount.User ? process.Username : process.Account.ToString();
			}
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SERVICES_KEY + ServiceName))
			{
				key.SetValue("ImagePath", Context.Parameters["assemblypath"]);
				key.SetValue("Start", StartType.ToString());
				key.SetValue("ObjectName", strAccount);
			}
		}
		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);
			Registry.LocalMachine.DeleteSubKeyTree(SERVICES_KEY + ServiceName, false);
		}
	}
}
