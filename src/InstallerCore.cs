/*
 * Installs, replaces and removes a plugin bundle folder under Autodesk\ApplicationPlugins, either
 * for the current user or for all users. Install checks rights, an existing machine copy and the
 * registered host products. It then extracts an embedded zip into a sibling staging folder and
 * swaps it in by renaming any previous bundle aside, moving staging into place and deleting the
 * old copy. Uninstall renames the bundle to a sibling folder and deletes that. Any folder that
 * cannot be deleted has its manifest renamed so it stops loading, and every run first clears such
 * sibling folders. All-users runs also maintain an HKLM key and remove per-user copies from every
 * profile.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PvSolveSetup;

/// <summary>
/// Both callbacks are optional: a null log or progress callback is replaced by an empty delegate,
/// so every call site can invoke them without checks.
/// </summary>
internal sealed class InstallerCore(InstallScope scope, Action<string>? log, Action<int>? progress = null)
{
	/// <summary>
	/// The year appears only in messages; the actual host check compares MinSupportedRelease with
	/// the version parsed from the registry release key, so "R26.0" passes and "R25.1" does not.
	/// </summary>
	internal const string MinSupportedYear = "2027";
	internal static readonly Version MinSupportedRelease = new(26, 0);
	private const string RegistryKeyRoot = @"SOFTWARE\PV Solve";

	/// <summary>
	/// Log lines and the final result message all flow through this callback; Ok and Fail add their
	/// message to it as well.
	/// </summary>
	private readonly Action<string> _log = log ?? delegate { };
	private readonly Action<int> _progress = progress ?? delegate { };
	/// <summary>
	/// These suffixes are appended to a bundle path to form sibling folders; CleanUpLeftovers
	/// deletes all three before Install or Uninstall touches the bundle.
	/// </summary>
	private const string StagingSuffix = ".installing";
	private const string OldSuffix = ".old";
	private const string RemovingSuffix = ".removing";
	// ApplicationPlugins loads every subfolder carrying this manifest, even with a
	// .disabled folder name, so a per-user copy that cannot be removed (in use) is
	// disabled by renaming its manifest instead.
	private const string ManifestFileName = "PackageContents.xml";
	/// <summary>
	/// TryDisableBundle moves the manifest to this name; an existing file of this name is deleted
	/// first so the move does not collide.
	/// </summary>
	private const string DisabledManifestFileName = "PackageContents.xml.disabled-by-pvsolve-setup";

	public InstallScope Scope { get; } = scope;
	public string Flavor { get; } = ReadAssemblyMetadata("SetupFlavor", "Civil");
	public string BundleFolderName { get; } = ReadAssemblyMetadata("BundleFolderName", "PVSolve.Civil.bundle");
	/// <summary>
	/// A property initializer cannot use the instance's Flavor property, so the SetupFlavor
	/// metadata is read a second time to pick the fallback name.
	/// </summary>
	public string HostDisplayName { get; } = ReadAssemblyMetadata("HostDisplayName",
		IsAutoCadFlavor(ReadAssemblyMetadata("SetupFlavor", "Civil"))
			? "AutoCAD"
			: "Civil 3D");

	/// <summary>
	/// Every install, uninstall and leftover step works on this path, so Scope alone decides
	/// whether Program Files or the roaming AppData folder is touched.
	/// </summary>
	public string TargetDir => Scope == InstallScope.AllUsers ? MachineBundleDir : UserBundleDir;
	public string MachineBundleDir => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
		"Autodesk", "ApplicationPlugins", BundleFolderName);
	public string UserBundleDir => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"Autodesk", "ApplicationPlugins", BundleFolderName);

	/// <summary>
	/// Only the folder's presence counts; a bundle that was disabled by renaming its manifest still
	/// reports as installed.
	/// </summary>
	public bool IsInstalled => Directory.Exists(TargetDir);
	public bool MachineCopyExists => Directory.Exists(MachineBundleDir);

	public static string DisplayVersion
	{
		get
		{
			var asm = Assembly.GetExecutingAssembly();
			var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
			if (!string.IsNullOrWhiteSpace(informational))
			{
				var plus = informational.IndexOf('+');
				return plus < 0 ? informational : informational[..plus];
			}
			var version = asm.GetName().Version;
			return version is null ? "unknown" : $"{version.Major}.{version.Minor}.{version.Build}";
		}
	}

	/// <summary>
	/// Checks the current process token, so an unelevated process run by an administrator account
	/// can return false.
	/// </summary>
	public static bool IsElevated()
	{
		using var identity = WindowsIdentity.GetCurrent();
		return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
	}

	/// <summary>
	/// The steps run in a fixed order: preconditions, extraction into staging, swap, then registry
	/// and per-user cleanup. Each early failure returns before the target folder is changed.
	/// </summary>
	public InstallResult Install(bool skipHostCheck)
	{
		_log($"PV Solve {DisplayVersion} setup ({Flavor}), scope={Scope}, user={Environment.UserDomainName}\\{Environment.UserName}");

		if (Scope == InstallScope.AllUsers && !IsElevated())
			return Fail(ExitCodes.ElevationRequired, "Installing for all users requires administrator rights.");

		// A per-user install is refused while the machine copy exists, since an all-users install
		// removes per-user copies anyway.
		if (Scope == InstallScope.CurrentUser && MachineCopyExists)
			return Fail(ExitCodes.ManagedCopyExists, $"PV Solve is already installed for all users on this computer ({MachineBundleDir}), " +
				"usually by your IT department. A separate per-user installation is not needed.");

		if (!skipHostCheck)
		{
			var hosts = FindHostInstalls(Flavor);
			foreach (var host in hosts)
				_log($"Found {host.ProductName} (R{host.Release}) at {host.Location}");
			// At least one found host must be release 26.0 or later; when the registry lookup
			// fails, the list is empty and this check fails.
			if (!hosts.Any(h => h.Release >= MinSupportedRelease))
				return Fail(ExitCodes.Failure, $"No supported {HostDisplayName} installation found. " +
					$"PV Solve requires {HostDisplayName} {MinSupportedYear} or later. " +
					"Use /SKIPHOSTCHECK to install anyway.");
		}
		else _log("Host check skipped (/SKIPHOSTCHECK).");

		using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("PVSolve.bundle.zip");
		if (payload is null)
			return Fail(ExitCodes.Failure, "Embedded bundle not found. The installer was not built correctly.");

		// Directory.Move fails when the destination already exists, so stale staging, old or
		// removing folders from an earlier run must go before they are reused.
		CleanUpLeftovers(TargetDir);

		var staging = TargetDir + StagingSuffix;
		var oldDir = TargetDir + OldSuffix;
		try
		{
			Directory.CreateDirectory(staging);
			_progress(10);
			_log("Extracting bundle...");

			using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
			{
				// Entries with an empty Name are directory entries and are skipped; the folders
				// they stand for are created from each file's path instead.
				var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
				// The trailing separator keeps a sibling such as "X.installing2" from passing the
				// prefix test below.
				var stagingFull = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
				var done = 0;
				foreach (var entry in entries)
				{
					// An entry name that resolves outside staging, for example through "..",
					// throws InvalidDataException; the catch below then deletes staging and fails
					// the install.
					var dest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
					if (!dest.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException("Bundle entry escapes the install folder: " + entry.FullName);
					Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
					entry.ExtractToFile(dest, overwrite: true);
					done++;
					// Extraction fills the range 10 to 80: with 4 entries, the first gives 10 +
					// (int)17.5 = 27 and the last gives 80.
					_progress(10 + (int)(70.0 * done / entries.Count));
				}
				_log($"Extracted {done} files.");
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			TryDeleteDirectory(staging);
			return Fail(ExitCodes.Failure, "Installation failed: " + ex.Message);
		}

		// staging folder is fully populated; swap it into place
		var replacePrevious = Directory.Exists(TargetDir);
		if (replacePrevious && !TryMoveBundleDirectory(TargetDir, oldDir, out var bundleMoveError))
		{
			// old bundle is in use; remove only the staging copy, the current bundle stays untouched
			TryDeleteDirectory(staging);
			return Fail(ExitCodes.Busy, $"The previous PV Solve installation is in use ({bundleMoveError}). " +
				$"Close {HostDisplayName} and any File Explorer window showing {TargetDir}, then try again.");
		}

		// If staging cannot take the target name, the previous bundle is moved back from oldDir;
		// the result of that restore is not checked.
		if (!TryMoveDirectory(staging, TargetDir, out var moveError))
		{
			if (replacePrevious) TryMoveDirectory(oldDir, TargetDir, out _);
			TryDeleteDirectory(staging);
			return Fail(ExitCodes.Failure, "Installation failed: " + moveError);
		}

		_progress(85);
		_log("Installed to " + TargetDir);

		// A failed delete has already disabled the manifest inside oldDir, and CleanUpLeftovers
		// deletes oldDir on the next run.
		if (replacePrevious && !TryDeleteDirectory(oldDir))
			_log("Note: some files of the previous version are still in use and remain in " + oldDir +
				". They are not loaded and are removed by the next setup run.");

		// Registration and per-user removal run only after the new bundle is in place; their
		// failures are logged but do not fail the install.
		if (Scope == InstallScope.AllUsers)
		{
			WriteMachineRegistration();
			RemovePerUserCopies();
		}

		_progress(100);
		return Ok("PV Solve " + DisplayVersion + " installed successfully.");
	}

	public InstallResult Uninstall()
	{
		_log($"PV Solve {DisplayVersion} uninstall ({Flavor}), scope={Scope}, user={Environment.UserDomainName}\\{Environment.UserName}");

		if (Scope == InstallScope.AllUsers && !IsElevated())
			return Fail(ExitCodes.ElevationRequired, "Removing the all-users installation requires administrator rights.");

		// Leftovers are cleared first so the rename to the removing folder below does not hit an
		// existing destination.
		CleanUpLeftovers(TargetDir);

		if (!Directory.Exists(TargetDir))
		{
			// self-heal a stale registration key even if the bundle is already gone
			if (Scope == InstallScope.AllUsers) DeleteMachineRegistration();
			return Ok("PV Solve is not installed in " + TargetDir + ". Nothing to remove.");
		}

		// rename first so a bundle in use stays whole under its name, then delete the renamed
		// folder; a failed delete disables what is left
		var removing = TargetDir + RemovingSuffix;
		// Renaming fails while files are locked, even after the retries and the Explorer moves;
		// the bundle then stays whole and loadable, and Busy is returned.
		if (!TryMoveBundleDirectory(TargetDir, removing, out var moveError))
			return Fail(ExitCodes.Busy, $"PV Solve is in use ({moveError}). " +
				$"Close {HostDisplayName} and any File Explorer window showing {TargetDir}, then try again.");

		if (!TryDeleteDirectory(removing))
			_log("Note: some files are still in use and remain in " + removing +
				". They are not loaded and are removed by the next setup run.");

		if (Scope == InstallScope.AllUsers) DeleteMachineRegistration();

		_progress(100);
		return Ok("PV Solve has been removed from " + TargetDir + ".");
	}

	/// <summary>
	/// Walks HKLM\SOFTWARE\Autodesk\AutoCAD\R*\ACAD-* in the 64-bit view and keeps only entries
	/// whose install folder holds the expected binaries. Access errors end the walk and return what
	/// was found so far.
	/// </summary>
	public static List<HostInstall> FindHostInstalls(string setupFlavor)
	{
		var found = new List<HostInstall>();
		// an AutoCAD-flavor setup must never light up a Civil 3D install
		var isAutoCad = IsAutoCadFlavor(setupFlavor);
		try
		{
			using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var autocad = baseKey.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD");
			if (autocad is null) return found;
			foreach (var releaseName in autocad.GetSubKeyNames())
			{
				// Version.TryParse needs at least two parts, so "R26.0" parses but a key named
				// "R26" is skipped.
				if (releaseName.Length < 2 || releaseName[0] != 'R' || !Version.TryParse(releaseName[1..], out var release))
					continue;
				using var releaseKey = autocad.OpenSubKey(releaseName);
				if (releaseKey is null) continue;
				foreach (var hostName in releaseKey.GetSubKeyNames())
				{
					if (!hostName.StartsWith("ACAD-", StringComparison.OrdinalIgnoreCase)) continue;
					using var hostKey = releaseKey.OpenSubKey(hostName);
					var productName = hostKey?.GetValue("ProductName") as string;
					var location = hostKey?.GetValue("AcadLocation") as string;
					if (string.IsNullOrWhiteSpace(productName) || string.IsNullOrWhiteSpace(location)) continue;
					// Registry entries whose acad.exe is no longer on disk are ignored.
					if (!File.Exists(Path.Combine(location, "acad.exe"))) continue;
					var civilSdkPresent = File.Exists(Path.Combine(location, "C3D", "AeccDbMgd.dll"));
					// An AutoCAD setup needs a plain AutoCAD product with accoremgd.dll; any other
					// flavor needs the Civil 3D managed SDK under C3D.
					if (isAutoCad
						? !IsPlainAutoCad(productName) || !File.Exists(Path.Combine(location, "accoremgd.dll"))
						: !civilSdkPresent)
						continue;
					// The year comes from the product name, so "AutoCAD 2027" gives "2027";
					// without a year, the release key name such as "R26.0" is used.
					var m = Regex.Match(productName, @"\b(20\d{2})\b");
					found.Add(new HostInstall(productName, m.Success ? m.Groups[1].Value : releaseName, release, location));
				}
			}
		}
		catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
		return found;
	}

	/// <summary>Plain AutoCAD only, not AutoCAD LT.</summary>
	private static bool IsPlainAutoCad(string productName)
		=> productName.StartsWith("AutoCAD ", StringComparison.OrdinalIgnoreCase)
			&& !productName.StartsWith("AutoCAD LT", StringComparison.OrdinalIgnoreCase);

	internal static bool IsAutoCadFlavor(string setupFlavor)
		=> string.Equals(setupFlavor, "AutoCAD", StringComparison.OrdinalIgnoreCase);

	/// <summary>Registration is best-effort bookkeeping; the bundle folder stays the source of truth.</summary>
	private void WriteMachineRegistration()
	{
		try
		{
			// The 64-bit view makes the key land in the same hive regardless of the process
			// bitness, matching DeleteMachineRegistration.
			using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var key = baseKey.CreateSubKey(RegistryKeyRoot + @"\" + Flavor);
			key.SetValue("Version", DisplayVersion);
			key.SetValue("InstallLocation", TargetDir);
			key.SetValue("InstallScope", "AllUsers");
			_log($@"Registered HKLM\{RegistryKeyRoot}\{Flavor} Version={DisplayVersion}");
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
		{
			_log("WARNING: Could not write the registry version key: " + ex.Message);
		}
	}

	private void DeleteMachineRegistration()
	{
		try
		{
			using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			// Only this flavor's subkey is removed, for example PV Solve\Civil; a missing key is
			// not an error.
			baseKey.DeleteSubKeyTree(RegistryKeyRoot + @"\" + Flavor, throwOnMissingSubKey: false);
			// drop the product key too once the last flavor is gone
			using var productKey = baseKey.OpenSubKey(RegistryKeyRoot, writable: true);
			// The shared product key is deleted only when no other flavor subkey and no value
			// remains under it.
			if (productKey is not null && productKey.SubKeyCount == 0 && productKey.ValueCount == 0)
			{
				productKey.Close();
				baseKey.DeleteSubKey(RegistryKeyRoot, throwOnMissingSubKey: false);
			}
			_log($@"Removed HKLM\{RegistryKeyRoot}\{Flavor}");
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
		{
			_log("WARNING: Could not remove the registry version key: " + ex.Message);
		}
	}

	/// <summary>An all-users install supersedes per-user copies; remove the copy in every user profile.</summary>
	private void RemovePerUserCopies()
	{
		foreach (var profileDir in EnumerateUserProfileDirs())
		{
			// The roaming path is built from the profile folder, because Environment's
			// ApplicationData would only give the elevated user's own folder.
			var userCopy = Path.Combine(profileDir, "AppData", "Roaming", "Autodesk", "ApplicationPlugins", BundleFolderName);
			CleanUpLeftovers(userCopy);
			if (!Directory.Exists(userCopy)) continue;
			var removing = userCopy + RemovingSuffix;
			// There are three outcomes. A locked copy that cannot be renamed only has its manifest
			// disabled. A renamed copy is deleted. A partly deleted copy is left disabled under
			// the removing name.
			if (!TryMoveBundleDirectory(userCopy, removing, out var moveError))
			{
				if (TryDisableBundle(userCopy, out var disableError))
					_log($"Disabled per-user copy {userCopy}: it is in use ({moveError}), so its files are " +
						"removed by the next all-users installation. It no longer loads.");
				else
					_log($"WARNING: Per-user copy {userCopy} is in use and was not removed ({moveError}; {disableError}). " +
						"It will be removed by the next all-users installation.");
			}
			else if (TryDeleteDirectory(removing))
				_log("Removed per-user copy " + userCopy);
			else
				_log($"Disabled per-user copy {userCopy}; some files were in use and remain in {removing}.");
		}
	}

	private static IEnumerable<string> EnumerateUserProfileDirs()
	{
		var dirs = new List<string>();
		try
		{
			using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var profileList = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
			if (profileList is null) return dirs;
			// S-1-5-21-* keys are user profiles; S-1-5-18/19/20 (System, services) are skipped
			foreach (var sid in profileList.GetSubKeyNames())
			{
				// Only S-1-5-21 SIDs are kept; as the note above says, the well-known system and
				// service profiles are skipped.
				if (!sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)) continue;
				using var profileKey = profileList.OpenSubKey(sid);
				var imagePath = profileKey?.GetValue("ProfileImagePath") as string;
				if (string.IsNullOrWhiteSpace(imagePath)) continue;
				// ProfileImagePath can hold environment variables such as %SystemDrive%, which
				// must be expanded before the existence check.
				imagePath = Environment.ExpandEnvironmentVariables(imagePath);
				if (Directory.Exists(imagePath)) dirs.Add(imagePath);
			}
		}
		catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
		{
			// profile enumeration unavailable; nothing more to do
		}
		return dirs;
	}

	private void CleanUpLeftovers(string bundleDir)
	{
		// Each leftover that cannot be deleted keeps its files, but TryDeleteDirectory has already
		// disabled its manifest.
		foreach (var suffix in new[] { StagingSuffix, OldSuffix, RemovingSuffix })
		{
			var path = bundleDir + suffix;
			if (!Directory.Exists(path)) continue;
			_log(TryDeleteDirectory(path) ? "Removed leftover folder " + path
				: "Note: leftover folder " + path + " is still in use and was kept.");
		}
	}

	/// <summary>Hide a bundle ApplicationPlugins would still load by renaming its manifest.</summary>
	private static bool TryDisableBundle(string bundleDir, out string? error)
	{
		try
		{
			var manifest = Path.Combine(bundleDir, ManifestFileName);
			var disabled = Path.Combine(bundleDir, DisabledManifestFileName);
			// A folder without a manifest is treated as already disabled and reports success.
			if (!File.Exists(manifest)) { error = null; return true; }
			if (File.Exists(disabled)) File.Delete(disabled);
			File.Move(manifest, disabled);
			error = null;
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			error = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Move a bundle folder aside so the next write can proceed. If the move fails because the folder is
	/// held open, File Explorer windows showing it are moved out first and the move is retried for a few seconds.
	/// </summary>
	private bool TryMoveBundleDirectory(string from, string to, out string? error)
	{
		if (TryMoveDirectory(from, to, out error)) return true;
		var moved = MoveExplorerWindowsOutOf(from);
		if (moved > 0) _log($"Moved {moved} File Explorer window(s) out of {from}.");
		for (var attempt = 0; attempt < 5; attempt++)
		{
			Thread.Sleep(1000);
			if (TryMoveDirectory(from, to, out error)) return true;
		}
		return false;
	}

	/// <summary>
	/// File Explorer instances whose shell folder is the bundle itself or below it get navigated to the
	/// parent folder. The shell is reached through COM on a small STA thread. Returns how many windows were moved.
	/// </summary>
	private static int MoveExplorerWindowsOutOf(string dir)
	{
		// The trailing separator is trimmed so root matches the shell's folder paths exactly, and
		// parent is where matching windows are sent.
		var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
		var parent = Path.GetDirectoryName(root);
		var moved = 0;
		// The shell COM object is used from a separate STA thread; moved is written there and read
		// only after Join.
		var thread = new Thread(() =>
		{
			try
			{
				var shellType = Type.GetTypeFromProgID("Shell.Application");
				if (shellType is null || parent is null) return;
				dynamic shell = Activator.CreateInstance(shellType)!;
				foreach (dynamic window in shell.Windows())
				{
					try
					{
						string? docPath = window?.Document?.Folder?.Self?.Path;
						if (string.IsNullOrEmpty(docPath)) continue;
						// A window matches when it shows the folder itself or a path below it plus
						// a separator, so a sibling such as "X.bundle2" is left alone.
						if (!string.Equals(docPath, root, StringComparison.OrdinalIgnoreCase)
							&& !docPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
							continue;
						window.Navigate2(parent);
						moved++;
					}
					catch { } // best-effort per window
				}
			}
			catch { } // shell automation unavailable; nothing to do
		});
		thread.SetApartmentState(ApartmentState.STA);
		thread.IsBackground = true;
		thread.Start();
		// If the shell does not answer within five seconds, zero is returned even if some windows
		// were already moved.
		if (!thread.Join(5000)) return 0; // do not block setup on a hung shell
		if (moved > 0) Thread.Sleep(500); // let Explorer release its file handles
		return moved;
	}

	private static bool TryMoveDirectory(string from, string to, out string? error)
	{
		try
		{
			// Directory.Move throws if the destination exists, which is why callers clear leftover
			// siblings before moving.
			Directory.Move(from, to);
			error = null;
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			error = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// A missing folder counts as deleted. Otherwise all files are made normal first so read-only
	/// files do not block the recursive delete.
	/// </summary>
	private static bool TryDeleteDirectory(string dir)
	{
		try
		{
			if (!Directory.Exists(dir)) return true;
			// bundle files can carry read-only attributes depending on how they were packaged
			foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
				File.SetAttributes(file, FileAttributes.Normal);
			Directory.Delete(dir, recursive: true);
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// What is left still loads while it holds the manifest, so the manifest is renamed.
			TryDisableBundle(dir, out _);
			return false;
		}
	}

	/// <summary>
	/// Ok and Fail log the same message they return, so the log and the InstallResult always agree.
	/// </summary>
	private InstallResult Ok(string message)
	{
		_log(message);
		return new InstallResult(ExitCodes.Success, message);
	}

	private InstallResult Fail(int exitCode, string message)
	{
		_log($"ERROR ({exitCode}): {message}");
		return new InstallResult(exitCode, message);
	}

	/// <summary>
	/// Keys match case-insensitively and the first non-blank value wins; a blank value falls
	/// through to later attributes and then to the fallback.
	/// </summary>
	internal static string ReadAssemblyMetadata(string key, string fallback)
	{
		foreach (var attr in Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
			if (string.Equals(attr.Key, key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(attr.Value))
				return attr.Value;
		return fallback;
	}
}
