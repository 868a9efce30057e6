/*
 * Exercises PatchExec's /U switch against an Uninstall key written under the patch id in the
 * registry folder that all runs share. The quiet test registers a product with the patch installed
 * and stores an msiexec command that logs to the working folder. It then checks that the patch is
 * gone and that the log begins with /q. The failure test checks the exit codes with no key and
 * with a key naming a missing program.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// Uninstalling through the command registered under the patch's Uninstall key.
	/// </summary>
	public class UninstallTests
	{
		private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + PatchRun.PatchId;

		[Fact]
		public void QuietUninstallRunsTheRegisteredCommandWithQ()
		{
			using (PatchRun run = new PatchRun())
			{
				run.Product(PatchRun.App, "Example App", "1.2.3", "1033", PatchRun.AppUpgradeCode);
				run.InstalledPatch(PatchRun.App, PatchRun.PatchGuid, "");
				string log = Path.Combine(run.Work, "uninstall.log");
				try
				{
					SetUninstallString("msiexec.exe /i " + PatchRun.App + " MSIPATCHREMOVE=" + PatchRun.PatchGuid + " /l*v \"" + log + "\"");
					Assert.Equal(0, run.Run("/U", "/Q"));
				}
				finally
				{
					// The key is deleted in finally so that a failed assertion does not leave it
					// for later tests in the shared registry.
					Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
				}
				Assert.Empty(run.PatchesOf(PatchRun.App));
				Assert.StartsWith("msiexec /q /i ", File.ReadAllText(log));
			}
		}

		[Fact]
		public void UninstallFailsWithoutKeyOrProgram()
		{
			using (PatchRun run = new PatchRun())
			{
				// Codes go through Code because only the low 8 bits reach the test: -1 becomes 255
				// and 1305 becomes 25.
				Assert.Equal(PatchRun.Code(-1), run.Run("/U", "/Q"));
				try
				{
					SetUninstallString("\"" + Path.Combine(run.Work, "no such program.exe") + "\" /x");
					Assert.Equal(PatchRun.Code(1305), run.Run("/U", "/Q"));
				}
				finally
				{
					Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
				}
			}
		}

		private static void SetUninstallString(string command)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
			{
				key.SetValue("UninstallString", command);
			}
		}
	}
}
