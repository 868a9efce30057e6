using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// Jobs 5, 7 and 9: the boxes and dialogs that other jobs show, and the error log.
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
					SetPendingRename(@"\??\C:\Windows\System32\other.dll");
					Assert.Equal(PatchRun.Code(1642), run.Run("/Q"));

					SetPendingRename(@"\??\C:\Windows\System32\MSI.DLL");
					Assert.Equal(PatchRun.Code(-1), run.Run("/Q"));
					Process process = run.Start();
					PatchRun.Answer("Example Patch", "Escape");
					Assert.Equal(PatchRun.Code(-1), PatchRun.Exit(process));
				}
				finally
				{
					Registry.LocalMachine.DeleteSubKeyTree(SessionManager, false);
				}
			}
		}

		[Fact]
		public void XfShowsNotImplementedBox()
		{
			using (PatchRun run = new PatchRun())
			{
				Process process = run.Start("/Xf");
				PatchRun.Answer("Error", "Return");
				Assert.Equal(0, PatchRun.Exit(process));
			}
		}

		[Fact]
		public void XpWithoutPathAsksWhereToSave()
		{
			using (PatchRun run = new PatchRun())
			{
				string msp = Path.Combine(run.Work, "typed.msp");
				Process process = run.Start("/Xp");
				PatchRun.Answer("Extract Patch", "ctrl+a", "type:" + msp, "Return");
				Assert.Equal(0, PatchRun.Exit(process));
				ExtractionTests.AssertPatch(msp);
			}
		}

		[Fact]
		public void UnhandledErrorIsLoggedAndReturnsItsNativeCode()
		{
			using (PatchRun run = new PatchRun())
			{
				run.WithoutStubs = true;
				Assert.Equal(2, run.Run("/Q"));
				string log = File.ReadAllText(Path.Combine(run.Temp, "netfxsl.log"));
				Assert.Contains("PatchExec: Unhandled Exception", log);
				Assert.Contains("Win32Exception", log);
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
