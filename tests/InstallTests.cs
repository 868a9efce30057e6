/*
 * Registers products, components and installed patches through PatchRun, runs the patch program,
 * and checks the installer state through PatchesOf, the cached package and the /L log. A product
 * must match version, language and upgrade code. The disabled Legacy target needs the
 * LEGACYPATCHABLE row in its package's Property table. A condition program can keep a target from
 * being patched, and /T narrows the run to one target. An external .msp reaches its product
 * through its transforms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// Installing the example patch, and an external .msp, on registered products.
	/// </summary>
	public class InstallTests
	{
		/// <summary>
		/// This patch is registered with the text "Hotfix; Uninstallable" and must be gone after
		/// the run; KeptPatch, registered with only "Hotfix", stays.
		/// </summary>
		private const string ReplaceablePatch = "{44444444-4444-4444-4444-444444444401}";
		private const string KeptPatch = "{44444444-4444-4444-4444-444444444402}";

		[Fact]
		public void QuietInstallFixesHashesReplacesUninstallPatchesAndPatchesTheProduct()
		{
			using (PatchRun run = new PatchRun())
			{
				string package = run.Product(PatchRun.App, "Example App", "1.2.3.4", "1033", PatchRun.AppUpgradeCode);
				// Hash parts 1, 2, 3, 4 differ from the MD5 of the installed three-byte file, so
				// HashFixup.FixProduct must rewrite them and log the old values.
				PatchRun.Sql(package, "INSERT INTO `MsiFileHash` VALUES ('APPDLL', 1, 2, 3, 4)");
				string file = run.Component(PatchRun.AppDllComponent, PatchRun.App, "app.dll", new byte[] { 1, 2, 3 });
				run.InstalledPatch(PatchRun.App, ReplaceablePatch, "Hotfix; Uninstallable");
				run.InstalledPatch(PatchRun.App, KeptPatch, "Hotfix");

				Assert.Equal(0, run.Run("/Q", "/L:install.log"));

				// The order is part of the check: the kept patch first, then the new patch, with
				// ReplaceablePatch absent.
				Assert.Equal(new string[] { KeptPatch, PatchRun.PatchGuid }, run.PatchesOf(PatchRun.App));
				byte[] md5 = MD5.Create().ComputeHash(File.ReadAllBytes(file));
				// The cast makes the expected value a long, so it equals the boxed integer that
				// the query returns.
				for (int i = 0; i < 4; i++)
					Assert.Equal((long)BitConverter.ToInt32(md5, 4 * i),
						PatchRun.Sql(package, "SELECT `HashPart" + (i + 1) + "` FROM `MsiFileHash` WHERE `File_` = 'APPDLL'"));
				string log = File.ReadAllText(Path.Combine(run.Work, "install.log"));
				Assert.Contains("HashFixup: " + PatchRun.App + " APPDLL 1 2 3 4 -> ", log);
				Assert.Contains("/i " + PatchRun.App + " PATCH=", log);
				// Every temporary file or folder the run made must be deleted.
				Assert.Empty(Directory.GetFileSystemEntries(run.Temp));
			}
		}

		[Fact]
		public void DisabledTargetIsPatchedOnlyWhereItsConditionRowExists()
		{
			// Three cases: the expected property row, another row, and no Property table at all;
			// only the first patches the legacy product.
			foreach (string property in new string[] { "LEGACYPATCHABLE", "OTHER", null })
			{
				using (PatchRun run = new PatchRun())
				{
					// Its target version is the single number 3.
					string package = run.Product(PatchRun.Legacy, "Example Legacy", "3.4.0", "1033", PatchRun.LegacyUpgradeCode);
					if (property != null)
						PatchRun.Sql(package, "INSERT INTO `Property` VALUES (?, '1')", property);
					else
						PatchRun.Sql(package, "DROP TABLE `Property`");

					int code = run.Run("/Q");

					if (property == "LEGACYPATCHABLE")
					{
						Assert.Equal(0, code);
						Assert.Equal(new string[] { PatchRun.PatchGuid }, run.PatchesOf(PatchRun.Legacy));
					}
					else
					{
						// No target matched, and msiexec /p finds none of the patch's targets.
						Assert.Equal(PatchRun.Code(1642), code);
						Assert.Empty(run.PatchesOf(PatchRun.Legacy));
					}
				}
			}
		}

		[Fact]
		public void ConditionAssemblyGetsProductCodeAndDataAndDecidesTheMutation()
		{
			using (PatchRun run = new PatchRun())
			{
				run.Product(PatchRun.App, "Example App", "1.2.3", "1033", PatchRun.AppUpgradeCode);
				run.Product(PatchRun.Tools, "Example Tools", "2.0", "1033", PatchRun.ToolsUpgradeCode);
				string source = Path.Combine(run.Folder, "ExampleCondition.cs");
				File.WriteAllText(source, "class ExampleCondition { static int Main(string[] args) { "
					+ "System.IO.File.WriteAllText(\"condition.txt\", string.Join(\" \", args)); return 1; } }");
				// mcs compiles the condition into run.Folder, and the test waits for it before
				// running.
				Process.Start("mcs", "-out:\"" + Path.Combine(run.Folder, "ExampleCondition.exe") + "\" \"" + source + "\"").WaitForExit();

				Assert.Equal(0, run.Run("/Q"));

				// Only Tools is handed to the condition, with its product code and TOOLSUPTODATE;
				// after it returns 1, Tools gets no patch while App still does.
				Assert.Equal(PatchRun.Tools + " TOOLSUPTODATE", File.ReadAllText(Path.Combine(run.Work, "condition.txt")));
				Assert.Empty(run.PatchesOf(PatchRun.Tools));
				Assert.Equal(new string[] { PatchRun.PatchGuid }, run.PatchesOf(PatchRun.App));
			}
		}

		[Theory]
		[InlineData("1.2.3.9", "1033", PatchRun.AppUpgradeCode, true)]
		[InlineData("2.2.3", "1033", PatchRun.AppUpgradeCode, false)]
		[InlineData("1.3.3", "1033", PatchRun.AppUpgradeCode, false)]
		[InlineData("1.2.4", "1033", PatchRun.AppUpgradeCode, false)]
		[InlineData("1.2.3", "1031", PatchRun.AppUpgradeCode, false)]
		[InlineData("1.2.3", "1033", PatchRun.ToolsUpgradeCode, false)]
		public void ProductMustMatchVersionLanguageAndUpgradeCode(string version, string language, string upgradeCode, bool matches)
		{
			using (PatchRun run = new PatchRun())
			{
				run.Product(PatchRun.App, "Example App", version, language, upgradeCode);
				run.Run("/Q", "/L:install.log");
				string log = File.ReadAllText(Path.Combine(run.Work, "install.log"));
				// The exit code is not checked; the "/i code PATCH=" log line alone shows whether
				// msiexec ran for this product.
				Assert.Equal(matches, log.Contains("/i " + PatchRun.App + " PATCH="));
			}
		}

		[Theory]
		[InlineData("/T:eXample tOOls")]
		[InlineData("/T:" + PatchRun.Tools)]
		public void TargetFilterPicksOneTarget(string filter)
		{
			using (PatchRun run = new PatchRun())
			{
				run.Product(PatchRun.App, "Example App", "1.2.3", "1033", PatchRun.AppUpgradeCode);
				run.Product(PatchRun.Tools, "Example Tools", "2.0.1", "1033", PatchRun.ToolsUpgradeCode);
				Assert.Equal(0, run.Run("/Q", filter));
				Assert.Empty(run.PatchesOf(PatchRun.App));
				Assert.Equal(new string[] { PatchRun.PatchGuid }, run.PatchesOf(PatchRun.Tools));
			}
		}

		[Fact]
		public void NoMatchingProductRunsMsiexecWithP()
		{
			using (PatchRun run = new PatchRun())
			{
				// With no product registered nothing matches, so the program falls back to msiexec
				// /p, whose 1642 is returned.
				Assert.Equal(PatchRun.Code(1642), run.Run("/Q", "/L:install.log"));
				Assert.Contains("msiexec /p ", File.ReadAllText(Path.Combine(run.Work, "install.log")));
			}
		}

		[Fact]
		public void FirstErrorOverSeveralProductsIsKept()
		{
			using (PatchRun run = new PatchRun())
			{
				run.Product(PatchRun.App, "Example App", "1.2.3", "1033", PatchRun.AppUpgradeCode);
				run.Product(PatchRun.Tools, "Example Tools", "2.0", "1033", PatchRun.ToolsUpgradeCode);
				// The working folder comes before PATH when msiexec.exe is looked for.
				run.Program("msiexec.exe", "case \"$2\" in " + PatchRun.App + ") exit 1603;; *) exit 1635;; esac");
				Assert.Equal(PatchRun.Code(1603), run.Run("/Q"));
			}
		}

		[Fact]
		public void ExternalPatchReachesTheProductThroughItsTransforms()
		{
			using (PatchRun run = new PatchRun())
			{
				// /Xp writes the example patch into run.Work; running it by name then finds App
				// through the transforms' summaries.
				Assert.Equal(0, run.Run("/Xp:" + run.Work));
				run.Product(PatchRun.App, "Example App", "1.2.3", "1033", PatchRun.AppUpgradeCode);
				string msp = PatchRun.PatchId + ".msp";
				Assert.Equal(0, run.Run(msp));
				Assert.Equal(new string[] { PatchRun.PatchGuid }, run.PatchesOf(PatchRun.App));

				foreach (string option in new string[] { "/I", "/U" })
				{
					// With an external .msp, /I and /U are refused: the Example Patch box shows
					// and the run fails.
					Assert.Equal(PatchRun.Code(-1), PatchRun.Answer(run.Start(msp, option), "Example Patch", "Return"));
				}
			}
		}
	}
}
