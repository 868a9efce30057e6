using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.WindowsInstaller;

namespace Microsoft.TalnoMex
{
	/// <summary>
	/// Provides static methods for applying and uninstalling patches.
	/// </summary>
	internal class PatchInstallation
	{
		private const int MSIMSG_REBOOT_PROMPT = 1703;
		private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

		private const MessageBoxOptions MB_TOPMOST = (MessageBoxOptions)0x00040000;

		[StructLayout(LayoutKind.Sequential, Pack=1)]
		private struct OneTokenPrivilege
		{
			public UInt32 Count;
			public long Luid;
			public UInt32 Attributes;
		}

		private const UInt32 EWX_REBOOT             = 0x00000002;
		private const UInt32 SHTDN_REASON_MAJOR_APPLICATION = 0x00040000;
		private const UInt32 SHTDN_REASON_MINOR_MAINTENANCE = 0x00000001;
		private const UInt32 TOKEN_ADJUST_PRIVILEGES  = 32U;
		private const UInt32 TOKEN_QUERY              = 8U;
		private const string SE_SHUTDOWN_NAME         = "SeShutdownPrivilege";
		private const UInt32 SE_PRIVILEGE_ENABLED     = 2U;
		private const int MAX_PATH = 260;


		[DllImport( "user32.dll", SetLastError=true )]
		private static extern bool ExitWindowsEx( UInt32 flags, UInt32 reason );

		[DllImport( "advapi32.dll", SetLastError=true )]
		private static extern bool OpenProcessToken(IntPtr processHandle, UInt32 desiredAccess, out IntPtr tokenHandle);

		[DllImport( "advapi32.dll", SetLastError=true )]
		private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref OneTokenPrivilege newState, UInt32 bufferLength, IntPtr previousState, UInt32 returnLength);

		/// <summary>
		/// MSDN declaration for GetVolumeInformation()
		/// </summary>
		[DllImport( "kernel32.dll", SetLastError=true,CharSet=CharSet.Auto)]
		internal static extern bool GetVolumeInformation(
			string     rootPathName,       // root directory
			[MarshalAs(UnmanagedType.LPTStr)] StringBuilder volumeNameBuffer,    // volume name buffer
			int        volumeNameSize,     // length of name buffer
			ref int     volumeSerialNumber, // volume serial number
			ref int     maximumComponentLength,  // maximum file name length
			ref int     fileSystemFlags,      // file system flags
			[MarshalAs(UnmanagedType.LPTStr)] StringBuilder fileSystemNameBuffer,   // file system name buffer
			int        fileSystemNameSize  // length of file system name buffer
			);

		private PatchInstallation()
		{
		}

		/// <summary>
		/// Applies the current patch to the installed products that are specified in the manifest file.
		/// </summary>
		/// <param name="targetProduct">ProductCode of the application to which to apply the patch.  If null, then the patch will be applied if any one installed product matches the criteria in the manifest.</param>
		/// <param name="quiet">True to automatically handle all actions and create no UI.</param>
		/// <param name="logfile">Name of the logfile which to create or null for no logging.</param>
		/// <returns>0 on success, or the error code on failure.</returns>
		public static int Install(string targetProduct, bool quiet, string logfile)
		{
			// The temporary file is removed in the finally block even when extraction or
			// installation throws, so no extracted package is left behind.
			string patchFile = Path.GetTempFileName();
			string productName = "";
			int ret;
			try
			{
				TargetProduct[] targetProducts = GetTargetProducts(targetProduct);

				PatchExtraction.ExtractPatch(patchFile, targetProducts);

				ret = ApplyPatchToInstalledProducts(patchFile, targetProduct, targetProducts, quiet, logfile, out productName);
			}
			finally
			{
				File.Delete(patchFile);
			}

			// The restart prompt only appears when the installer asked for a restart and the run
			// is interactive; quiet runs just return 3010 to the caller.
			if (ERROR_SUCCESS_REBOOT_REQUIRED == ret && !quiet) {
				string text = GetMsiMessage(MSIMSG_REBOOT_PROMPT, "", productName);
				// The second button (No) is the default, so pressing Enter never restarts the
				// computer by accident.
				if (DialogResult.Yes == MessageBox.Show(text, productName, MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button2, MB_TOPMOST)) 
					RestartWindows();
			}

			return ret;
		}


		public static int InstallExternalPatch(string mspFile, string targetProduct, bool quiet, string logfile)
		{
			string patchFile = Path.GetTempFileName();
			string productName = "";
			int ret;
			try
			{
				// The external package is copied to a temporary file because its summary
				// information is rewritten and persisted before installing, which leaves the
				// caller's file untouched.
				File.Copy(mspFile, patchFile, true);

				TargetProduct[] targetProducts = GetTargetProductsFromPatch(patchFile);

				ret = ApplyPatchToInstalledProducts(patchFile, targetProduct, targetProducts, quiet, logfile, out productName);
			}
			finally
			{
				File.Delete(patchFile);
			}

			if (ERROR_SUCCESS_REBOOT_REQUIRED == ret && !quiet) {
				string text = GetMsiMessage(MSIMSG_REBOOT_PROMPT, "", productName);
				if (DialogResult.Yes == MessageBox.Show(text, productName, MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button2, MB_TOPMOST)) 
					RestartWindows();
			}

			return ret;
		}


		/// <summary>
		/// Uninstalls the current patch from one or more products
		/// </summary>
		/// <returns>0 on success, or the error code on failure.</returns>
		public static int Uninstall(string targetProduct, bool quiet, string logfile)
		{
			int ret = -1;
			if (PatchExec.Manifest.Uninstallable) {
				// read uninstller command from registry
				string regKey = string.Format("{0}\\{1}",
					@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", PatchExec.Manifest.PatchId);
				using (RegistryKey patchProductKey = Registry.LocalMachine.OpenSubKey(regKey, false))
				{
					if (patchProductKey != null)
					{
						string uninstallCommand = patchProductKey.GetValue("UninstallString") as string;
						if (uninstallCommand != null)
						{
							// This code is returned when an uninstall command was found but cannot
							// be parsed or started; it stays -1 when the patch is not
							// uninstallable or has no registry entry.
							ret = 1305;

							// parse uninstallCommand for msiexec.exe and arguments
							Regex cmd = new Regex(@"^\s*(""[^""]*(""|$)|\S)+\s*");
							// Strips surrounding whitespace and every quote character, so the
							// executable path comes out bare.
							Regex cleaner = new Regex(@"(^\s+)|""|(\s+$)");
							// The pattern takes the first token, allowing quoted runs with spaces,
							// e.g. "\"C:\\Program Files\\x.exe\" /y" gives the executable part
							// "\"C:\\Program Files\\x.exe\" " and the arguments "/y".
							Match match = cmd.Match(uninstallCommand);

							if (match.Success)
							{
								string strExe = cleaner.Replace(match.Value, "");
								string strArgs = uninstallCommand.Substring(match.Index+match.Length).Trim();
								if (quiet)
								{
									// The quiet switch goes before the stored arguments, and Trim
									// removes the trailing space when there are none.
									strArgs = "/q " + strArgs;
									strArgs = strArgs.Trim();
								}
								if (match.Value.IndexOf('\"') >= 0)
								{
									// A path that was quoted in the registry is quoted again,
									// because the cleaner removed its quotes.
									strExe = string.Format("\"{0}\"", strExe);
								}

								ProcessStartInfo psi = new ProcessStartInfo(strExe);
								psi.Arguments = strArgs;
								psi.UseShellExecute = false;
								if (quiet)
									psi.WindowStyle = ProcessWindowStyle.Hidden;
								else
									psi.WindowStyle = ProcessWindowStyle.Normal;

								Process p;
								try
								{
									p = Process.Start(psi); 
								}
								catch(Win32Exception)
								{
									// A start failure leaves ret at 1305 instead of throwing.
									p = null;
								}

								if (p != null)
								{
									p.WaitForExit();
									ret = p.ExitCode;
								}
							}
						}
					}
				}
			}
			return ret;
		}

		private static int ApplyPatchToInstalledProducts(string mspFile, string target,
			TargetProduct[] targetProducts, bool quiet, string logfile, out string lastPatchedProductName)
		{
			lastPatchedProductName = "";
			// acquire list of installed products plus some info
			bool successfulProduct = false;
			bool needsRestart = false;
			// Across several targets the first nonzero error is kept; a restart request is only
			// remembered in needsRestart and later calls never overwrite an error.
			int ret = 0; //We may have multiple Target Assemblies, we need to accumulate the return values

			//kill the please wait dialog for as long as we need to
			PatchExec.KillPleaseWaitDialog();

			foreach ( TargetProduct targetProduct in targetProducts )
			{
				// The installed product list is queried again for each manifest target.
				string [] installedPackages = Microsoft.WindowsInstaller.Installer.Products;
				foreach ( string installedPackage in installedPackages )
				{
					if ( installedPackage == targetProduct.ProductCode &&
						ValidateTargetProductVersion( installedPackage, targetProduct.Version ) &&
						ValidateTargetProductLanguage( installedPackage, targetProduct.Language ) &&
						ValidateTargetProductUpgradeCode( installedPackage, targetProduct.UpgradeCode ) )
					{

						string name = Microsoft.WindowsInstaller.Installer.ProductInfo(installedPackage, 
							Microsoft.WindowsInstaller.InstallProperty.ProductName);

						// if target and match to this product
						if (target == null || target == installedPackage ||
							target.ToLower(CultureInfo.InvariantCulture) == name.ToLower(CultureInfo.InvariantCulture))
						{
							//Track the last Product Name we tried to patch
							lastPatchedProductName = name;

							// track that we succeeded in at least patching something
							successfulProduct = true;

							// insert code to fixup component and file hashes
							// in the database to match whatever version of the
							// program we have on the target.  This fix will
							// allow MSI to successfullly patch the install.
							HashFixup.FixProduct(targetProduct, logfile);

							// open patch summary information
							Microsoft.WindowsInstaller.SummaryInfo patchSummary = Installer.SummaryInformation(mspFile, 1);
							try
							{
								// set replaceGuids in patch database to match
								// patches installed on target
								patchSummary.RevisionNumber = 
									FindUnpatchGuids(installedPackage, patchSummary.RevisionNumber);
								// Persist writes the change into the temporary package, so later
								// targets see GUIDs already appended for earlier products.
								patchSummary.Persist();
							}
							finally
							{
								if (patchSummary != null)
									patchSummary.Dispose();
							}

							// apply the patch normally
							int oldRet = ret; 
							ret = ApplyPatch(mspFile, installedPackage, quiet, logfile);

							//If we are in a reboot necessary postion, we want to make sure we continue to install. Because we are accumulating all the 
							//Return values, we need to keep track of the Reboot Necessary value
							if (ret == ERROR_SUCCESS_REBOOT_REQUIRED)
							{
								needsRestart = true;
								// 3010 is cleared here so that it does not mask a real error from
								// a later product; it is restored after the loop only if no error
								// occurred.
								ret = 0;
							}

							//If we do get an error, we want to report that error, even if we get NEEDS_REBOOT, ERROR_SUCCESS or another error after that error.
							if (oldRet != 0)
								ret = oldRet;
						}
					}
				}
			}

			if (ret == 0)
			{
				if (needsRestart)
				{
					ret = ERROR_SUCCESS_REBOOT_REQUIRED;
				}

				// if unsuccessful, apply the patch unconditionally to the detected products
				if (!successfulProduct)
				{
					ret = ApplyPatch(mspFile, null, quiet, logfile);						
				}
			}

			return ret;
		}

		private static string FindUnpatchGuids(string productCode, string replaceGuidList)
		{
			string[] installedPatches = Microsoft.WindowsInstaller.Installer.Patches(productCode);
			foreach (string patchCode in installedPatches)
			{
				// A substring test, so a GUID already in the list is never appended twice;
				// appended GUIDs follow each other with no separator.
				if (replaceGuidList.IndexOf(patchCode) < 0)
				{
					string localPath = Microsoft.WindowsInstaller.Installer.PatchInfo(patchCode, 
						Microsoft.WindowsInstaller.InstallProperty.LocalPackage);
					Microsoft.WindowsInstaller.SummaryInfo summary = Microsoft.WindowsInstaller.Installer.SummaryInformation(localPath, 0);
					try
					{
						// Only installed patches whose summary comments contain "uninstall", in
						// any case, are added to the replace list.
						if (summary.Comments.ToLower(CultureInfo.InvariantCulture).IndexOf("uninstall") >= 0)
						{
							replaceGuidList += patchCode;
						}
					}
					finally
					{
						if (summary != null)
							summary.Dispose();
					}
				}
			}

			return replaceGuidList;
		}

		private static TargetProduct[] GetTargetProductsFromPatch(string patchFile)
		{
			ArrayList targetList = new ArrayList();

			TransformInfo[] transforms;

			using (PatchPackage patch = new PatchPackage(patchFile))
			{
				transforms = patch.GetTransformsInfo();
			}

			foreach (TransformInfo transform in transforms)
			{
				TargetProduct target = new TargetProduct();
				target.ProductCode = transform.TargetProductCode;
				target.Version = transform.TargetProductVersion;
				target.UpgradeCode = transform.UpgradeCode;
				// The language is stored as its decimal string so it can be compared directly with
				// the installer's Language property.
				target.Language = transform.TargetLanguage.ToString();
				targetList.Add(target);
			}
			return (TargetProduct[])targetList.ToArray(typeof(TargetProduct));
		}

		private static TargetProduct[] GetTargetProducts(string productCodeOrName)
		{
			ArrayList targetList = new ArrayList();

			foreach ( TargetProduct targetProduct in PatchExec.Manifest.TargetProducts)
			{
				// Mutations run before the Disabled check, so a mutation can enable or disable a
				// target.
				ModifyTargetInfo(targetProduct);

				// Any Disabled value other than exactly "True" leaves the target active, so "true"
				// in lower case does not disable it.
				if (targetProduct.Disabled != Boolean.TrueString)
				{
					// The filter matches the ProductCode exactly or the manifest name without
					// regard to case; a null filter accepts every enabled target.
					if (productCodeOrName == null || 
						targetProduct.ProductCode == productCodeOrName ||
						productCodeOrName.ToLower(CultureInfo.InvariantCulture) == targetProduct.Name.ToLower(CultureInfo.InvariantCulture))
					{
						targetList.Add(targetProduct);
					}
				}
			}

			return (TargetProduct[])targetList.ToArray(typeof(TargetProduct));
		}

		private static void ModifyTargetInfo(TargetProduct targetProduct)
		{
			if (targetProduct.Mutations != null)
			{
				foreach (TargetProductMutation mutation in targetProduct.Mutations)
				{
					// check conditions
					if (mutation.Conditions != null)
					{
						bool applyMutation = true;
						try
						{
							// Conditions are joined by AND and evaluation stops at the first false
							// one.
							for (int i=0; i<mutation.Conditions.Length && applyMutation != false; i++)
							{
								// A condition has the form "type:data" and only the first colon
								// splits it; a condition with no colon fails at parts[1] and is
								// caught below.
								string[] parts = mutation.Conditions[i].Split(new char[] {':'}, 2);
								applyMutation = CheckMutationCondition( targetProduct.ProductCode,
									parts[0].Trim(), parts[1].Trim() );
							}
						}
						catch (Exception)
						{
							// Any exception while checking a condition, including a failing custom
							// assembly, skips the mutation rather than aborting installation.
							applyMutation = false;
						}
						if (applyMutation)
						{
							// An unknown field name is ignored without error.
							switch (mutation.Field)
							{
								case "Version":
									targetProduct.Version = mutation.Value;
									break;
								case "Language":
									targetProduct.Language = mutation.Value;
									break;
								case "UpgradeCode":
									targetProduct.UpgradeCode = mutation.Value;
									break;
								case "Disabled":
									targetProduct.Disabled = mutation.Value;
									break;
								case "Transform":
									targetProduct.Transform = mutation.Value;
									break;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// An empty or null target version matches any installed version.
		/// </summary>
		private static bool ValidateTargetProductVersion( string productCode, string targetVersion )
		{
			if ( targetVersion == null || targetVersion == "" )
				return true;

			string currentVersionString = Microsoft.WindowsInstaller.Installer.ProductInfo( productCode, Microsoft.WindowsInstaller.InstallProperty.VersionString );
			if ( currentVersionString == null )
				return false;

			// System.Version needs a minor part, so a single number is given one; only the major
			// part is compared then.
			Version targetVersionObject = new Version( targetVersion.IndexOf( '.' ) < 0 ? targetVersion + ".0" : targetVersion );
			Version currentVersionObject = new Version( currentVersionString );

			// See how many digits the version string has.  I'm cheating here by
			// checking the string rather than counting digits because I don't
			// know what the default value would be if there were 0 or 1 digits
			// in the target version.
			int splits = targetVersion.Split( new char[] { '.' } ).Length;

			// Check version match
			if ( splits > 0 && currentVersionObject.Major != targetVersionObject.Major )
				return false;
			if ( splits > 1 && currentVersionObject.Minor != targetVersionObject.Minor )
				return false;
			if ( splits > 2 && currentVersionObject.Build != targetVersionObject.Build )
				return false;

			return true;
		}

		private static bool ValidateTargetProductLanguage( string productCode, string targetLanguage )
		{
			if ( targetLanguage == null || targetLanguage == "" )
				return true;
			
			string currentLanguage = Microsoft.WindowsInstaller.Installer.ProductInfo( productCode, Microsoft.WindowsInstaller.InstallProperty.Language );
			// Exact string comparison against the installer's decimal language id, e.g. "1033".
			return ( currentLanguage == targetLanguage );
		}

		private static bool ValidateTargetProductUpgradeCode( string productCode, string targetUpgradeCode )
		{
			if ( targetUpgradeCode == null || targetUpgradeCode == "" )
				return true;

			string currentPackagePath = Microsoft.WindowsInstaller.Installer.ProductInfo( productCode, Microsoft.WindowsInstaller.InstallProperty.LocalPackage );
			if ( currentPackagePath == null )
				return false;

			using ( Microsoft.WindowsInstaller.Database currentPackageDb = Microsoft.WindowsInstaller.Installer.OpenDatabase( currentPackagePath, DatabaseOpenMode.ReadOnly ) )
			{
				// The UpgradeCode is read from the cached local package, because it is not
				// available as a product property.
				string currentUpgradeCode = (string)currentPackageDb.ExecuteScalar( "SELECT `Value` FROM `Property` WHERE `Property` = 'UpgradeCode'" );
				return ( currentUpgradeCode == targetUpgradeCode );
			}
		}

		private static bool CheckMutationCondition( string productCode, string condType, string condData )
		{
			switch ( condType )
			{
				case "DbRowExists":
					return CheckDbRowExistsCondition( productCode, condData );
			}

			Assembly asm;
			try
			{
				// Any condition type other than DbRowExists is loaded as an assembly by that name;
				// its entry point receives the ProductCode and the data as its arguments, and its
				// result is converted to a boolean.
				asm = Assembly.Load( condType );
			}
			catch ( Exception )
			{
				asm = null;
			}

			if ( asm != null )
				return Convert.ToBoolean( asm.EntryPoint.Invoke( null, new object [] { new string [] { productCode, condData } } ) );

			return false;
		}

		private static bool CheckDbRowExistsCondition( string productCode, string condData )
		{
			// The data has the form "table,condition", split only at the first comma so the
			// condition may itself contain commas.
			string[] parts = condData.Split( new char [] { ',' }, 2 );
			string table = parts[0].Trim();
			string matchCond = parts[1].Trim();

			string currentPackagePath = Microsoft.WindowsInstaller.Installer.ProductInfo( productCode, Microsoft.WindowsInstaller.InstallProperty.LocalPackage );
			if ( currentPackagePath == null )
				return false;

			using ( Microsoft.WindowsInstaller.Database packageDb = Microsoft.WindowsInstaller.Installer.OpenDatabase( currentPackagePath, DatabaseOpenMode.ReadOnly ) )
			{
				return packageDb.RowExists( table, matchCond );
			}
		}

		/// <summary>
		/// Applies the current patch to the target product.
		/// </summary>
		/// <param name="mspFile">Name of the .MSP zip file that contains the patch.</param>
		/// <param name="productCode">ProductCode of the product to which to apply the patch, or null if a product doesn't need to exist already.</param>
		/// <param name="quiet">True to automatically handle all actions and create no UI.</param>
		/// <param name="logfile">Name of the logfile which to create or null for no logging.</param>
		/// <returns>0 on success, or the error code on failure.</returns>
		private static int ApplyPatch(string mspFile, string productCode, bool quiet, string logfile)
		{
			string msi = Path.Combine(Environment.SystemDirectory, @"msiexec.exe");
			string args;
			// Without a ProductCode the installer is run with /p; with one it reinstalls the
			// product with the PATCH property set.
			if (productCode == null)
				args = string.Format( CultureInfo.InvariantCulture,
					"/p \"{0}\"", mspFile);
			else
				args = string.Format( CultureInfo.InvariantCulture,
					"/i {0} PATCH=\"{1}\"", productCode, mspFile );

			if (quiet)
				args += " /qn";

			// An empty log file name is treated like null and disables logging.
			if (logfile != null && logfile.Length > 0)
				args += string.Format( " /l*v \"{0}\"", logfile );

			//set REBOOT=ReallySuppress to disable the reboot prompt
			//this is because msiexec runs the DisplayRebootPrompt action
			//before EndDialog.
			args += " REBOOT=ReallySuppress";

			ProcessStartInfo psi = new ProcessStartInfo(msi);
			psi.Arguments = args;
			psi.UseShellExecute = false;
			psi.WindowStyle = ProcessWindowStyle.Hidden;

			Process p = Process.Start(psi);

			p.WaitForExit();

			return p.ExitCode;
		}

		/// <summary>
		/// Formats a message from the MSI formatting table.
		/// </summary>
		/// <param name="msgId">Id of the message to format.</param>
		/// <param name="fields">Substitution fields.</param>
		/// <returns>Formatted string.</returns>
		private static string GetMsiMessage(int msgId, params string[] fields)
		{
			// Fields are placed in the record from index 1; index 0 holds the format template, so
			// the record's text is the formatted message.
			string fmt = Installer.GetErrorMessage(msgId);

			using (Record record = new Record(1+fields.Length))
			{
				record[0] = fmt;
				for (int i=0; i<fields.Length; i++)
					record[i+1] = fields[i];

				fmt = record.ToString();
			}

			// replace escaped characters with unescaped characters
			fmt = fmt.Replace(@"[\[]", "[");
			fmt = fmt.Replace(@"[\]]", "]");

			return fmt;
		}

		/// <summary>
		/// Restarts Windows.
		/// </summary>
		public static void RestartWindows()
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				IntPtr tokenHandle;
				OneTokenPrivilege tp = new OneTokenPrivilege();

				// The shutdown privilege must be enabled in the process token before ExitWindowsEx
				// can restart on NT systems; failures here are not checked and the restart is
				// still attempted.
				if (OpenProcessToken(Process.GetCurrentProcess().Handle,
					TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY,
					out tokenHandle))
				{
					tp.Count = 1;
					tp.Attributes = SE_PRIVILEGE_ENABLED;

					if (LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out tp.Luid)) 
					{
						AdjustTokenPrivileges(tokenHandle, false, ref tp, 0, IntPtr.Zero, 0);
					}
				}
			}

			// This must run before the restart request so the registry value is gone when the
			// system shuts down.
			SilverBullet();
			
			ExitWindowsEx( EWX_REBOOT , SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_MINOR_MAINTENANCE );
		}

		/// <summary>
		/// Checks if the system Drive is FAT.
		/// </summary>
		public static bool IsSystemDriveFAT()
		{	
			int maxNameSize = MAX_PATH;
			int volumeSerialNumber = 0;
			int	maxComponentLength = 0;
			int	fileSystemFlags = 0;
			int fileSystemNameSize = MAX_PATH;

			StringBuilder volumeNameBuffer = null;
			StringBuilder fileSystemNameBuffer = null;

			string infoLocation = Environment.SystemDirectory;				

			//make sure to get the drive where system32 nests	
			infoLocation = infoLocation.Substring(0,3);

			if((infoLocation.IndexOf(@":\"))== 1)
			{
				volumeNameBuffer = new StringBuilder(MAX_PATH);
				fileSystemNameBuffer = new StringBuilder(MAX_PATH);

				if(GetVolumeInformation(infoLocation,volumeNameBuffer,maxNameSize,
					ref volumeSerialNumber, ref maxComponentLength,ref fileSystemFlags,
					fileSystemNameBuffer,fileSystemNameSize )== true)
				{
					// A prefix test, so FAT and FAT32 both count.
					if(fileSystemNameBuffer.ToString().ToUpper().IndexOf("FAT") == 0)
						return true;
				}
			}
			return false;
		}
	
		/// <summary>
		/// Checks the Platform and return a boolean telling whether OS is
		/// win9x or not.
		/// </summary>
		public static bool IsWin9x()
		{
			if(Environment.OSVersion.Platform == PlatformID.Win32Windows)
				return true;
			return false;
		}
		/// <summary>
		/// This function deletes the ZapDisable registry value
		/// at shutdown to fool MSI by pretending we are not 
		/// doing a major upgrade since registry is nuked on a 
		/// reboot on FAT. 
		/// </summary>
		internal static void SilverBullet()
		{
			//only support for XP and win2k
			if( ! IsWin9x() )
			{
				//only a necessity on FAT
				if( IsSystemDriveFAT() )
				{
					DeleteZapDisable();
				}
			}
		}

		/// <summary>
		/// Deletes the ZapDisable registry value.
		/// </summary>
		internal static void DeleteZapDisable()
		{
				RegistryKey regkeyNDP = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Microsoft\.NetFramework" , true );
				if( regkeyNDP != null )
				{
					// The false argument means a missing value is not an error.
					regkeyNDP.DeleteValue("ZapDisable", false);
					regkeyNDP.Close();
				}
		}

		/// <summary>
		/// Administrative installation is not supported; reports this and returns -1.
		/// </summary>
		public static int AdminInstall(string adminPath, bool quiet, string logfile)
		{
			Console.Out.WriteLine("Admin mode not yet implemented.");
			return -1;
		}

	}
}
