/*
 * Installs and uninstalls ProbeInstaller from this test assembly through
 * SvcInstaller.InstallHelper and checks the key that ServiceInstaller writes under
 * System\CurrentControlSet\Services.
 */
using System.ComponentModel;
using Microsoft.Win32;
using PeldeRia.Utility;
using Xunit;

namespace PeldeRia.Tests
{
	/// <summary>
	/// A service's installer, as its program would write it.
	/// </summary>
	[RunInstaller(true)]
	public class ProbeInstaller : SvcInstaller
	{
		public ProbeInstaller() : base("ProbeDefault")
		{
		}
	}

	public class SvcInstallerTests
	{
		static readonly string Exe = typeof(ProbeInstaller).Assembly.Location;

		static RegistryKey Service(string name)
		{
			return Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + name);
		}

		[Fact]
		public void InstallsAndUninstallsUnderTheGivenName()
		{
			Assert.True(SvcInstaller.InstallHelper(Exe, new[] { "/i", "/name=ProbeNamed" }));
			using (RegistryKey key = Service("ProbeNamed"))
			{
				// ImagePath is the assembly path followed by " /s=" and the service name.
				Assert.Equal(Exe + " /s=ProbeNamed", key.GetValue("ImagePath"));
				Assert.Equal("LocalSystem", key.GetValue("ObjectName"));
			}
			Assert.Null(Service("ProbeDefault"));
			Assert.True(SvcInstaller.InstallHelper(Exe, new[] { "/u", "/name=ProbeNamed" }));
			Assert.Null(Service("ProbeNamed"));
		}

		/// <summary>
		/// Any account other than an empty one, whether user or an unknown name, records the /user
		/// value; an empty one gives LocalSystem.
		/// </summary>
		[Theory]
		[InlineData("/account=user", "tester")]
		[InlineData("/account=Somebody", "tester")]
		[InlineData("/account=", "LocalSystem")]
		public void WithoutNameTheDefaultServiceGetsTheAccount(string account, string expected)
		{
			Assert.True(SvcInstaller.InstallHelper(Exe, new[] { "/i", account, "/user=tester", "/password=secret" }));
			try
			{
				using (RegistryKey key = Service("ProbeDefault"))
				{
					Assert.Equal(expected, key.GetValue("ObjectName"));
					Assert.Equal(Exe + " /s=ProbeDefault", key.GetValue("ImagePath"));
				}
			}
			finally
			{
				// Uninstalls even when an assertion fails, so the next case starts with no
				// ProbeDefault key.
				SvcInstaller.InstallHelper(Exe, new[] { "/u" });
			}
			Assert.Null(Service("ProbeDefault"));
		}

		[Fact]
		public void WithoutInstallOrUninstallNothingIsDone()
		{
			Assert.False(SvcInstaller.InstallHelper(Exe, new[] { "/name=ProbeNone" }));
			Assert.Null(Service("ProbeNone"));
		}
	}
}
