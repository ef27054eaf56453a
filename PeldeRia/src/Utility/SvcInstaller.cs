using System;
using System.Collections;
using System.ServiceProcess;
using System.Configuration.Install;
using Microsoft.Win32;

namespace PeldeRia.Utility
{
	/// <summary>
	/// Summary description for SvcInstaller.
	/// </summary>

	public class SvcInstaller : Installer
	{
		// It seems weird that we're not doing the "InstallerBase" pattern of services that the service
		// base class already provides, but the name we actually want to create is dynamic, so we need
		// to do it this way.
		//
		protected
                System.ServiceProcess.ServiceInstaller serviceInstaller ;
		protected
					System.ServiceProcess.ServiceProcessInstaller processInstaller ;
		/// <summary>
		/// The constructor name is the default; a /name= switch given at install or uninstall time
		/// replaces it on serviceInstaller.
		/// </summary>
		protected	string	m_strServiceName = "" ;
		//
		//
		public SvcInstaller(string strServiceName)
		{
			m_strServiceName = strServiceName ;
			processInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstaller();
			//
			// Associate the processInstaller and the service installer into the collection of
			// installers which comprise this service.
			//
			processInstaller.Account = ServiceAccount.LocalSystem ;
			// Username and Password only matter for ServiceAccount.User, and OnBeforeInstall fills
			// them in.
			processInstaller.Username = null ;
			processInstaller.Password = null ;

			//
			// Start the service automatically
			//
			serviceInstaller.StartType = ServiceStartMode.Automatic ;

			//
			// Give every service we create the same service base name
			//
			serviceInstaller.ServiceName = m_strServiceName ;
			//
			// Add the service unit installer which will, in turn, install
			// the service out to the service control manager
			//
			this.Installers.Add( serviceInstaller );
			//
			// Add the process unit installer which will fix up the security
			// context of the process itself
			//
			this.Installers.Add( processInstaller );
		}
		/// <summary>
		/// Returns an empty string when the parameter is absent, so callers cannot tell an absent
		/// value from an empty one.
		/// </summary>
		public string GetContextParameter(string key)
		{
			string sValue = "";
			try
			{
				sValue = this.Context.Parameters[key].ToString();
			}
			catch
			{
				sValue = "";
			}
			return sValue;
		}
		//
		// Override the OnBeforeInstall method to take the service name and
		// account settings from the install parameters.
		//
		protected override void OnBeforeInstall( IDictionary savedState )
		{
			base.OnBeforeInstall (savedState);

			bool	fIsUser = false ;

			// Values come from the /name=, /account=, /user= and /password= switches given to the
			// installer.
			string sServiceName = GetContextParameter("name");
			// This value is user selectable as a text string in the install form
			if (sServiceName != "")
				serviceInstaller.ServiceName = sServiceName;

			// Determine the account type for the service
			string sServiceAccount = GetContextParameter("account").ToLower();
            // The value is lowercased first, so matching ignores case; an empty value means
            // LocalSystem.
            if (sServiceAccount.Length == 0)
                sServiceAccount = "localsystem";    // default

            // This value is user selectable via a radio button (pulldown) in the install form
            switch (sServiceAccount)
            {
                case "user":
                    processInstaller.Account = ServiceAccount.User;
                    fIsUser = true;
                    break;
                case "localservice":
                    processInstaller.Account = ServiceAccount.LocalService;
                    break;
                case "localsystem":
                    processInstaller.Account = ServiceAccount.LocalSystem;
                    break;
                case "networkservice":
                    processInstaller.Account = ServiceAccount.NetworkService;
                    break;
                // Any value not listed above is treated as User, which then relies on /user= and
                // /password=.
                default:
                    // defaults to user
                    processInstaller.Account = ServiceAccount.User;
                    fIsUser = true;
                    break;
            }

			if (fIsUser)
			{
				// Absent values arrive here as empty strings, not null.
				processInstaller.Username = GetContextParameter("user");
				processInstaller.Password = GetContextParameter("password");
			}
		}

        // Override the OnBeforeUninstall method to retrieve the 
        // service name for our service from the install parameters.
        //
        protected override void OnBeforeUninstall( IDictionary savedState) 
        {
            base.OnBeforeUninstall (savedState);

            // This value is user selectable as a text string in the install form
            string sServiceName = GetContextParameter("name");
            // Uninstall must be given the same /name= as install; without it, the name passed to
            // the constructor is used.
            if (sServiceName != "")
                serviceInstaller.ServiceName = sServiceName;
        }

        /// <summary>
        /// This runs after base.Install has registered the service, so its key exists under
        /// HKLM\System\CurrentControlSet\Services.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateServer)
        {
            base.Install(stateServer);

            // Append "/s=ServiceName" to the end of ImagePath
            // So, we can find the service name from ImagePath Registry

            RegistryKey objLocalMachine = Registry.LocalMachine.OpenSubKey("System");
            RegistryKey objCCSet = objLocalMachine.OpenSubKey("CurrentControlSet");
            RegistryKey objService = objCCSet.OpenSubKey("Services");

            RegistryKey objServiceName = objService.OpenSubKey(serviceInstaller.ServiceName, true);
            string sImagePath = (string)objServiceName.GetValue("ImagePath");
            // An ImagePath of <path> for service Foo becomes "<path> /s=Foo".
            sImagePath = sImagePath + " /s=" + serviceInstaller.ServiceName;
            objServiceName.SetValue("ImagePath", sImagePath);

            objServiceName.Close();
            objService.Close();
            objCCSet.Close();
            objLocalMachine.Close();
        }
		/*
		InstallHelper is used to install the service from Visual Studio.

		/i : install the service
		/u : uninstall the service

		/name=      : service name. If not specified, use the default name.
		/account=   : service account. valid values are
					LocalService, LocalSystem, NetworkService and User
		/user=	   : user name when account=User
		/password=  : user password
		*/
        public static bool InstallHelper(string strExePath, string[] args)
        {
            // Returns false and does nothing unless /i, /install, /u or /uninstall is present; if
            // both kinds appear, install wins.
            CmdLineArgs cmdLine = new CmdLineArgs(args);
            bool fInstall = false, fUninstall = false;
            if (cmdLine["i"] != null || cmdLine["install"] != null)
                fInstall = true;
            else if (cmdLine["u"] != null || cmdLine["uninstall"] != null)
                fUninstall = true;
            else
                return false;           // this is not a valid arg for InstallHelper

            // ManagedInstallerClass installs when no /u is given, so only uninstall needs an added
            // switch.
            ArrayList arrInstallArgs = new ArrayList();
            if (fUninstall)
                arrInstallArgs.Add("/u");      // add the uninstall command

            // Only these four options are passed on, and empty values are dropped, so the
            // installer sees them as absent.
            string[] arrOptions = {"name", "account", "user", "password"};

            foreach (string s in arrOptions)
            {
                string sValue = cmdLine[s];
                if (sValue != null && sValue != "")
                    arrInstallArgs.Add(string.Format("/{0}={1}", s, sValue));
            }
            // The assembly path goes last, after all the options.
            arrInstallArgs.Add(strExePath);

            // Runs the installer inside this process, so the caller needs rights to install
            // services.
            ManagedInstallerClass.InstallHelper((string[])arrInstallArgs.ToArray(typeof(string)));
            return true;
        }
	}
}
