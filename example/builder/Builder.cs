/*
 * Turns a manifest.xml into build output. The deserialized PatchManifest goes to manifest.dat in
 * the payload folder through BinaryFormatter. Each target product then gets two transforms in the
 * transforms folder, named Transform and #Transform, and only their summary records the target.
 * PatchPackage.GetTransformsInfo later reads RevisionNumber's first 38 characters as the product
 * code and Template's second field as an integer language.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Microsoft.TalnoMex;
using Microsoft.WindowsInstaller;

namespace Example
{
	/// <summary>
	/// Writes manifest.dat from a manifest.xml, and each target's transform and its # twin.
	/// Usage: Builder.exe manifest.xml payload-folder transforms-folder
	/// </summary>
	public class Builder
	{
		public static void Main(string[] args)
		{
			PatchManifest manifest;
			using (Stream input = File.OpenRead(args[0]))
			{
				manifest = (PatchManifest)new XmlSerializer(typeof(PatchManifest)).Deserialize(input);
			}
			Directory.CreateDirectory(args[1]);
			using (Stream output = File.Create(Path.Combine(args[1], "manifest.dat")))
			{
				new BinaryFormatter().Serialize(output, manifest);
			}
			Directory.CreateDirectory(args[2]);
			foreach (TargetProduct product in manifest.TargetProducts)
			{
				WriteTransform(Path.Combine(args[2], product.Transform), product);
				WriteTransform(Path.Combine(args[2], "#" + product.Transform), product);
			}
		}

		private static void WriteTransform(string path, TargetProduct product)
		{
			using (Database database = Installer.OpenDatabase(path, DatabaseOpenMode.CreateDirect))
			using (SummaryInfo summary = database.SummaryInformation(2))
			{
				// With version 1.2.3, the target is the product code followed directly by 1.2.3,
				// written twice ahead of the upgrade code.
				string target = product.ProductCode + product.Version;
				summary.RevisionNumber = target + ";" + target + ";" + product.UpgradeCode;
				summary.Template = "Intel;" + product.Language;
				summary.Persist();
			}
		}
	}
}
