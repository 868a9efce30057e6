// Stand-in for msiexec.exe: applies and removes patches in the installer state (MSI_STATE).
// It never asks for a restart.
using System;
using System.Collections;
using System.IO;
using Microsoft.WindowsInstaller;

namespace MsiExecStandIn
{
	/// <summary>
	/// /p "msp", /i {ProductCode} PATCH="msp", /i {ProductCode} MSIPATCHREMOVE={PatchCode}
	/// (/package = /i); /q..., /l*v "log" and NAME=value are accepted.
	/// </summary>
	public class MsiExec
	{
		private const int ErrorInvalidCommandLine = 1639;
		private const int ErrorPatchPackageOpenFailed = 1635;
		private const int ErrorPatchTargetNotFound = 1642;

		public static int Main(string[] args)
		{
			string patch = null;
			string product = null;
			string remove = null;
			string log = null;
			int code = 0;
			for (int i = 0; i < args.Length && code == 0; i++)
			{
				string option = args[i].ToLowerInvariant();
				string value = i + 1 < args.Length ? args[i + 1] : null;
				if (option == "/p" && value != null)
					patch = args[++i];
				else if ((option == "/i" || option == "/package") && value != null)
					product = args[++i];
				else if (option.StartsWith("/l") && value != null)
					log = args[++i];
				else if (option.StartsWith("patch="))
					patch = args[i].Substring(6);
				else if (option.StartsWith("msipatchremove="))
					remove = args[i].Substring(15);
				else if (!option.StartsWith("/q") && option.IndexOf('=') <= 0)
					code = ErrorInvalidCommandLine;
			}
			// Any other NAME=value argument is accepted but ignored here, whereas msiexec would
			// set it as a property.
			if (code == 0)
			{
				if (remove != null && product != null)
					code = Remove(product, remove);
				else if (patch != null && remove == null)
					code = Apply(patch, product);
				else
					code = ErrorInvalidCommandLine;
			}
			// Unlike msiexec's full /l log, this stub appends one line holding its arguments and
			// exit code.
			if (log != null)
				File.AppendAllText(log, "msiexec " + string.Join(" ", args) + ": " + code + Environment.NewLine);
			return code;
		}

		/// <summary>
		/// The patch code is the first 38 characters of the RevisionNumber, the rest are codes it
		/// replaces; Template lists the products it targets.
		/// </summary>
		private static int Apply(string msp, string product)
		{
			string revision;
			string template;
			try
			{
				using (SummaryInfo summary = Installer.SummaryInformation(msp, 0))
				{
					revision = summary.RevisionNumber;
					template = summary.Template;
				}
			}
			catch (Exception)
			{
				return ErrorPatchPackageOpenFailed;
			}
			if (revision.Length < 38)
				return ErrorPatchPackageOpenFailed;

			ArrayList listed = new ArrayList(template.Split(';'));
			ArrayList installed = new ArrayList(Installer.Products);
			ArrayList targets = new ArrayList();
			if (product != null)
			{
				if (!listed.Contains(product) || !installed.Contains(product))
					return ErrorPatchTargetNotFound;
				targets.Add(product);
			}
			else
			{
				foreach (string code in listed)
				{
					if (installed.Contains(code))
						targets.Add(code);
				}
				if (targets.Count == 0)
					return ErrorPatchTargetNotFound;
			}

			// No installed file changes here: the stub only copies the .msp beside the state file
			// and rewrites the Patches rows, dropping those of each replaced code.
			string patchCode = revision.Substring(0, 38);
			string cached = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Installer.StatePath)), patchCode + ".msp");
			File.Copy(msp, cached, true);
			using (Database state = Installer.OpenDatabase(Installer.StatePath, DatabaseOpenMode.Transact))
			{
				foreach (string target in targets)
				{
					for (int i = 38; i + 38 <= revision.Length; i += 38)
						state.Execute("DELETE FROM `Patches` WHERE `ProductCode` = ? AND `PatchCode` = ?", target, revision.Substring(i, 38));
					state.Execute("INSERT INTO `Patches` (`ProductCode`, `PatchCode`, `LocalPackage`) VALUES (?, ?, ?)", target, patchCode, cached);
				}
				state.Commit();
			}
			return 0;
		}

		private static int Remove(string product, string patchCode)
		{
			if (Array.IndexOf(Installer.Patches(product), patchCode) < 0)
				return ErrorPatchTargetNotFound;
			using (Database state = Installer.OpenDatabase(Installer.StatePath, DatabaseOpenMode.Direct))
			{
				state.Execute("DELETE FROM `Patches` WHERE `ProductCode` = ? AND `PatchCode` = ?", product, patchCode);
			}
			return 0;
		}
	}
}
