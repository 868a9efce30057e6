/*
 * Runs PatchExec with each list switch and checks the text written to the named log in the working
 * folder. Each test builds a fresh PatchRun. The products and files tests first register an
 * installed product, and the files test also registers a component file, so that the log can set
 * installed version, language and location beside the patch's targets.
 */
using System.IO;
using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// The lists written into a log.
	/// </summary>
	public class ListTests
	{
		[Fact]
		public void DetailsListTitleArticleIdsAndUninstallable()
		{
			using (PatchRun run = new PatchRun())
			{
				Assert.Equal(0, run.Run("/Ld:details.log"));
				string log = File.ReadAllText(Path.Combine(run.Work, "details.log"));
				Assert.Contains("Example Patch", log);
				Assert.Contains("KB100001", log);
				// The patch's two codes are expected on one line, separated by two spaces.
				Assert.Contains(PatchRun.PatchId + "  " + PatchRun.PatchGuid, log);
				Assert.Contains("uninstallable", log);
			}
		}

		[Fact]
		public void ProductsListWhatIsInstalledOfEachTarget()
		{
			using (PatchRun run = new PatchRun())
			{
				// Only App is registered as installed, so the Tools entry below is expected to
				// list its targets with no Installed lines before its blank line.
				run.Product(PatchRun.App, "Example App", "1.2.3.4", "1033", PatchRun.AppUpgradeCode);
				Assert.Equal(0, run.Run("/Lp:products.log"));
				string log = File.ReadAllText(Path.Combine(run.Work, "products.log"));
				Assert.Contains(PatchRun.App + "\nExample App\nTargetVersions=1.2.3\nTargetLanguages=1033\n"
					+ "InstalledVersion=1.2.3.4\nInstalledLanguage=1033\nInstalledLocation=" + run.Folder + "\n\n", log);
				Assert.Contains(PatchRun.Tools + "\nExample Tools\nTargetVersions=2.0\nTargetLanguages=1033\n\n", log);
			}
		}

		[Fact]
		public void FilesListWhereTheTargetFileIsInstalledAndItsVersion()
		{
			using (PatchRun run = new PatchRun())
			{
				run.Product(PatchRun.App, "Example App", "1.2.3.4", "1033", PatchRun.AppUpgradeCode);
				// The bytes of this assembly are written as app.dll, so its version is the one
				// expected as InstalledVersion.
				string file = run.Component(PatchRun.AppDllComponent, PatchRun.App, "app.dll",
					File.ReadAllBytes(Path.Combine(PatchRun.Root, "example/out/Microsoft.WindowsInstaller.dll")));
				Assert.Equal(0, run.Run("/Lf:files.log"));
				string log = File.ReadAllText(Path.Combine(run.Work, "files.log"));
				Assert.Contains("app.dll  1.2.4.0 (1033)\n(binary patch)\nTargetVersions=1.2.3.0\nTargetLanguages=1033\n", log);
				// The component's path was registered with backslashes, so the expected location
				// converts the returned path the same way.
				Assert.Contains("InstalledLocation=" + file.Replace('/', '\\') + "\nInstalledVersion=1.0.0.0\n", log);
			}
		}
	}
}
