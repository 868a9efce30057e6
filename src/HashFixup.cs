using System;
using System.Collections;
using System.IO;
using Microsoft.WindowsInstaller;

namespace Microsoft.TalnoMex
{
	/// <summary>
	/// Fixes the file hashes registered in an installed product's cached package so that they
	/// match the files on this machine, which lets the patch apply.
	/// </summary>
	internal class HashFixup
	{
		private HashFixup()
		{
		}

		/// <summary>
		/// Sets each target file's MsiFileHash row in the product's cached package to the hash of
		/// the installed file, and logs each change to logfile when one is given.
		/// </summary>
		public static void FixProduct(TargetProduct targetProduct, string logfile)
		{
			TargetFile[] files = PatchExec.Manifest.TargetFiles;
			string package = Installer.ProductInfo(targetProduct.ProductCode, InstallProperty.LocalPackage);
			if (files == null || package == null)
				return;

			ArrayList fixups = new ArrayList();
			using (Database database = Installer.OpenDatabase(package, DatabaseOpenMode.Transact))
			{
				foreach (TargetFile file in files)
				{
					if (file.FileKey == null || file.Component == null)
						continue;
					string path = PatchInfo.GetInstalledComponentLocation(file.Component);
					if (path == null)
						continue;
					path = Path.Combine(path, file.FileName);
					if (!File.Exists(path))
						continue;

					int[] badHash = new int[4];
					bool registered = true;
					for (int i = 0; i < 4 && registered; i++)
					{
						object part = database.ExecuteScalar(string.Format(
							"SELECT `HashPart{0}` FROM `MsiFileHash` WHERE `File_` = ?", i + 1), file.FileKey);
						registered = part != null;
						if (registered)
							badHash[i] = Convert.ToInt32(part);
					}
					if (!registered)
						continue;
					int[] newHash = new int[4];
					Installer.GetFileHash(path, newHash);
					if (badHash[0] == newHash[0] && badHash[1] == newHash[1] &&
						badHash[2] == newHash[2] && badHash[3] == newHash[3])
						continue;

					FixupRecord fixup = new FixupRecord(targetProduct.ProductCode, file.FileKey,
						badHash[0], badHash[1], badHash[2], badHash[3],
						newHash[0], newHash[1], newHash[2], newHash[3]);
					database.Execute("UPDATE `MsiFileHash` SET `HashPart1` = ?, `HashPart2` = ?, `HashPart3` = ?, `HashPart4` = ? WHERE `File_` = ?",
						fixup.NewHash1, fixup.NewHash2, fixup.NewHash3, fixup.NewHash4, fixup.FileId);
					fixups.Add(fixup);
				}
				database.Commit();
			}

			if (logfile != null && logfile.Length > 0)
			{
				using (StreamWriter writer = File.AppendText(logfile))
				{
					foreach (FixupRecord fixup in fixups)
						writer.WriteLine("HashFixup: {0} {1} {2} {3} {4} {5} -> {6} {7} {8} {9}",
							fixup.ProductCode, fixup.FileId,
							fixup.BadHash1, fixup.BadHash2, fixup.BadHash3, fixup.BadHash4,
							fixup.NewHash1, fixup.NewHash2, fixup.NewHash3, fixup.NewHash4);
				}
			}
		}
	}
}
