using System;
using System.Xml.Serialization;
using System.Globalization;

namespace Microsoft.TalnoMex
{
	/// <summary>
	/// Holds all the patch information in one object for easy XML serialization/deserialixation.
	/// </summary>
	[Serializable]
	public class PatchManifest
	{
		/// <summary>Locguids.txt GUID that identifies the patch.</summary>
		public string PatchGuid;
		/// <summary>Locguids.txt GUID that identifies the unpatch command.</summary>
		public string UnpatchGuid;
		/// <summary>True if the command-line for the patch can be generated at bootstrap time.</summary>
		public bool Uninstallable;
		/// <summary>GUID-based patch ID.</summary>
		public string PatchId;
		/// <summary>GUID-based patch ID of parent branch in service pack tree.</summary>
		public string ParentPatchId;
		/// <summary>GUIDs of patches that this one replaces, one element per patch.</summary>
		[XmlElement("ReplacedPatchGuid")]
		public string[] ReplacedPatchGuids;
		/// <summary>GUID-based patch IDs of the patches that this one replaces, one element per patch</summary>
		[XmlElement("ReplacedPatchId")]
		public string[] ReplacedPatchIds;
		/// <summary>Name of the embedded cabinet.</summary>
		public string PatchCabName;
		/// <summary>Title of the patch.</summary>
		public LocalizedString PatchTitle = new LocalizedString();
		/// <summary>KB article number.</summary>
		public LocalizedString KbArticle = new LocalizedString();
		/// <summary>Information about all the target products, one element per product.</summary>
		[XmlElement("TargetProduct")]
		public TargetProduct[] TargetProducts;
		/// <summary>Information about all the target files, one element per file.</summary>
		[XmlElement("TargetFile")]
		public TargetFile[] TargetFiles;
	}

	/// <summary>
	/// One product the patch may target, as read from the manifest; mutations may rewrite its
	/// fields at run time before it is matched.
	/// </summary>
	[Serializable]
	public class TargetProduct
	{
		/// <summary>ProductCode GUID of the target product.</summary>
		[XmlAttribute]
		public string ProductCode;
		/// <summary>Version of the target product.</summary>
		public string Version;
		/// <summary>Language of the target product.</summary>
		public string Language;
		/// <summary>UpgradeCode GUID of the target product.</summary>
		public string UpgradeCode;
		/// <summary>Transform file name of the target product.</summary>
		public string Transform;
		/// <summary>Name of the target product.</summary>
		[XmlText]
		public string Name;
		/// <summary>If true, then this property overrides any other targeting information.</summary>
		[XmlAttribute]
		public string Disabled;
		/// <summary>Mutations.</summary>
		[XmlElement("Mutation")]
		public TargetProductMutation[] Mutations;
	}

	/// <summary>
	/// A conditional change to one field of its target product; the field is replaced by Value only
	/// when all Conditions hold.
	/// </summary>
	[Serializable]
	public class TargetProductMutation
	{
		[XmlAttribute]
		public string Field;
		[XmlAttribute]
		public string Value;
		/// <summary>
		/// Each entry has the form "type:data", e.g. "DbRowExists:table,condition".
		/// </summary>
		[XmlElement("Condition")]
		public string[] Conditions;
		/// <summary>
		/// Only the element's inner text, with no effect on targeting.
		/// </summary>
		[XmlText]
		public string Comment;
	}

	[Serializable]
	public class TargetFile
	{
		/// <summary>Name of the target file.</summary>
		[XmlAttribute]
		public string FileName;
		/// <summary>Filesystem path to install the target file.</summary>
		public string InstallPath;
		/// <summary>Version number (or 128-bit hash in hex) of matching target files.</summary>
		[XmlElement("TargetVersion")]
		public FileVersion[] TargetVersions;
		/// <summary>Version number (or 128-bit hash in hex) that gets installed.</summary>
		public FileVersion UpgradeVersion;
		/// <summary>MSI File table key that the target file corresponds to.</summary>
		[XmlText]
		public string FileKey;
		/// <summary>MSI Component that the target file corresponds to.</summary>
		public string Component;
	}

	[Serializable]
	public class FileVersion
	{
		/// <summary>Version number of the target file.</summary>
		[XmlAttribute]
		public string Version;
		/// <summary>128-bit hash of the target file.</summary>
		[XmlAttribute]
		public string Hash;
		/// <summary>Language of the target file.</summary>
		[XmlAttribute]
		public string Language;

		public FileVersion() {}
		public FileVersion(Version version) { Version = version.ToString(); }
		public FileVersion(string version) { Version = version; }
		/// <summary>
		/// Each 32-bit part is written as eight hex digits, so a four-part hash gives 32
		/// characters; negative parts show as their two's complement, e.g. -1 gives ffffffff.
		/// </summary>
		public FileVersion(int[] hash)
		{
			Hash = string.Format("{0:x8}{1:x8}{2:x8}{3:x8}",
				hash[0], hash[1], hash[2], hash[3]);
		}
	}

	/// <summary>Holds a string in each of the supported languages.</summary>
	[Serializable]
	public class LocalizedString
	{
		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string ENU;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string DEU;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string FRA;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string ITA;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string ESN;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string JPN;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string KOR;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string SVE;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string NLD;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string PTB;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string CHT;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string CHS;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string NOR;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string DAN;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string FIN;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string ARA;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string HEB;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string CSY;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string PLK;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string HUN;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string CHH;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string RUS;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string PTG;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string ELL;

		/// <summary>Each of the localized strings, Null if undefined.</summary>
		public string TRK;

		/// <summary>List of all LCIDs incorporated into the localized strings.</summary>
		[XmlIgnore]
		public static int[] AllLocales
		{
			get
			{
				// The order and values match the fields above and the cases of the indexer; a new
				// language must be added in all three places.
				return new int[] { 1033, 1031, 1036, 1040, 3082, 1041, 1042, 1053, 1043, 1046, 1028, 2052, 1044,
					1030, 1035, 1025, 1037, 1029, 1045, 1038, 3076, 1049, 2070, 1032, 1055 };
			}
		}

		/// <summary>
		///  Current language's string.
		/// </summary>
		[XmlIgnore]
		public string this[int lcid]
		{
			get
			{
				switch (lcid)
				{
					case 1033:
						return ENU;
					case 1031:
						return DEU;
					case 1036:
						return FRA;
					case 1040:
						return ITA;
					case 3082:
						return ESN;
					case 1041:
						return JPN;
					case 1042:
						return KOR;
					case 1053:
						return SVE;
					case 1043:
						return NLD;
					case 1046:
						return PTB;
					case 1028:
						return CHT;
					case 2052:
						return CHS;
					case 1044:
						return NOR;
					case 1030:
						return DAN;
					case 1035:
						return FIN;
					case 1025:
						return ARA;
					case 1037:
						return HEB;
					case 1029:
						return CSY;
					case 1045:
						return PLK;
					case 1038:
						return HUN;
					case 3076:
						return CHH;
					case 1049:
						return RUS;
					case 2070:
						return PTG;
					case 1032:
						return ELL;
					case 1055:
						return TRK;

					// An unknown LCID reads the English string, while writing it throws.
					default:
						return ENU;
				}
			}
			set
			{
				switch (lcid)
				{
					case 1033:
						ENU = value;
						break;
					case 1031:
						DEU = value;
						break;
					case 1036:
						FRA = value;
						break;
					case 1040:
						ITA = value;
						break;
					case 3082:
						ESN = value;
						break;
					case 1041:
						JPN = value;
						break;
					case 1042:
						KOR = value;
						break;
					case 1053:
						SVE = value;
						break;
					case 1043:
						NLD = value;
						break;
					case 1046:
						PTB = value;
						break;
					case 1028:
						CHT = value;
						break;
					case 2052:
						CHS = value;
						break;
					case 1044:
						NOR = value;
						break;
					case 1030:
						DAN = value;
						break;
					case 1035:
						FIN = value;
						break;
					case 1025:
						ARA = value;
						break;
					case 1037:
						HEB = value;
						break;
					case 1029:
						CSY = value;
						break;
					case 1045:
						PLK = value;
						break;
					case 1038:
						HUN = value;
						break;
					case 3076:
						CHH = value;
						break;
					case 1049:
						RUS = value;
						break;
					case 2070:
						PTG = value;
						break;
					case 1032:
						ELL = value;
						break;
					case 1055:
						TRK = value;
						break;

					default:
						throw new ArgumentOutOfRangeException("lcid");
				}
			}
		}

		/// <summary>Gets the localized string for the current culture.</summary>
		public override string ToString()
		{
			// Falls back to English when the current culture's string is null.
			return this[CultureInfo.CurrentCulture.LCID] ?? ENU;
		}
	}
}
