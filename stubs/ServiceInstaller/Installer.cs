// Stand-in for System.Configuration.Install (the Windows installer framework, which Mono does not
// implement): only the members that PeldeRia's SvcInstaller calls.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;

namespace System.Configuration.Install
{
	public class Installer
	{
		public Installer()
		{
			Installers = new InstallerCollection(this);
		}

		public InstallerCollection Installers { get; }
		public InstallContext Context { get; set; }
		public Installer Parent { get; internal set; }

		public virtual void Install(IDictionary stateSaver)
		{
			OnBeforeInstall(stateSaver);
			foreach (Installer installer in Installers)
			{
				installer.Context = Context;
				installer.Install(stateSaver);
			}
		}
		public virtual void Uninstall(IDictionary savedState)
		{
			OnBeforeUninstall(savedState);
			foreach (Installer installer in Installers)
			{
				installer.Context = Context;
				installer.Uninstall(savedState);
			}
		}
		protected virtual void OnBeforeInstall(IDictionary savedState)
		{
		}
		protected virtual void OnBeforeUninstall(IDictionary savedState)
		{
		}
	}

	public class InstallerCollection : Collection<Installer>
	{
		private readonly Installer m_owner;

		internal InstallerCollection(Installer owner)
		{
			m_owner = owner;
		}
		protected override void InsertItem(int index, Installer item)
		{
			item.Parent = m_owner;
			base.InsertItem(index, item);
		}
	}

	public class InstallContext
	{
		/// <summary>
		/// The "/key=value" options, keys as given, and "assemblypath".
		/// </summary>
		public StringDictionary Parameters { get; } = new StringDictionary();
	}

	public static class ManagedInstallerClass
	{
		/// <summary>
		/// Takes "/u" and "/key=value" options with the assembly's path last, and runs Install (or
		/// Uninstall with /u) on each public installer class of that assembly marked
		/// [RunInstaller(true)].
		/// </summary>
		public static void InstallHelper(string[] args)
		{
			InstallContext context = new InstallContext();
			bool fUninstall = false;
			string strPath = args[args.Length - 1];
			for (int i = 0; i < args.Length - 1; i++)
			{
				string[] parts = args[i].TrimStart('/', '-').Split(new char[] { '=' }, 2);
				if (parts.Length == 2)
					context.Parameters[parts[0]] = parts[1];
				else if (parts[0] == "u" || parts[0] == "uninstall")
					fUninstall = true;
			}
			context.Parameters["assemblypath"] = strPath;

			foreach (Type type in Assembly.LoadFrom(strPath).GetExportedTypes())
			{
				RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (type.IsAbstract || run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
					continue;
				Installer installer = (Installer)Activator.CreateInstance(type);
				installer.Context = context;
				if (fUninstall)
					installer.Uninstall(null);
				else
					installer.Install(new Hashtable());
			}
		}
	}
}
