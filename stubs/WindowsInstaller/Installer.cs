// Stand-in for the Windows Installer API: the machine's installer state is the SQLite file named
// by MSI_STATE (unset: ~/.msi-state.db; missing: nothing installed).
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Microsoft.WindowsInstaller
{
	/// <summary>
	/// Product properties, each a column of the state's `Products` table (LocalPackage also of
	/// `Patches`).
	/// </summary>
	public enum InstallProperty
	{
		ProductName,
		VersionString,
		Language,
		LocalPackage,
		InstallLocation,
	}

	/// <summary>
	/// A component's state, with Windows Installer's numbers.
	/// </summary>
	public enum InstallState
	{
		Absent = 2,
		Local = 3,
	}

	/// <summary>
	/// The installer's static functions, answered from the installer state and the files on disk.
	/// </summary>
	public class Installer
	{
		private Installer()
		{
		}

		/// <summary>
		/// The path of the installer state database.
		/// </summary>
		public static string StatePath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("MSI_STATE");
				if (path == null || path.Length == 0)
					path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".msi-state.db");
				return path;
			}
		}

		public static Database OpenDatabase(string path, DatabaseOpenMode mode)
		{
			return new Database(path, mode);
		}

		public static SummaryInfo SummaryInformation(string path, int maxUpdates)
		{
			return new SummaryInfo(new Database(path, maxUpdates > 0 ? DatabaseOpenMode.Direct : DatabaseOpenMode.ReadOnly), true);
		}

		public static string[] Products
		{
			get { return State("SELECT `ProductCode` FROM `Products`"); }
		}

		/// <summary>
		/// The product's property, or null when the product or the value is missing.
		/// </summary>
		public static string ProductInfo(string productCode, InstallProperty property)
		{
			return First(State(string.Format("SELECT `{0}` FROM `Products` WHERE `ProductCode` = ?", property), productCode));
		}

		public static string[] Patches(string productCode)
		{
			return State("SELECT `PatchCode` FROM `Patches` WHERE `ProductCode` = ?", productCode);
		}

		public static string PatchInfo(string patchCode, InstallProperty property)
		{
			return First(State(string.Format("SELECT `{0}` FROM `Patches` WHERE `PatchCode` = ?", property), patchCode));
		}

		public static string[] ComponentClients(string componentId)
		{
			return State("SELECT `ProductCode` FROM `Components` WHERE `ComponentId` = ?", componentId);
		}

		/// <summary>
		/// Local when the component's path exists, else Absent.
		/// </summary>
		public static InstallState ComponentState(string productCode, string componentId)
		{
			string path = ComponentPath(productCode, componentId);
			return path != null && (File.Exists(path) || Directory.Exists(path)) ? InstallState.Local : InstallState.Absent;
		}

		public static string ComponentPath(string productCode, string componentId)
		{
			return First(State("SELECT `Path` FROM `Components` WHERE `ProductCode` = ? AND `ComponentId` = ?", productCode, componentId));
		}

		/// <summary>
		/// The version from the file's version resource, "" when it has none.
		/// </summary>
		public static string FileVersion(string path)
		{
			string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
			return version == null ? "" : version;
		}

		public static string FileLanguage(string path)
		{
			return "";
		}

		/// <summary>
		/// The MD5 of the file as four little-endian Int32 values.
		/// </summary>
		public static void GetFileHash(string path, int[] hash)
		{
			byte[] digest;
			using (MD5 md5 = MD5.Create())
			using (FileStream stream = File.OpenRead(path))
			{
				digest = md5.ComputeHash(stream);
			}
			for (int i = 0; i < 4; i++)
				hash[i] = BitConverter.ToInt32(digest, 4 * i);
		}

		public static string GetErrorMessage(int errorNumber)
		{
			if (errorNumber == 1703)
				return "For the configuration changes made to [2] to take effect you must restart your system. Click Yes to restart now or No to restart later.";
			return "";
		}

		private static string[] State(string sql, params object[] values)
		{
			if (!File.Exists(StatePath))
				return new string[0];
			using (Database state = new Database(StatePath, DatabaseOpenMode.ReadOnly))
			{
				return state.ExecuteColumn(sql, values);
			}
		}

		private static string First(string[] column)
		{
			return column.Length == 0 ? null : column[0];
		}
	}

	/// <summary>
	/// What a patch's transform says of the product it targets.
	/// </summary>
	public class TransformInfo
	{
		public readonly string TargetProductCode;
		public readonly string TargetProductVersion;
		public readonly string UpgradeCode;
		public readonly int TargetLanguage;

		internal TransformInfo(string productCode, string productVersion, string upgradeCode, int language)
		{
			TargetProductCode = productCode;
			TargetProductVersion = productVersion;
			UpgradeCode = upgradeCode;
			TargetLanguage = language;
		}
	}

	/// <summary>
	/// A patch file (.msp), read for the transforms that it holds.
	/// </summary>
	public class PatchPackage : IDisposable
	{
		private Database database;

		public PatchPackage(string path)
		{
			database = new Database(path, DatabaseOpenMode.ReadOnly);
		}

		/// <summary>
		/// Reads the summary of each transform named in LastSavedBy, skipping the # twins:
		/// RevisionNumber "{ProductCode}Version;{ProductCode}Version;{UpgradeCode}", Template
		/// "Platform;Language".
		/// </summary>
		public TransformInfo[] GetTransformsInfo()
		{
			ArrayList transforms = new ArrayList();
			string names;
			using (SummaryInfo summary = database.SummaryInformation(0))
			{
				names = summary.LastSavedBy;
			}
			foreach (string entry in names.Split(';'))
			{
				string name = entry.TrimStart(':');
				if (name.Length == 0 || name[0] == '#')
					continue;
				string file = Path.GetTempFileName();
				try
				{
					File.WriteAllBytes(file, (byte[])database.ExecuteScalar("SELECT `Data` FROM `_Storages` WHERE `Name` = ?", name));
					using (Database transform = new Database(file, DatabaseOpenMode.ReadOnly))
					using (SummaryInfo summary = transform.SummaryInformation(0))
					{
						string[] revision = summary.RevisionNumber.Split(';');
						string[] template = summary.Template.Split(';');
						transforms.Add(new TransformInfo(revision[0].Substring(0, 38), revision[0].Substring(38),
							revision[2], int.Parse(template[1])));
					}
				}
				finally
				{
					File.Delete(file);
				}
			}
			return (TransformInfo[])transforms.ToArray(typeof(TransformInfo));
		}

		public void Dispose()
		{
			database.Dispose();
		}
	}
}
