/*
 * Runs a Windows Installer patch that is embedded in its own assembly, from the command line. Main
 * turns slash or dash switches into flags and paths and rejects invalid combinations. It stops if
 * msi.dll is waiting to be renamed at reboot. Otherwise it runs extraction, then installation or
 * uninstallation, then the listings, always in that order. Manifest loads a PatchManifest once and
 * caches it for the usage dialogs, PatchExtraction and PatchInfo. Main assigns Resources before
 * anything reads a string from it. Unhandled exceptions are appended to a log in the temp folder
 * and turned into an exit code.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Resources;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Cab.MiniExtract;
using Microsoft.WindowsInstaller;

namespace Microsoft.TalnoMex
{
	/// <summary>
	/// Static entry point and holder of the shared Resources and manifest state; the private
	/// constructor means it is never instantiated.
	/// </summary>
	public class PatchExec
	{
		/// <summary>
		/// The handle comes back as an int and is passed straight to PostMessage;
		/// KillPleaseWaitDialog passes a null class name so only the window title is matched.
		/// </summary>
		[DllImport("User32.dll")]
		public static extern int FindWindow(String lpClassName, String lpWindowName);

		/// <summary>
		/// Used for terminating WI's wait dialog.
		/// </summary>
		[DllImport("user32.dll")]
		static extern bool PostMessage(int hWnd, int Msg,
			int wParam, int lParam);

		/// <summary>
		/// Fills the byte buffer with the section's key=value lines, each ended by a NUL, and
		/// returns the count of characters copied; FileNeedsRebootWin9x splits on those NULs.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSectionA")]
		public static extern int GetPrivateProfileSection(String lpAppName, 
			[MarshalAs(UnmanagedType.LPArray)]
			byte[] lpReturnedString, int nSize, string lpFileName);

		/// <summary>
		/// Requests only the access right that SetEvent needs on the named launch event.
		/// </summary>
		const UInt32 EVENT_MODIFY_STATE = 0x0002;

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr OpenEvent(UInt32 dwDesiredAccess,
		   [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string name);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		static extern bool SetEvent(IntPtr hEvent);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// Main calls this before every message box and on every early exit, so repeated calls must
		/// do no harm; the return values of FindWindow and PostMessage are ignored.
		/// </summary>
		public static void KillPleaseWaitDialog()
		{
			// Closes the Windows Installer 'please wait' dialog so that it does
			// not flicker in front of the main install dialog.

			const int WM_USER = 0x0400;
			const int waitDialogMessage = 0x0070;
			const int waitDialogParam = 1;
			int hWin;
			string title = "Windows Installer";

			// A null class name makes FindWindow match any top-level window that has exactly this
			// title.
			hWin = FindWindow(null, title);
			PostMessage(hWin, (WM_USER + waitDialogMessage), waitDialogParam, 0);
		}

		/// <summary>
		/// Builds the help text from resource strings and shows it in an information box. /U is
		/// listed only when the manifest says the patch is uninstallable, and /Ld, /Lp and /Lf only
		/// when PatchGuid, TargetProducts or TargetFiles are set. Needs Resources to be assigned
		/// first.
		/// </summary>
		private static void Usage()
		{
			string appTitle;
			StringWriter writer = new StringWriter();

			PatchManifest manifest = PatchExec.Manifest;

			if (manifest.PatchTitle.ToString() != null)
			{
				appTitle = manifest.PatchTitle.ToString();

				// When the patch title becomes the caption, the generic usage title moves into the
				// body as a header line.
				writer.WriteLine(Resources.GetString("UsageTitle"));
				writer.WriteLine();
			}
			else
			{
				appTitle = Resources.GetString("UsageTitle");
			}

			writer.WriteLine(Resources.GetString("UsageText_/?"));
			writer.WriteLine(Resources.GetString("UsageText_/I"));
			if (manifest.Uninstallable)
				writer.WriteLine(Resources.GetString("UsageText_/U"));
			writer.WriteLine(Resources.GetString("UsageText_/Q"));
			writer.WriteLine(Resources.GetString("UsageText_/L"));

			if (manifest.PatchGuid != null)
				writer.WriteLine(Resources.GetString("UsageText_/Ld"));
			if (manifest.TargetProducts != null)
				writer.WriteLine(Resources.GetString("UsageText_/Lp"));
			if (manifest.TargetFiles != null)
				writer.WriteLine(Resources.GetString("UsageText_/Lf"));

			writer.WriteLine(Resources.GetString("UsageText_/Xp"));

			MessageBox.Show(null, writer.ToString()
				, appTitle
				, MessageBoxButtons.OK
				, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Same layout as Usage but built from the admin resource strings.
		/// </summary>
		private static void AdminUsage()
		{
			string appTitle;
			StringWriter writer = new StringWriter();

			PatchManifest manifest = PatchExec.Manifest;

			if (manifest.PatchTitle.ToString() != null)
			{
				appTitle = manifest.PatchTitle.ToString();

				writer.WriteLine(Resources.GetString("AdminTitle"));
				writer.WriteLine();
			}
			else
			{
				appTitle = Resources.GetString("AdminTitle");
			}

			writer.WriteLine(Resources.GetString("AdminText_NotImp"));
			writer.WriteLine(Resources.GetString("AdminText/Xp"));

			MessageBox.Show(null, writer.ToString()
				, appTitle
				, MessageBoxButtons.OK
				, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Asks the user to restart Windows so msi.dll can be replaced; only the OK button calls
		/// RestartWindows.
		/// </summary>
		private static void RebootMessage()
		{
			string appTitle;
			StringWriter writer = new StringWriter();

			PatchManifest manifest = PatchExec.Manifest;

			if (manifest.PatchTitle.ToString() != null)
			{
				appTitle = manifest.PatchTitle.ToString();
			}
			else
			{
				// Caption used in place of the patch title.
				appTitle = "Windows Installer";
			}

			writer.WriteLine(Resources.GetString("RebootMSI"));

			// MB_TOPMOST
			const MessageBoxOptions topMost = (MessageBoxOptions)0x40000;

			// Cancel is the default button, so pressing Enter does not restart; the topmost option
			// keeps the box above other windows.
			DialogResult result = MessageBox.Show(writer.ToString()
				, appTitle
				, MessageBoxButtons.OKCancel
				, MessageBoxIcon.None
				, MessageBoxDefaultButton.Button2
				, topMost);

			if (result == DialogResult.OK)
			{
				PatchInstallation.RestartWindows();
			}

		}

		/// <summary>
		/// Check if the file specified is pending for renaming after 1 reboot
		/// </summary>
		public static bool FileNeedsRebootWin9x(String strFile)
		{
			// Scans the [rename] section of wininit.ini for an entry whose target path ends with
			// strFile. strFile must already be lower case, because each entry is lower-cased
			// before comparing.
			bool bResult = false;

			// The array gets one byte more than the size passed to the API, so a zero byte always
			// follows the data.
			const int bufsize = 1024 * 32 - 1; //max of buffer should be < 32k
			byte[] strBuffer = new byte[bufsize + 1];


			// The return value is ignored; unused bytes stay zero and become empty entries after
			// the split.
			GetPrivateProfileSection("rename", strBuffer, bufsize, "wininit.ini");

			char[] sec = new char[1];

			string sSec = System.Text.Encoding.ASCII.GetString(strBuffer).Trim();

			// sec holds one default char, which is NUL, so this splits the section into one string
			// per key=value line, plus trailing empty strings.
			string[] values = sSec.Split(sec); //First get all the lines

			//Iterate over the lines
			for (int i = 0;i < values.Length && !bResult;i++) //It's possible for file to be present more than once
			{
				//Split each line based on '=' to get actual file full path to be renamed
				string strVal = values[i];
			
				sec = new char[1];
				sec[0] = '=';

				// The text before '=' is the path to be replaced. Example:
				// "c:\windows\system\msi.dll=c:\windows\system\msi.tmp" gives
				// "c:\windows\system\msi.dll", which ends with "msi.dll", so the result is true
				// and the loop stops.
				string[] renameParts = strVal.Split(sec);
				if (renameParts[0].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith(strFile)) //We need only file part. Windows Installer will always lower case the file names
				{
					bResult = true;
				}
			}

			return bResult;
		}

		/// <summary>
		/// Check if the file specified is pending for renaming after 1 reboot
		/// </summary>
		public static bool FileNeedsRebootWin2K(String strFile)
		{
			// Reads the Session Manager's PendingFileRenameOperations value from HKLM. A missing
			// key or value gives false.
			const string sessionManagerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
			const string pendingKey = "PendingFileRenameOperations";
			string[]	pendingFiles = null;
			bool		returnVal = false;
			Microsoft.Win32.RegistryKey keyResult = null;

			keyResult = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sessionManagerKey);

			if (keyResult != null)
			{
				// A multi-string registry value comes back as string[]; a value of any other type
				// makes this cast throw, which MsiNeedsReboot catches.
				pendingFiles = (string[])keyResult.GetValue(pendingKey);
				
				if (pendingFiles != null)
				{
					// Entries in this value come in source and destination pairs; either one
					// ending with strFile counts, and the loop stops at the first match.
					for (int i = 0; i < pendingFiles.Length && !returnVal;i++)
					{
						if (pendingFiles[i].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith(strFile))
						{
							returnVal = true;
						}
					}
				}
				keyResult.Close();
			}
			return returnVal;
		}

		/// <summary>
		/// Returns true if a reboot is required before installing another patch
		/// </summary>
		public static bool MsiNeedsReboot()
		{
			// Picks the check by platform: the Win32Windows family uses wininit.ini and every
			// other platform uses the registry. Any exception is swallowed and the result is
			// false, so a failed check never blocks installation.
			bool retValue = false;

			try
			{
				string policyDLL = "msi.dll";
				// Lower-cased because both helpers compare against lower-cased entries.
				policyDLL = policyDLL.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			
				if (System.Environment.OSVersion.Platform == PlatformID.Win32Windows)
				{
					retValue = FileNeedsRebootWin9x(policyDLL);
				}
				else
				{
					retValue = FileNeedsRebootWin2K(policyDLL);
				}
			}
			catch (System.Exception)
			{
			}

			return retValue;
		}

		/// <summary>
		/// Launches PatchExec's main method.
		/// </summary>
		public static int Main(string[] args)
		{
			// Runs in four stages: parsing, validation, reboot check, then the actions. Every path
			// returns an int exit code rather than throwing.
			try
			{
				// Tell the launching program that we launched.
				SignalLaunchComplete();

				// Has to come before argument parsing, since Usage reads its strings from here on
				// any bad argument.
				Resources = new EmbeddedResourceManager(typeof(PatchExec).Name, typeof(PatchExec).Assembly);

				// Loads the manifest up front, so a deserialization failure goes to the catch
				// block before any dialog opens.
				PatchManifest loadedManifest = Manifest;

				bool optExtractFiles = false;

				string patchInstallFile = null;
				string targetPath = null;

				bool optInstall = false;
				bool optUninstall = false;
				bool optQuiet = false;

				string logFile = null;

				string manifestExtractPath = null;
				string patchExtractPath = null;
				string filesExtractPath = null;

				bool listDetails = false;
				bool listProducts = false;
				bool listFiles = false;

				// An empty argument makes arg[0] throw; the catch block then returns Failure.
				foreach (string arg in args)
				{
					// All non-flag parameters are treated as patch installation files,
					// (although technically we only handle one .MSP for an external patch).
					if (arg[0] != '/' && arg[0] != '-')
					{
						// A non-switch argument must be an existing file with a .msp extension, in
						// any case. A later file replaces an earlier one.
						if (File.Exists(arg) && Path.GetExtension(arg).ToLower(CultureInfo.InvariantCulture) == ".msp")
						{
							patchInstallFile = arg;
							continue;
						}

						KillPleaseWaitDialog();
						Usage();
						return (int)ReturnValues.Failure;
					}

					// The switch letter is the second character, compared case-insensitively.
					switch (Char.ToLower(arg[1], CultureInfo.InvariantCulture))
					{
						case '?':
							KillPleaseWaitDialog();
							Usage();
							return (int)ReturnValues.Success;
						case 'c':
							optExtractFiles = true;
							break;
						case 't':
							// Needs the form /t:path with at least one character after the colon.
							// For example, "/t:C:\Dest" gives "C:\Dest", while "/t:" alone shows
							// usage and fails.
							if (arg.Length > 3 && arg[2] == ':')
							{
								targetPath = arg.Substring(3);
							}
							else
							{
								KillPleaseWaitDialog();
								Usage();
								return (int)ReturnValues.Failure;
							}
							break;
						case 'i':
							optInstall = true;
							break;
						case 'u':
							optUninstall = true;
							break;
						case 'q':
							optQuiet = true;
							break;
						case 'l':
							// Letters between "l" and an optional colon pick the listings, and the
							// text after the colon is the log file. Example: "/Lpf:out.txt" gives
							// logFile "out.txt" with products and files listed. Unknown letters
							// are ignored.
							string log = arg.Substring(2);
							int pos = log.IndexOf(':');
							if (pos >= 0)
							{
								logFile = log.Substring(pos+1);
								log = log.Substring(0, pos);
							}
							log = log.ToLower(CultureInfo.CurrentUICulture);
							if (log.IndexOf('d') >= 0) listDetails = true;
							if (log.IndexOf('p') >= 0) listProducts = true;
							if (log.IndexOf('f') >= 0) listFiles = true;
							break;
						case 'x':
							string subarg;
							// /xm, /xp and /xf with no colon give an empty path, which makes the
							// extractor show a Save dialog. "/xp:dir" gives "dir". Any other form
							// or letter fails.
							if (arg.Length == 3)
								subarg = "";
							else if (arg.Length > 3 && arg[3] == ':')
								subarg = arg.Substring(4);
							else
							{
								KillPleaseWaitDialog();
								Usage();
								return (int)ReturnValues.Failure;
							}
							switch (Char.ToLower(arg[2], CultureInfo.CurrentUICulture))
							{
								case 'm':
									manifestExtractPath = subarg;
									break;
								case 'p':
									patchExtractPath = subarg;
									break;
								case 'f':
									filesExtractPath = subarg;
									break;
								default:
									KillPleaseWaitDialog();
									Usage();
									return (int)ReturnValues.Failure;
							}
							break;
						default:
							KillPleaseWaitDialog();
							Usage();
							return (int)ReturnValues.Failure;
					}
				}

				// If no action is requested, the default is to install. Note that /c counts as an
				// action, so /c without /t does nothing.
				if (!optInstall && !optUninstall && patchInstallFile == null && !listDetails && !listProducts && !listFiles && !optExtractFiles && manifestExtractPath == null && patchExtractPath == null && filesExtractPath == null)
					optInstall = true;

				// Install and uninstall together are rejected, and so is an external .msp combined
				// with either one.
				if (optInstall && optUninstall || patchInstallFile != null && (optInstall || optUninstall))
				{
					KillPleaseWaitDialog();
					Usage();
					return (int)ReturnValues.Failure;
				}

				// An external .msp also can't be combined with listing or extraction.
				if (patchInstallFile != null)
				{
					if (optInstall || optUninstall || listDetails || listProducts || listFiles || manifestExtractPath != null || patchExtractPath != null || filesExtractPath != null)
					{
						KillPleaseWaitDialog();
						Usage();
						return (int)ReturnValues.Failure;
					}
				}

				// Listings need a log file path, because PatchInfo writes only to that file.
				if (logFile == null)
				{
					if (listDetails || listProducts || listFiles)
					{
						KillPleaseWaitDialog();
						Usage();
						return (int)ReturnValues.Failure;
					}
				}

				// Checked after validation but before any action. /q suppresses the restart
				// prompt, but the run still fails.
				if (MsiNeedsReboot())
				{
					KillPleaseWaitDialog();
					if (!optQuiet)
					{
						RebootMessage();
					}
					return (int)ReturnValues.Failure;
				}

				// Patch extraction and information retrieval.

				if (optExtractFiles && targetPath != null)
				{
					// /c only acts together with /t. The manifest is written only when a title is
					// present, and ExtractPatch gets null so it uses the manifest's target
					// products.
					if (!Directory.Exists(targetPath))
						Directory.CreateDirectory(targetPath);

					if (PatchExec.Manifest.PatchTitle.ToString() != null)
						PatchExtraction.ExtractManifest(targetPath);

					PatchExtraction.ExtractPatch(targetPath, null);
				}
				if (manifestExtractPath != null)
				{
					KillPleaseWaitDialog();
					PatchExtraction.ExtractManifest(manifestExtractPath);
				}
				if (patchExtractPath != null)
				{
					KillPleaseWaitDialog();
					PatchExtraction.ExtractPatch(patchExtractPath, null);
				}
				if (filesExtractPath != null)
				{
					KillPleaseWaitDialog();
					PatchExtraction.ExtractFiles(filesExtractPath, logFile);
				}

				// Patch installation (or uninstallation).

				int result = 0;
				// Validation leaves at most one of these three steps able to run, so result comes
				// from that step, or stays 0 if none ran.
				if (patchInstallFile != null)
				{
					result = PatchInstallation.InstallExternalPatch(patchInstallFile, targetPath, optQuiet, logFile);
				}
				if (optInstall)
				{
					result = PatchInstallation.Install(targetPath, optQuiet, logFile);
				}
				if (optUninstall)
				{
					KillPleaseWaitDialog();
					result = PatchInstallation.Uninstall(targetPath, optQuiet, logFile);
				}

				// Patch information.

				if (listDetails)
				{
					// Listings run after any installation and don't change the returned code.
					KillPleaseWaitDialog();
					PatchInfo.ListDetails(optQuiet, logFile);
				}
				if (listProducts)
				{
					KillPleaseWaitDialog();
					PatchInfo.ListProducts(optQuiet, logFile);
				}
				if (listFiles)
				{
					KillPleaseWaitDialog();
					PatchInfo.ListFiles(optQuiet, logFile);
				}

				return result;
			}
			catch (Exception ex)
			{
				// Failure is the default. It becomes LogFailure if writing the log throws, and a
				// Win32Exception replaces either with its native error code.
				int exitCode = (int)ReturnValues.Failure;

				try
				{
					LogPatchExecException(ex);
				}
				catch(Exception)
				{
					exitCode = (int)ReturnValues.LogFailure;
				}
				
				Win32Exception nativeEx = ex as Win32Exception;

				if (nativeEx != null)
					exitCode = nativeEx.NativeErrorCode;

				KillPleaseWaitDialog();

				return exitCode;
			}
		}

		/// <summary>
		/// Tells the launching program we've finished our initialization.
		/// </summary>
		private static void SignalLaunchComplete()
		{
			// Signals the event that the launching process waits on. The results are ignored, so a
			// missing event does not stop the run.
			IntPtr evt = OpenEvent(EVENT_MODIFY_STATE, false, "ShadowLaunchEvent");
			SetEvent(evt);
			CloseHandle(evt);
		}

		// Gets the stream for a manifest resource.
		public static Stream GetResourceStream(string name)
		{
			// Looks in the entry assembly, not necessarily the one that declares PatchExec, and
			// returns null when no resource has this name.
			if (name == null)
				throw new ArgumentNullException("name");

			return Assembly.GetEntryAssembly().GetManifestResourceStream(name);
		}

		// Gets a stream resource from a cab that should be embedded into the
		// assembly manifest.  Reads the entire cabinet into memory to extract
		// the desired resources and then returns a seekable memory stream.
		public static Stream GetCabbedResourceStream(string cabName, string name)
		{
			// A missing cabinet resource gives null rather than an exception; the using block
			// disposes the cabinet stream once Extract returns.
			Stream cabStream = GetResourceStream(cabName);
			if (cabStream == null)
				return null;

			using (cabStream) 
			{
				return Cabinet.Extract(cabStream, name);
			}
		}

		/// <summary>
		/// Appends one timestamped entry, with every line of the exception text indented by a tab.
		/// A null ex writes nothing, and file errors go back to the caller.
		/// </summary>
		public static void LogPatchExecException(Exception ex)
		{
			if (ex != null)
			{
				using (StreamWriter errorLogWriter = File.AppendText(Path.Combine(Path.GetTempPath(), LogFileName)))
				{
					StringBuilder exceptionLog = new StringBuilder();
					exceptionLog.AppendFormat("[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, "PatchExec: Unhandled Exception");
					exceptionLog.Append(Environment.NewLine);
					exceptionLog.Append("\t" + ex.ToString().Replace(Environment.NewLine, Environment.NewLine + "\t"));
					errorLogWriter.WriteLine(exceptionLog.ToString());
				}
			}
		}

		/// <summary>
		/// Created or appended in the user's temp folder.
		/// </summary>
		static readonly string LogFileName = "netfxsl.log";

		/// <summary>
		/// Main can also return Win32 native error codes and values passed through from
		/// PatchInstallation.
		/// </summary>
		private enum ReturnValues
		{
			Success = 0,
			Failure = -1,
			LogFailure = -2,
		}

		private PatchExec()
		{
		}

		public static ResourceManager Resources;

		/// <summary>
		/// Loaded on first access and cached for the rest of the process. It tries the embedded
		/// manifest.dat first, then manifest.dat in the current directory, and otherwise uses an
		/// empty PatchManifest.
		/// </summary>
		public static PatchManifest Manifest
		{
			get
			{
				if (manifest == null)
				{
					Stream stream = GetResourceStream("manifest.dat");

					if (stream == null && File.Exists("manifest.dat"))
						stream = File.OpenRead("manifest.dat");

					if (stream != null)
					{
						using (stream)
						{
							BinaryFormatter formatter = new BinaryFormatter();
							manifest = (PatchManifest)formatter.Deserialize(stream);
						}
					}
					else
					{
						manifest = new PatchManifest();
					}
				}

				return manifest;
			}
		}

		private static PatchManifest manifest;
	}

	/// <summary>
	/// Reads the .resources file for the requested culture directly from the given assembly's
	/// manifest resources; if there is none, it falls back to the standard lookup. A new
	/// ResourceSet is built on every call.
	/// </summary>
	public class EmbeddedResourceManager : System.Resources.ResourceManager
	{
		private Assembly resourceAssembly;

		public EmbeddedResourceManager(string baseName, Assembly assembly) :
			base(baseName, assembly)
		{
			resourceAssembly = assembly;
		}

		protected override ResourceSet InternalGetResourceSet(CultureInfo culture,
			bool createIfNotExists, bool tryParents)
		{
			// For the invariant culture, GetResourceFileName gives the base name plus
			// ".resources", for example "PatchExec.resources".
			Stream stream =
				resourceAssembly.GetManifestResourceStream(
					GetResourceFileName(culture));

			if (stream == null)
			{
				return base.InternalGetResourceSet(culture, createIfNotExists,
					tryParents);
			}

			return new ResourceSet(stream);
		}
	}

	class PatchExtraction
	{
		private PatchExtraction()
		{
		}

		/// <summary>
		/// An empty path opens a Save dialog, a path that is an existing directory gets
		/// manifest.xml appended, and any other path is used as the file name. If manifest.xml is
		/// not embedded, SaveStream throws.
		/// </summary>
		public static void ExtractManifest(string extractPath)
		{
			if (extractPath == "")
			{
				SaveFileDialog dialog = new SaveFileDialog();
				dialog.FileName = "manifest.xml";
				dialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
				dialog.DefaultExt = "xml";
				dialog.Title = "Extract Manifest";
				if (dialog.ShowDialog() != DialogResult.OK)
					return;
				extractPath = dialog.FileName;
			}
			else if (Directory.Exists(extractPath))
			{
				extractPath = Path.Combine(extractPath, "manifest.xml");
			}

			using (Stream manifest = PatchExec.GetResourceStream("manifest.xml"))
			{
				SaveStream(manifest, extractPath);
			}
		}

		/// <summary>
		/// Builds a standalone .msp from embedded parts. Each enabled product's transform is added
		/// twice, as name and as "#name", taken from mst.cab. The patch cabinet goes into _Streams,
		/// and the summary info lists the products and transforms. Passing null targetProducts uses
		/// the manifest's list.
		/// </summary>
		public static void ExtractPatch(string extractPath, TargetProduct[] targetProducts)
		{
			PatchManifest manifest = PatchExec.Manifest;

			string extractName = "patch.msp";
			// The output file is named after PatchId when it is set, for example "KB1.msp", and
			// "patch.msp" otherwise.
			if (manifest.PatchId != null)
			{
				extractName = manifest.PatchId + ".msp";
			}

			if (extractPath == "")
			{
				SaveFileDialog dialog = new SaveFileDialog();
				dialog.FileName = extractName;
				dialog.Filter = "Windows Installer Patches (*.msp)|*.msp|All files (*.*)|*.*";
				dialog.DefaultExt = "msp";
				dialog.Title = PatchExec.Resources.GetString("ExtractPatch");
				if (dialog.ShowDialog() != DialogResult.OK)
					return;
				extractPath = dialog.FileName;
			}
			else if (Directory.Exists(extractPath))
			{
				extractPath = Path.Combine(extractPath, extractName);
			}

			// Open flag that marks the database as a patch file.
			const int MsiOpenPatchFile = 32;

			// Creates a new database in direct mode, combined with the patch-file flag.
			using (Database database = Installer.OpenDatabase(
				extractPath, (DatabaseOpenMode)((int)DatabaseOpenMode.CreateDirect | MsiOpenPatchFile)))
			{
				ArrayList recognizedProducts = new ArrayList();
				ArrayList recognizedTransforms = new ArrayList();

				if (targetProducts == null)
					targetProducts = manifest.TargetProducts;

				foreach (TargetProduct product in targetProducts)
				{
					// Compared against bool.TrueString ("True") exactly, so only that exact
					// spelling disables a product.
					if (product.Disabled == bool.TrueString)
						continue;

					// Product codes are de-duplicated for the Template property, but transform
					// names are not.
					if (!recognizedProducts.Contains(product.ProductCode))
						recognizedProducts.Add(product.ProductCode);

					string patchTransformName = "#" + product.Transform;
					recognizedTransforms.Add(product.Transform);
					recognizedTransforms.Add(patchTransformName);

					AddStream(database, "_Storages", product.Transform, product.Transform, "mst.cab");
					AddStream(database, "_Storages", patchTransformName, patchTransformName, "mst.cab");
				}

				AddStream(database, "_Streams", manifest.PatchCabName, "file.cab", null);

				SummaryInfo sumInfo = database.SummaryInformation(4);
				try
				{
					// The patch GUID is followed directly by every replaced patch GUID, with no
					// separator.
					sumInfo.RevisionNumber = string.Format("{0}{1}", manifest.PatchGuid, string.Join("", manifest.ReplacedPatchGuids));
					sumInfo.Template = string.Join(";", (string[])recognizedProducts.ToArray(typeof(string)));
					// Every transform name gets a ':' prefix. For transforms "A" and "#A" this
					// gives ":A;:#A"; an empty list gives "".
					sumInfo.LastSavedBy = (recognizedTransforms.Count == 0 ? "" : ":") + string.Join(";:", (string[])recognizedTransforms.ToArray(typeof(string)));
					sumInfo.WordCount = 3;
					sumInfo.Persist();
				}
				finally
				{
					sumInfo.Dispose();
				}
				// Commits only after the summary info is persisted; the using block then closes
				// the database.
				database.Commit();
			}
		}

		internal static void AddStream(Database db, string tableName, string streamName,
			string resourceName, string resourceCab)
		{
			// Field 1 is the row Name and field 2 is the binary Data, which fill the two
			// parameters of the INSERT query.
			using (Record record = new Record(2))
			{
				// Reads the named entry from the embedded cabinet when resourceCab is given, and
				// otherwise the embedded resource itself.
				Stream stream = resourceCab != null ?
					PatchExec.GetCabbedResourceStream(resourceCab, resourceName) :
					PatchExec.GetResourceStream(resourceName);

				if (stream == null)
					throw new FileNotFoundException("Could not find resource stream: " + resourceName);

				using (stream)
				{
					record[1] = streamName;
					record[2] = stream;
					db.Execute(string.Format("INSERT INTO `{0}` (`Name`, `Data`) VALUES (?, ?)", tableName), record);
				}
			}
		}

		internal static void RemoveStream(Database db, string tableName, string streamName)
		{
			// Deletes the row in _Streams or _Storages with the given name.
			db.Execute(string.Format("DELETE FROM `{0}` WHERE `Name` = ?", tableName), new object[] { streamName });
		}

		public static void ExtractFiles(string extractPath, string logfile)
		{
			MessageBox.Show(null, "Files extraction not yet implemented.", "Error"
				, MessageBoxButtons.OK
				, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Extracts a stream to a file.
		/// </summary>
		/// <param name="stream">The stream to extract.</param>
		/// <param name="file">The file path to extract to.</param>
		public static void SaveStream(Stream stream, string file)
		{
			// File.Create overwrites an existing file. MemoryStream.WriteTo copies the whole
			// buffer whatever its Position; other streams are copied from their current position
			// in 16KB chunks until Read returns 0.
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (file == null)
				throw new ArgumentNullException("file");

			using (FileStream outStream = File.Create(file))
			{
				// Seek and WriteTo are faster for MemoryStreams.
				if (stream is MemoryStream)
				{
					((MemoryStream)stream).WriteTo(outStream);
				}
				else
				{
					byte[] buffer = new byte[16 * 1024]; // 16KB should be a good size for memory efficiency vs. speed.
					int read;
					while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
						outStream.Write(buffer, 0, read);
				}
			}
		}
	}

	/// <summary>
	/// Appends plain-text reports about the patch to the log file, each entry followed by a blank
	/// line, in the encoding the file already uses.
	/// </summary>
	class PatchInfo
	{
		private PatchInfo()
		{
		}

		/// <summary>
		/// Writes the title, the optional KB line, the id and GUID on one line, and an
		/// "uninstallable" line when that flag is set.
		/// </summary>
		public static void ListDetails(bool quiet, string logfile)
		{
			Encoding logEncoding = GetLogEncoding(logfile);

			using (TextWriter writer = new StreamWriter(new FileStream(logfile, FileMode.Append), logEncoding))
			{
				PatchManifest manifest = PatchExec.Manifest;
				writer.WriteLine(manifest.PatchTitle);
				if (manifest.KbArticle != null)
					writer.WriteLine(manifest.KbArticle);
				writer.WriteLine("{0}  {1}", manifest.PatchId, manifest.PatchGuid);
				if (manifest.Uninstallable)
					writer.WriteLine("uninstallable");
				writer.WriteLine();
			}
		}

		/// <summary>
		/// Every target product gets its code, name and the optional target version and language.
		/// Installed version, language and location are added only when the product is registered
		/// and has an InstallLocation.
		/// </summary>
		public static void ListProducts(bool quiet, string logfile)
		{
			Encoding logEncoding = GetLogEncoding(logfile);

			using (TextWriter writer = new StreamWriter(new FileStream(logfile, FileMode.Append), logEncoding))
			{
				PatchManifest manifest = PatchExec.Manifest;

				string[] instProds = Installer.Products;

				foreach (TargetProduct prod in manifest.TargetProducts)
				{
					writer.WriteLine(prod.ProductCode);
					writer.WriteLine(prod.Name);
					if (prod.Version != null)
						writer.WriteLine("TargetVersions={0}", prod.Version);
					if (prod.Language != null)
						writer.WriteLine("TargetLanguages={0}", prod.Language);

					// Casting the array to IList gives Contains, which compares with ordinal
					// string equality.
					if (((IList)instProds).Contains(prod.ProductCode))
					{
						string path = Installer.ProductInfo(prod.ProductCode, Microsoft.WindowsInstaller.InstallProperty.InstallLocation);

						if (path != null)
						{
							string ver = Installer.ProductInfo(prod.ProductCode, Microsoft.WindowsInstaller.InstallProperty.VersionString);
							string lang = Installer.ProductInfo(prod.ProductCode, Microsoft.WindowsInstaller.InstallProperty.Language);

							writer.WriteLine("InstalledVersion={0}", ver);
							writer.WriteLine("InstalledLanguage={0}", lang);
							writer.WriteLine("InstalledLocation={0}", path);
						}
					}
					writer.WriteLine();
				}
			}
		}

		/// <summary>
		/// Each target file gets a line with its name, upgrade version and language, for example
		/// "a.dll  2.0 (lang)". Files with TargetVersions are marked as binary patches, with
		/// distinct versions and languages listed in first-seen order.
		/// </summary>
		public static void ListFiles(bool quiet, string logfile)
		{
			Encoding logEncoding = GetLogEncoding(logfile);

			using (TextWriter writer = new StreamWriter(new FileStream(logfile, FileMode.Append), logEncoding))
			{
				PatchManifest manifest = PatchExec.Manifest;

				foreach (TargetFile file in manifest.TargetFiles)
				{
					writer.WriteLine("{0}  {1}{2}", file.FileName, 
						(file.UpgradeVersion != null && file.UpgradeVersion.Version != null ?
						file.UpgradeVersion.Version : ""),
						(file.UpgradeVersion != null && file.UpgradeVersion.Language != null ?
						" (" + file.UpgradeVersion.Language + ")" : ""));

					if (file.TargetVersions != null)
					{
						writer.WriteLine("(binary patch)");
						ArrayList allVers = new ArrayList();
						ArrayList allLangs = new ArrayList();
						foreach (FileVersion fv in file.TargetVersions)
						{
							if (fv.Version != null && !allVers.Contains(fv.Version))
								allVers.Add(fv.Version);
							if (fv.Language != null && !allLangs.Contains(fv.Language))
								allLangs.Add(fv.Language);
						}
						if (allVers.Count > 0)
							writer.WriteLine("TargetVersions=" + string.Join(",", (string[])allVers.ToArray(typeof(string))));
						if (allLangs.Count > 0)
							writer.WriteLine("TargetLanguages=" + string.Join(",", (string[])allLangs.ToArray(typeof(string))));
					}

					if (file.Component != null)
					{
						// The installed path is known only when a client product has the component
						// installed locally.
						string path = GetInstalledComponentLocation(file.Component);

						if (path != null)
						{
							path = Path.Combine(path, file.FileName);

							writer.WriteLine("InstalledLocation={0}", path);

							if (file.UpgradeVersion != null && file.UpgradeVersion.Version != null)
							{
								string ver = Installer.FileVersion(path);
								// An empty version string, as Installer.FileVersion gives for a
								// file with no version, is not written.
								if (ver.Length > 0)
									writer.WriteLine("InstalledVersion={0}", ver);
							}

							if (file.UpgradeVersion != null && file.UpgradeVersion.Language != null)
							{
								string lang = Installer.FileLanguage(path);
								if (lang.Length > 0)
									writer.WriteLine("InstalledLanguage={0}", lang);
							}
						}
					}
					writer.WriteLine();
				}
			}
		}

		internal static string GetInstalledComponentLocation(string componentId)
		{
			// When several client products have the component installed locally, the last one
			// enumerated decides the path.
			string compPath = null;
			foreach (string prodId in Installer.ComponentClients(componentId))
			{
				InstallState state = Installer.ComponentState(prodId, componentId);

				if (state == InstallState.Local)
				{
					compPath = Installer.ComponentPath(prodId, componentId);
				}
			}

			// Paths that start with '0' or already end with a backslash are returned unchanged.
			// Others are cut after their last backslash, so "C:\App\bin\tool.exe" becomes
			// "C:\App\bin\".
			if (compPath != null && !compPath.StartsWith("0") && !compPath.EndsWith("\\"))
			{
				int lastSlash = compPath.LastIndexOf('\\') + 1;
				compPath = compPath.Substring(0, lastSlash);
			}

			return compPath;
		}

		/// <summary>
		/// Reading one line makes StreamReader detect the byte-order mark, so appended text keeps
		/// the file's existing encoding. A missing or unreadable file gives UTF-8.
		/// </summary>
		private static Encoding GetLogEncoding(string logfile)
		{
			if (File.Exists(logfile))
			{
				try
				{
					using (StreamReader reader = new StreamReader(logfile, true))
					{
						reader.ReadLine();

						return reader.CurrentEncoding;
					}
				}
				catch
				{
				}
			}

			return Encoding.UTF8;
		}
	}
}
