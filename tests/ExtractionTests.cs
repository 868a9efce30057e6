/*
 * Extracts the manifest and the patch with /Xm, /Xp and /C /T and compares them with the example's
 * sources. AssertPatch, also used by BoxTests, queries a patch as SQLite through PatchRun.Sql.
 */
using System.IO;
using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// Extraction of the manifest and the patch.
	/// </summary>
	public class ExtractionTests
	{
		[Fact]
		public void ManifestIsExtractedAsItWasBuilt()
		{
			using (PatchRun run = new PatchRun())
			{
				Assert.Equal(0, run.Run("/Xm:" + run.Work));
				Assert.Equal(File.ReadAllText(Path.Combine(PatchRun.Root, "example/manifest.xml")),
					File.ReadAllText(Path.Combine(run.Work, "manifest.xml")));
			}
		}

		[Fact]
		public void PatchHoldsTheEnabledTargetsTransformsAndFiles()
		{
			using (PatchRun run = new PatchRun())
			{
				Assert.Equal(0, run.Run("/Xp:" + run.Work));
				string msp = Path.Combine(run.Work, PatchRun.PatchId + ".msp");
				AssertPatch(msp);
			}
		}

		[Fact]
		public void CExtractsManifestAndPatchIntoTheTargetFolder()
		{
			using (PatchRun run = new PatchRun())
			{
				string folder = Path.Combine(run.Work, "extracted");
				Assert.Equal(0, run.Run("/C", "/T:" + folder));
				Assert.True(File.Exists(Path.Combine(folder, "manifest.xml")));
				AssertPatch(Path.Combine(folder, PatchRun.PatchId + ".msp"));
			}
		}

		public static void AssertPatch(string msp)
		{
			// PID 7, Template, lists the targeted product codes, App then Tools, which MsiExec
			// splits on ';'.
			Assert.Equal(PatchRun.App + ";" + PatchRun.Tools, Summary(msp, 7));
			// PID 9, RevisionNumber, is the patch code followed by the code it replaces; MsiExec
			// reads each later 38-character run as a replaced code.
			Assert.Equal(PatchRun.PatchGuid + PatchRun.ReplacedPatchGuid, Summary(msp, 9));
			// PID 8, LastSavedBy, names each transform with a ':' prefix, each followed by its #
			// twin; GetTransformsInfo strips the ':' and skips the twins.
			Assert.Equal(":App.mst;:#App.mst;:Tools.mst;:#Tools.mst", Summary(msp, 8));
			// length(Data) > 0 leaves out empty storages, so all four transforms must carry
			// content.
			Assert.Equal("App.mst #App.mst Tools.mst #Tools.mst",
				PatchRun.Sql(msp, "SELECT group_concat(`Name`, ' ') FROM `_Storages` WHERE length(`Data`) > 0"));
			Assert.Equal(File.ReadAllBytes(Path.Combine(PatchRun.Root, "example/payload/file.cab")),
				(byte[])PatchRun.Sql(msp, "SELECT `Data` FROM `_Streams` WHERE `Name` = 'PATCH_CAB'"));
		}

		public static string Summary(string database, int pid)
		{
			return (string)PatchRun.Sql(database, "SELECT `Value` FROM `_SummaryInformation` WHERE `PID` = ?", pid);
		}
	}
}
