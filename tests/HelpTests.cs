using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// Job 1: the usage box.
	/// </summary>
	public class HelpTests
	{
		[Fact]
		public void QuestionMarkShowsUsageAndSucceeds()
		{
			using (PatchRun run = new PatchRun())
			{
				System.Diagnostics.Process process = run.Start("/?");
				PatchRun.Answer("Example Patch", "Return");
				Assert.Equal(0, PatchRun.Exit(process));
			}
		}

		[Theory]
		[InlineData("bogus")]
		[InlineData("/T")]
		[InlineData("/Xz")]
		[InlineData("/I /U")]
		[InlineData("/Lp")]
		public void BadArgumentsShowUsageAndFail(string args)
		{
			using (PatchRun run = new PatchRun())
			{
				System.Diagnostics.Process process = run.Start(args.Split(' '));
				PatchRun.Answer("Example Patch", "Return");
				Assert.Equal(PatchRun.Code(-1), PatchRun.Exit(process));
			}
		}
	}
}
