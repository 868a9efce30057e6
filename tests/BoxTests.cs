/*
 * Runs the patch program through the PatchRun harness, quietly with /Q or with a window that
 * PatchRun.Answer handles by title and keystrokes. The tests check exit codes, the files produced
 * and the netfxsl.log error log. The rename test writes to HKLM's Session Manager key and deletes
 * that key afterwards.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// The boxes and dialogs that the other options show, and the error log.
	/// </summary>
	public class BoxTests
	{
		private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";

		[Fact]
		public void PendingRenameOfMsiDllStopsTheInstall()
		{
			using (PatchRun run = new PatchRun())
			{
				try
				{
					// A pending rename of another System32 file does not block the run: with no
					// product registered it goes on to msiexec, whose 1642 comes back.
					SetPendingRename(@"\??\C:\Windows\System32\other.dll");
					Assert.Equal(PatchRun.Code(1642), run.Run("/Q"));

					// A pending rename of MSI.DLL stops the run both quietly and with the box,
					// which Escape closes.
					SetPendingRename(@"\??\C:\Windows\System32\MSI.DLL");
					Assert.Equal(PatchRun.Code(-1), run.Run("/Q"));
					Assert.Equal(PatchRun.Code(-1), PatchRun.Answer(run.Start(), "Example Patch", "Escape"));
				}
				finally
				{
					// With false, DeleteSubKeyTree does not throw when the key is absent; it
					// removes the whole key, not just the value written.
					Registry.LocalMachine.DeleteSubKeyTree(SessionManager, false);
				}
			}
		}

		[Fact]
		public void XfShowsNotImplementedBox()
		{
			using (PatchRun run = new PatchRun())
			{
				Assert.Equal(0, PatchRun.Answer(run.Start("/Xf"), "Error", "Return"));
			}
		}

		[Fact]
		public void XpWithoutPathAsksWhereToSave()
		{
			using (PatchRun run = new PatchRun())
			{
				string msp = Path.Combine(run.Work, "typed.msp");
				// ctrl+a selects whatever the path field holds, so the typed path replaces it.
				Assert.Equal(0, PatchRun.Answer(run.Start("/Xp"), "Extract Patch", "ctrl+a", "type:" + msp, "Return"));
				ExtractionTests.AssertPatch(msp);
			}
		}

		[Fact]
		public void UnhandledErrorIsLoggedAndReturnsItsNativeCode()
		{
			using (PatchRun run = new PatchRun())
			{
				run.WithoutMsiexecOnPath = true;
				// Without msiexec on PATH, starting it raises a Win32Exception, and that
				// exception's native code, 2, becomes the exit code.
				Assert.Equal(2, run.Run("/Q"));
				string log = File.ReadAllText(Path.Combine(run.Temp, "netfxsl.log"));
				Assert.Contains("PatchExec: Unhandled Exception", log);
				Assert.Contains("Win32Exception", log);

				// Any other error is a failure.
				Assert.Equal(PatchRun.Code(-1), run.Run("/Xm:" + Path.Combine(run.Work, "no such folder/manifest.xml")));
				Assert.Contains("DirectoryNotFoundException", File.ReadAllText(Path.Combine(run.Temp, "netfxsl.log")));
			}
		}

		private static void SetPendingRename(string file)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SessionManager))
			{
				key.SetValue("PendingFileRenameOperations", new string[] { file, "" });
			}
		}
	}
}
