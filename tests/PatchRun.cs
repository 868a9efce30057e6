using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;
using Xunit;

namespace PatchExec.Tests
{
	/// <summary>
	/// Runs the example patch as a user would, through stubs/run, with its own installer state,
	/// temp folder and working folder; answers its boxes with xdotool.
	/// </summary>
	public class PatchRun : IDisposable
	{
		public static readonly string Root = FindRoot();
		public static readonly string Exe = Path.Combine(Root, "example/out/PatchExec.exe");
		// The example patch (example/manifest.xml).
		public const string App = "{11111111-1111-1111-1111-111111111111}";
		public const string AppUpgradeCode = "{AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA}";
		public const string Tools = "{22222222-2222-2222-2222-222222222222}";
		public const string ToolsUpgradeCode = "{BBBBBBBB-BBBB-BBBB-BBBB-BBBBBBBBBBBB}";
		public const string Legacy = "{33333333-3333-3333-3333-333333333333}";
		public const string LegacyUpgradeCode = "{CCCCCCCC-CCCC-CCCC-CCCC-CCCCCCCCCCCC}";
		public const string AppDllComponent = "{DDDDDDDD-DDDD-DDDD-DDDD-DDDDDDDDDDDD}";
		public const string PatchId = "{6F1D2A40-0C1B-4E8A-9A51-3C7E2B1D0A00}";
		public const string PatchGuid = "{6F1D2A40-0C1B-4E8A-9A51-3C7E2B1D0A01}";
		public const string ReplacedPatchGuid = "{6F1D2A40-0C1B-4E8A-9A51-3C7E2B1D0A99}";

		public static readonly string Registry = Path.Combine(Path.GetTempPath(), "patchexec-tests-registry");

		public readonly string Folder = Path.Combine(Path.GetTempPath(), "patchexec-test-" + Guid.NewGuid().ToString("N"));
		public readonly string Work;
		public readonly string Temp;
		public readonly string State;
		public bool WithoutMsiexecOnPath;

		static PatchRun()
		{
			if (Directory.Exists(Registry))
				Directory.Delete(Registry, true);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
		}

		public PatchRun()
		{
			Work = Path.Combine(Folder, "work");
			Temp = Path.Combine(Folder, "tmp");
			State = Path.Combine(Folder, "state.db");
			Directory.CreateDirectory(Work);
			Directory.CreateDirectory(Temp);
			Sql(State, "CREATE TABLE `Products` (`ProductCode` TEXT PRIMARY KEY, `ProductName`, `VersionString`, `Language`, `LocalPackage`, `InstallLocation`)");
			Sql(State, "CREATE TABLE `Patches` (`ProductCode`, `PatchCode`, `LocalPackage`)");
			Sql(State, "CREATE TABLE `Components` (`ComponentId`, `ProductCode`, `Path`)");
		}

		/// <summary>
		/// Registers an installed product whose cached package holds `Property` (with its
		/// UpgradeCode) and `MsiFileHash`; returns the package's path.
		/// </summary>
		public string Product(string code, string name, string version, string language, string upgradeCode)
		{
			string package = Path.Combine(Folder, code + ".msi");
			Sql(package, "CREATE TABLE `Property` (`Property` TEXT PRIMARY KEY, `Value`)");
			Sql(package, "CREATE TABLE `MsiFileHash` (`File_` TEXT PRIMARY KEY, `HashPart1`, `HashPart2`, `HashPart3`, `HashPart4`)");
			Sql(package, "INSERT INTO `Property` VALUES ('UpgradeCode', ?)", upgradeCode);
			Sql(State, "INSERT INTO `Products` VALUES (?, ?, ?, ?, ?, ?)", code, name, version, language, package, Folder);
			return package;
		}

		/// <summary>
		/// Registers an installed patch whose cached .msp has these summary Comments.
		/// </summary>
		public void InstalledPatch(string productCode, string patchCode, string comments)
		{
			string package = Path.Combine(Folder, patchCode + ".msp");
			Sql(package, "CREATE TABLE `_SummaryInformation` (`PID` INTEGER PRIMARY KEY, `Value`)");
			Sql(package, "INSERT INTO `_SummaryInformation` VALUES (6, ?)", comments);
			Sql(State, "INSERT INTO `Patches` VALUES (?, ?, ?)", productCode, patchCode, package);
		}

		/// <summary>
		/// Writes a file under this run's folder and registers it as the component's key path,
		/// in Windows form; returns the file's path.
		/// </summary>
		public string Component(string componentId, string productCode, string file, byte[] content)
		{
			string path = Path.Combine(Folder, "app/bin/" + file);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, content);
			Sql(State, "INSERT INTO `Components` VALUES (?, ?, ?)", componentId, productCode, path.Replace('/', '\\'));
			return path;
		}

		/// <summary>
		/// Writes an executable shell script into the working folder.
		/// </summary>
		public void Program(string name, string script)
		{
			string path = Path.Combine(Work, name);
			File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
			Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
		}

		public string[] PatchesOf(string productCode)
		{
			string patches = Sql(State, "SELECT group_concat(`PatchCode`, ' ') FROM `Patches` WHERE `ProductCode` = ?", productCode) as string;
			return patches == null ? new string[0] : patches.Split(' ');
		}

		public Process Start(params string[] args)
		{
			StringBuilder line = new StringBuilder("\"" + Exe + "\"");
			foreach (string arg in args)
				line.Append(" \"" + arg + "\"");
			ProcessStartInfo psi = new ProcessStartInfo(WithoutMsiexecOnPath ? "mono" : Path.Combine(Root, "stubs/run"), line.ToString());
			psi.UseShellExecute = false;
			psi.WorkingDirectory = Work;
			psi.EnvironmentVariables["MSI_STATE"] = State;
			psi.EnvironmentVariables["TMPDIR"] = Temp;
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
			// Condition assemblies that a test builds into this run's folder load from there.
			psi.EnvironmentVariables["MONO_PATH"] = Folder;
			if (WithoutMsiexecOnPath)
			{
				psi.EnvironmentVariables["MONO_IOMAP"] = "all";
				psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/win32/lib");
			}
			return Process.Start(psi);
		}

		/// <summary>
		/// Runs PatchExec with no box to answer; returns its exit code.
		/// </summary>
		public int Run(params string[] args)
		{
			return Exit(Start(args));
		}

		public static int Exit(Process process)
		{
			Assert.True(process.WaitForExit(60000), "PatchExec did not end");
			return process.ExitCode;
		}

		/// <summary>
		/// The exit code that a process shows on this system (its low 8 bits).
		/// </summary>
		public static int Code(int code)
		{
			return code & 0xFF;
		}

		/// <summary>
		/// Answers the process's window with this title by pressing keys in it, again until the
		/// process ends; returns its exit code.
		/// </summary>
		public static int Answer(Process process, string title, params string[] keys)
		{
			bool shown = false;
			for (int attempt = 0; attempt < 30 && !process.WaitForExit(2000); attempt++)
			{
				string[] windows = Xdotool("search --onlyvisible --name \"^" + title + "$\"").Trim().Split('\n');
				if (windows[0].Length == 0)
					continue;
				shown = true;
				foreach (string key in keys)
				{
					if (key.StartsWith("type:"))
						Xdotool("windowfocus --sync " + windows[0] + " type \"" + key.Substring(5) + "\"");
					else
						Xdotool("windowfocus --sync " + windows[0] + " key " + key);
				}
			}
			Assert.True(shown, "No window titled " + title);
			return Exit(process);
		}

		public static string Xdotool(string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("timeout", "20 xdotool " + args);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			using (Process process = Process.Start(psi))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		/// <summary>
		/// Runs SQL on an SQLite file (a stand-in database), with values bound to each ? in order.
		/// </summary>
		public static object Sql(string database, string sql, params object[] values)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + database))
			{
				connection.Open();
				using (SqliteCommand command = connection.CreateCommand())
				{
					command.CommandText = sql;
					foreach (object value in values)
						command.Parameters.Add(new SqliteParameter(null, value));
					return command.ExecuteScalar();
				}
			}
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}

		private static string FindRoot()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(folder, "stubs/run")))
				folder = Path.GetDirectoryName(folder.TrimEnd('/'));
			return folder;
		}
	}
}
