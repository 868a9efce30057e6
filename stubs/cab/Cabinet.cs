// Stand-in for the cabinet extractor: hands on to Debian's cabextract.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Cab.MiniExtract
{
	/// <summary>
	/// Reads single files out of a cabinet.
	/// </summary>
	public class Cabinet
	{
		private Cabinet()
		{
		}

		/// <summary>
		/// The named file of the cabinet as a MemoryStream, or null when the cabinet lacks it.
		/// </summary>
		public static Stream Extract(Stream cabinet, string name)
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			string cabFile = Path.Combine(folder, "cabinet.cab");
			string filesFolder = Path.Combine(folder, "files");
			Directory.CreateDirectory(filesFolder);
			try
			{
				using (FileStream output = File.Create(cabFile))
				{
					cabinet.CopyTo(output);
				}
				ProcessStartInfo psi = new ProcessStartInfo("cabextract");
				psi.Arguments = string.Format("-q -d \"{0}\" \"{1}\"", filesFolder, cabFile);
				psi.UseShellExecute = false;
				using (Process process = Process.Start(psi))
				{
					process.WaitForExit();
				}
				string file = Path.Combine(filesFolder, name);
				return File.Exists(file) ? new MemoryStream(File.ReadAllBytes(file)) : null;
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
