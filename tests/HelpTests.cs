/*
 * /? shows the usage box and exits 0 once Return closes it; each bad argument set, split on
 * spaces, shows the same box and fails with PatchRun.Code(-1).
 */
using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// The usage box.
	/// </summary>
	public class HelpTests
	{
		[Fact]
		public void QuestionMarkShowsUsageAndSucceeds()
		{
			using (PatchRun run = new PatchRun())
			{
				Assert.Equal(0, PatchRun.Answer(run.Start("/?"), "Example Patch", "Return"));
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
				Assert.Equal(PatchRun.Code(-1), PatchRun.Answer(run.Start(args.Split(' ')), "Example Patch", "Return"));
			}
		}
	}
}
