/*
 * Finds, registers, moves and removes a game client install on Windows, and keeps its shortcuts
 * and tool config files in step with it. The static constructor tries each configured registry
 * path, reads the install folder and four executable paths through Lookup, writes them back
 * normalized through Register, and stops at the first folder that exists, setting InstallPath and
 * the factory root. InstallPath is the shared state the rest reads: CombinePath resolves relative
 * executable and config paths against it, FindRunning matches processes under it, and the
 * Patch*Settings methods write login host, port and paths into files beneath it. Relocate copies
 * the tree on a background task, with _Interrupt and _Relocating coordinating the parallel
 * workers, and switches InstallPath only after the copy and the registry write succeed.
 */
#region References
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using TordaVan.Patch.Client;
using static TordaVan.Patch.Client.UserSettings;
using IWshRuntimeLibrary;
using File = System.IO.File;
#endregion

namespace TordaVan.Patch
{
	public static class Installer
	{
		/// <summary>
		/// Passed as the options argument of the MessageBox that CheckRunning shows; set once in
		/// the static constructor.
		/// </summary>
		public static MessageBoxOptions PromptOptions;

		/// <summary>
		/// Volatile because the parallel relocation workers poll _Interrupt, and Relocate reads
		/// _Relocating from other threads. _Relocating stops a second relocation from starting
		/// while one runs.
		/// </summary>
		private static volatile bool _Interrupt, _Relocating;

		/// <summary>
		/// Login host written into Login.cfg, the launcher XML, the Razor registry values, the
		/// ClassicUO settings and RazorArgs, always together with LoginPort.
		/// </summary>
		private static string LoginServer
        {
            get
            {
				return UserSettings.PatchSettings.TestCenter ? "203.0.113.10" : "203.0.113.10";
			}
        }

		/// <summary>
		/// The TestCenter setting selects port 2594; otherwise 2593.
		/// </summary>
		private static string LoginPort
		{
			get
			{
				return UserSettings.PatchSettings.TestCenter ? "2594" : "2593";
			}
		}

		public static bool Is64Bit { get; }

		public static string RegistryKey { get; }
		public static string InstallDirKey { get; }
		public static string UOExePathKey { get; }
		public static string ClassicUOExePathKey { get; }
		public static string SteamExePathKey { get; }
		public static string RazorExePathKey { get; }

		public static string InstallPath { get; private set; }
		public static string UOExePath { get; }
		public static string ClassicUOExePath { get; }
		public static string SteamExePath { get; }
		public static string RazorExePath { get; }

		/// <summary>
		/// Command line for the Razor shortcut, e.g. --nowelcome --server "host:2593", plus
		/// --uodata with the quoted install folder only when IsInstalled. It is read when
		/// GetStartMenuShortcuts builds its list, so a later change to InstallPath shows up only
		/// after that list is rebuilt.
		/// </summary>
		public static string RazorArgs
		{
			get
			{
				var args = "--nowelcome --server \"" + LoginServer + ":" + LoginPort + "\"";

				if (IsInstalled)
				{
					args += " --uodata \"" + InstallPath + "\"";
				}

				return args;
			}
		}

		/// <summary>
		/// True only when InstallPath is non-blank and names a directory that exists now; it checks
		/// the disk on every call and caches nothing.
		/// </summary>
		public static bool IsInstalled
		{
			get
			{
				if (string.IsNullOrWhiteSpace(InstallPath))
				{
					return false;
				}

				if (!Directory.Exists(InstallPath))
				{
					return false;
				}

				return true;
			}
		}

		public static bool Processing => _Relocating;

		/// <summary>
		/// Sets the flag only while a relocation is running, so a call at any other time stores
		/// false and has no effect. The returned value tells the caller whether an interrupt was
		/// actually requested.
		/// </summary>
		public static bool Interrupt()
		{
			return _Interrupt = Processing;
		}

		/// <summary>
		/// Normalized paths of every Environment.SpecialFolder, so they compare directly with
		/// normalized user input. Folders absent on this system give empty entries.
		/// </summary>
		private static readonly string[] _Specials;

		/// <summary>
		/// Runs once on first use of the class, so the registry search and the shortcut check
		/// happen before any member is read.
		/// </summary>
		static Installer()
		{
			PromptOptions = (MessageBoxOptions)0x00002000;

			// Each path goes through NormalizePath so IsSpecialFolder can match it with a plain
			// string comparison.
			_Specials = Enum.GetValues(typeof(Environment.SpecialFolder)).Cast<Environment.SpecialFolder>()
				.Select(Environment.GetFolderPath).Select(NormalizePath).ToArray();

			// An 8-byte pointer means a 64-bit process. Such a process reads the 32-bit registry
			// view through Wow6432Node, so both bitnesses use the same key.
			Is64Bit = IntPtr.Size == 8;

			// Each candidate overwrites RegistryKey. If none yields an existing folder,
			// RegistryKey keeps the last candidate, and Register and Unregister use that one.
			foreach (var regPath in Settings.RegistryPaths)
			{
				RegistryKey = (Is64Bit ? @"SOFTWARE\Wow6432Node\" : @"SOFTWARE\") + regPath;

				InstallDirKey = "InstallDir";
				UOExePathKey = "UOExePath";
				ClassicUOExePathKey = "ClassicUOExePath";
				SteamExePathKey = "SteamExePath";
				RazorExePathKey = "RazorExePath";

				Output.ToConsole("Install: Searching");

				// Lookup succeeds only if the values it read could be written back. A success
				// whose folder no longer exists does not end the loop, but InstallPath keeps that
				// value, and the next candidate's Lookup uses it as its default.
				if (Lookup(out var installDir, out var exePath, out var classicuoPath, out var steamPath, out var razorPath))
				{
					InstallPath = installDir;
					UOExePath = exePath;
					ClassicUOExePath = classicuoPath;
					SteamExePath = steamPath;
					RazorExePath = razorPath;

					if (IsInstalled)
					{
						Factory.RootDirectory = new DirectoryInfo(InstallPath);

						Output.ToConsole("Install: {0}", InstallPath);

						// Passing true recreates only the shortcut sets that are missing, rather
						// than rewriting them on every start.
						ValidateShortcuts(true);
						return;
					}
				}
			}

			Output.ToConsole("Install: None");
		}

		/// <summary>
		/// Resolves a path relative to the current InstallPath. Registry executable paths start
		/// with a separator, which NormalizePath trims, so they still join under the install
		/// folder.
		/// </summary>
		public static string CombinePath(string path)
		{
			return CombinePath(InstallPath, path);
		}

		/// <summary>
		/// Null or blank parts count as empty. Both parts are normalized first, so the second part
		/// has no leading separator and Path.Combine appends it instead of treating it as rooted.
		/// Example: ("D:\UO", "/Steam/Profiles") gives "D:\UO\Steam\Profiles".
		/// </summary>
		public static string CombinePath(string root, string path)
		{
			if (string.IsNullOrWhiteSpace(root))
			{
				root = string.Empty;
			}

			if (string.IsNullOrWhiteSpace(path))
			{
				path = string.Empty;
			}

			root = NormalizePath(root);
			path = NormalizePath(path);

			path = Path.Combine(root, path);

			return path;
		}

		/// <summary>
		/// Returns an empty string for null or blank input, otherwise a path with single separators
		/// and none at either end.
		/// </summary>
		public static string NormalizePath(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return string.Empty;
			}

			var d = Path.VolumeSeparatorChar;
			var s = Path.DirectorySeparatorChar;

			// Inserts a separator after a drive letter and colon when one is missing, so "C:Games"
			// becomes "C:\Games". "C:/Games" becomes "C:\/Games" here, and the next line collapses
			// that.
			path = Regex.Replace(path, @"(\w" + d + @")([^\\].*)", @"$1\$2");
			// Collapses any run of forward or back slashes into one platform separator, e.g.
			// "a//b\\c" becomes "a\b\c".
			path = Regex.Replace(path, @"[/\\]+", s.ToString());
			// Removes leading and trailing separators, so "D:\UO\" and "D:\UO" compare equal in
			// later checks.
			path = path.Trim(s);

			return path;
		}

		/// <summary>
		/// Collapses the separators in all five values. Each non-empty executable path also gets a
		/// leading separator and has its file name forced to the expected executable. Example:
		/// "Razor/Old.exe" becomes "\Razor\Old.exe" and then "\Razor\Razor.exe". A blank installDir
		/// leaves every value untouched.
		/// </summary>
		private static void FixPaths(ref string installDir, ref string exePath, ref string classicuoPath, ref string steamPath, ref string razorPath)
		{
			if (string.IsNullOrWhiteSpace(installDir))
			{
				return;
			}

			string s = Path.DirectorySeparatorChar.ToString();

			installDir = Regex.Replace(installDir, @"[/\\]+", s);

			if (!string.IsNullOrWhiteSpace(exePath))
			{
				exePath = Regex.Replace(exePath, @"[/\\]+", s);

				if (!exePath.StartsWith(s))
				{
					exePath = s + exePath;
				}

				if (!exePath.EndsWith("client.exe", StringComparison.OrdinalIgnoreCase))
				{
					exePath = exePath.Replace(Path.GetFileName(exePath), "client.exe");
				}
			}

			if (!string.IsNullOrWhiteSpace(classicuoPath))
			{
				classicuoPath = Regex.Replace(classicuoPath, @"[/\\]+", s);

				if (!classicuoPath.StartsWith(s))
				{
					classicuoPath = s + classicuoPath;
				}

				if (!classicuoPath.EndsWith("ClassicUO.exe", StringComparison.OrdinalIgnoreCase))
				{
					classicuoPath = classicuoPath.Replace(Path.GetFileName(classicuoPath), "ClassicUO.exe");
				}
			}

			if (!string.IsNullOrWhiteSpace(steamPath))
			{
				steamPath = Regex.Replace(steamPath, @"[/\\]+", s);

				if (!steamPath.StartsWith(s))
				{
					steamPath = s + steamPath;
				}

				if (!steamPath.EndsWith("UOS.exe", StringComparison.OrdinalIgnoreCase))
				{
					steamPath = steamPath.Replace(Path.GetFileName(steamPath), "UOS.exe");
				}
			}

			if (!string.IsNullOrWhiteSpace(razorPath))
			{
				razorPath = Regex.Replace(razorPath, @"[/\\]+", s);

				if (!razorPath.StartsWith(s))
				{
					razorPath = s + razorPath;
				}

				if (!razorPath.EndsWith("Razor.exe", StringComparison.OrdinalIgnoreCase))
				{
					razorPath = razorPath.Replace(Path.GetFileName(razorPath), "Razor.exe");
				}
			}
		}

		public static bool Uninstall()
		{
			// Processes are killed first so their files are not locked when the tree is deleted.
			KillRunning();

			try
			{
				DeleteTree(InstallPath);
			}
			catch
			{
				return false;
			}

			// Shortcut and registry cleanup are best effort; a failure in either still reports the
			// uninstall as done.
			try
			{
				DeleteShortcuts();
			}
			catch
			{
			}

			try
			{
				Unregister();
			}
			catch
			{
			}

			return true;
		}

		/// <summary>
		/// The callback runs on a continuation thread. It receives null when nothing was attempted
		/// (not installed, already relocating, or the same folder), false when the move failed and
		/// was rolled back, and true when it finished.
		/// </summary>
		public static void Relocate(string path, Action<bool?> callback)
		{
			Task.Factory.StartNew(() => InternalRelocate(path), TaskCreationOptions.LongRunning)
				.ContinueWith(t => callback(t.Result));
		}

		private static bool? InternalRelocate(string path)
		{
			if (!IsInstalled || _Relocating)
			{
				Output.ToConsole("Relocate: Failed");
				return null;
			}

			// The target may have the fixed install folder name appended, so the comparison on the
			// next line uses the final folder.
			ValidateInstallPath(ref path);

			if (path.Equals(InstallPath, StringComparison.OrdinalIgnoreCase))
			{
				Output.ToConsole("Relocate: Unchanged");
				return null;
			}

			return InternalRelocate(InstallPath, path);
		}

		/// <summary>
		/// Four phases shown on progress bar 1: create directories, copy files, register the new
		/// path, then clean up. dirs and files map each source path to its destination as it is
		/// attempted, so a failure can undo exactly what was started. Destinations come from
		/// replacing the old root text inside each source path.
		/// </summary>
		private static bool InternalRelocate(string old, string path)
		{
			_Relocating = true;

			var dirs = new ConcurrentDictionary<string, string>();
            var files = new ConcurrentDictionary<string, string>();

			try
			{
				// Both progress bars and the speed text are reset so counts from an earlier run do
				// not show.
				PatchClient.ClearSpeed();
				PatchClient.ResetProgress1();
				PatchClient.ResetProgress2();

				Output.ToConsole("Relocate: Source {0}", old);
                Output.ToConsole("Relocate: Target {0}", path);

                try
				{
					PatchClient.UpdateProgress1(1, 4);
					Output.ToConsole("Relocate: Structuring");

					var list = Directory.GetDirectories(old, "*", SearchOption.AllDirectories);
					var done = 0;

					// Workers stop early once _Interrupt is set. A failed create calls Interrupt,
					// which makes the other workers return and leaves done below list.Length.
					Parallel.ForEach(list, o =>
					{
						if (_Interrupt)
						{
							return;
						}

						Output.ToConsole("Relocate: {0}", o.Replace(old, string.Empty));

						// The mapping is stored before the create runs, so even a failed
						// destination is in dirs for the rollback.
						if (!CreateDirectory(o, dirs[o] = o.Replace(old, path)))
						{
							Interrupt();
							return;
						}

						// Interlocked keeps the shared counter exact across workers; e.g. the
						// third finished directory of 10 shows "3 / 10".
						var current = Interlocked.Increment(ref done);

						PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", current, list.Length);
						PatchClient.UpdateProgress2(current, list.Length);
					});

					Output.ToConsole("Relocate: Created ({0:#,0} director{1})", done, done == 1 ? "y" : "ies");

					PatchClient.ClearSpeed();
					PatchClient.FillProgress2();

					// A shortfall means the loop was interrupted or a create failed. The exception
					// jumps to the rollback below.
					if (done < list.Length)
					{
						throw new IOException("One or more directories could not be created");
					}

					PatchClient.UpdateProgress1(2, 4);
					Output.ToConsole("Relocate: Copying");

					// Files are copied only after every directory exists, so File.Copy never meets
					// a missing parent folder.
					list = Directory.GetFiles(old, "*", SearchOption.AllDirectories);
					done = 0;

					Parallel.ForEach(list, o =>
					{
						if (_Interrupt)
						{
							return;
						}

						Output.ToConsole("Relocate: {0}", o.Replace(old, string.Empty));

						if (!CopyFile(o, files[o] = o.Replace(old, path)))
						{
							Interrupt();
							return;
						}

						var current = Interlocked.Increment(ref done);

						PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", current, list.Length);
						PatchClient.UpdateProgress2(current, list.Length);
					});

					Output.ToConsole("Relocate: Copied ({0:#,0} file{1})", done, done == 1 ? string.Empty : "s");

					PatchClient.ClearSpeed();
					PatchClient.FillProgress2();

					if (done < list.Length)
					{
						throw new IOException("One or more files could not be copied.");
					}

					PatchClient.UpdateProgress1(3, 4);

					// The registry must point at the new folder before the old one is removed. A
					// failure here still rolls the copy back.
					if (!Register(path, "client.exe", @"ClassicUO\ClassicUO.exe", @"Steam\UOS.exe", @"Razor\Razor.exe"))
					{
						throw new InvalidOperationException("Could not register install paths.");
					}
				}
				catch (Exception x)
				{
					PatchClient.ClearSpeed();
					PatchClient.FillProgress2();

					Output.ToConsole("Relocate: Failed", x);

					// Rollback removes only what was created at the destination. The progress bar
					// fills and then counts down as entries are deleted.
					if (dirs.Count + files.Count > 0)
					{
						Output.ToConsole("Relocate: Cleaning");

						if (dirs.Count > 0)
						{
							var done = dirs.Count;

							PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", done, dirs.Count);
							PatchClient.FillProgress2();

							Parallel.ForEach(dirs, o =>
							{
								try
								{
									// A destination that is a prefix of its source is an ancestor
									// of the original, and deleting it would remove the source
									// too, so it is skipped.
									if (!o.Key.StartsWith(o.Value))
									{
										Directory.Delete(o.Value, true);
									}
								}
								catch
								{
								}

								PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", Interlocked.Decrement(ref done), dirs.Count);
								PatchClient.UpdateProgress2(done, dirs.Count);
							});

							PatchClient.ClearSpeed();
							PatchClient.ResetProgress2();
						}

						if (files.Count > 0)
						{
							var done = files.Count;

							PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", done, files.Count);
							PatchClient.FillProgress2();

							Parallel.ForEach(files, o =>
							{
								try
								{
									// Most of these files are already gone with their folders.
									// File.Delete does not throw for a missing file, and any other
									// error is swallowed.
									File.Delete(o.Value);
								}
								catch
								{
								}

								PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", Interlocked.Decrement(ref done), files.Count);
								PatchClient.UpdateProgress2(done, files.Count);
							});

							PatchClient.ClearSpeed();
							PatchClient.ResetProgress2();
						}

						Output.ToConsole("Relocate: Cleaned");
					}

					return false;
				}
				finally
				{
					// Runs on both success and failure, so phase 4 of 4 always shows before the
					// method returns or goes on to clean up.
					PatchClient.UpdateProgress1(4, 4);
				}

				// After a successful copy, the old tree is removed with the same count-down
				// display. Errors are swallowed because the new copy is already registered.
				try
				{
					if (dirs.Count + files.Count > 0)
					{
						Output.ToConsole("Relocate: Cleaning");

						if (dirs.Count > 0)
						{
							var done = dirs.Count;

							PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", done, dirs.Count);
							PatchClient.FillProgress2();

							Parallel.ForEach(dirs, o =>
							{
								try
								{
									// Skips any old directory whose new location lies inside it,
									// since deleting it would destroy the copy.
									if (!o.Value.StartsWith(o.Key))
									{
										Directory.Delete(o.Key, true);
									}
								}
								catch
								{
								}

								PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", Interlocked.Decrement(ref done), dirs.Count);
								PatchClient.UpdateProgress2(done, dirs.Count);
							});

							PatchClient.ClearSpeed();
							PatchClient.ResetProgress2();
						}

						if (files.Count > 0)
						{
							var done = files.Count;

							PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", done, files.Count);
							PatchClient.FillProgress2();

							Parallel.ForEach(files, o =>
							{
								try
								{
									File.Delete(o.Key);
								}
								catch
								{
								}

								PatchClient.UpdateSpeed("{0:#,0} / {1:#,0}", Interlocked.Decrement(ref done), files.Count);
								PatchClient.UpdateProgress2(done, files.Count);
							});

							PatchClient.ClearSpeed();
							PatchClient.ResetProgress2();
						}

						Output.ToConsole("Relocate: Cleaned");
					}
				}
				catch
				{
				}

				// Old shortcuts point into the previous folder, so they are removed before
				// InstallPath changes and then rebuilt against the new one.
				DeleteShortcuts();

				InstallPath = path;
				Factory.RootDirectory = new DirectoryInfo(path);

				ValidateShortcuts(false);

				// The new root is given "-relocated" followed by the old folder as launch
				// arguments.
				PatchClient.AddFileArguments(Factory.RootDirectory.FullName, "-relocated " + old);

				Output.ToConsole("Relocate: Completed");
			}
			finally
			{
				// Runs on every exit path, including the early return false, so both flags are
				// cleared and a later Relocate is not blocked.
				dirs.Clear();
                files.Clear();

				PatchClient.FillProgress1();
				PatchClient.FillProgress2();
				PatchClient.ClearSpeed();

				_Interrupt = false;
				_Relocating = false;
			}

			return true;
		}

		/// <summary>
		/// Returns false without touching the disk once an interrupt is pending, and turns any
		/// exception into false so the parallel loop can count the failure.
		/// </summary>
		private static bool CreateDirectory(string src, string dst)
		{
			if (_Interrupt)
				return false;

			try
			{
				Directory.CreateDirectory(dst);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Overwrites an existing destination file. It returns false on interrupt or on any copy
		/// error.
		/// </summary>
		private static bool CopyFile(string src, string dst)
		{
			if (_Interrupt)
				return false;

			try
			{
				File.Copy(src, dst, true);
				return true;
			}
			catch
			{
				return false;
			}
		}
		
		/// <summary>
		/// Exact string match against the normalized special-folder list, after the input is
		/// normalized the same way.
		/// </summary>
		public static bool IsSpecialFolder(string path)
		{
			path = NormalizePath(path);
			return _Specials.Any(path.Equals);
		}

		/// <summary>
		/// True when the folder does not exist, or when no file exists anywhere beneath it; a tree
		/// of empty subfolders counts as empty.
		/// </summary>
		public static bool IsEmptyFolder(string path)
		{
			path = NormalizePath(path);
			return !Directory.Exists(path) || !Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any();
		}

		/// <summary>
		/// Decides whether a folder can be the install folder as given. Special folders are
		/// refused. Empty or missing folders, ancestors or descendants of the current InstallPath,
		/// and paths that contain the install folder name after their first character are accepted.
		/// Anything else is refused, and ValidateInstallPath then appends the folder name.
		/// </summary>
		public static bool IsValidPath(string path)
		{
			path = NormalizePath(path);

			if (string.IsNullOrWhiteSpace(path))
			{
				return false;
			}

			if (IsSpecialFolder(path))
			{
				return false;
			}

			if (IsEmptyFolder(path))
			{
				return true;
			}

			// Both directions are allowed, so relocating into a parent or a subfolder of the
			// current install counts as valid.
			if (!string.IsNullOrWhiteSpace(InstallPath))
			{
				if (InstallPath.StartsWith(path, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}

				if (path.StartsWith(InstallPath, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			var folderName = NormalizePath(@"Ultima Online Project Ultima Beta");

			if (path.IndexOf(folderName, StringComparison.OrdinalIgnoreCase) > 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Example: a blank path becomes the x86 Program Files folder, which is a special folder
		/// and is refused, so the fixed folder name is appended beneath it. "D:\Games" holding
		/// other files likewise becomes "D:\Games" plus that folder name.
		/// </summary>
		public static void ValidateInstallPath(ref string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			}

			path = NormalizePath(path);

			if (!IsValidPath(path))
			{
				path = CombinePath(path, "Ultima Online Project Ultima Beta");
			}
		}

		/// <summary>
		/// Writes the registry values for the chosen folder and then makes it the active install.
		/// It creates the folder if needed, rebuilds every shortcut, and passes "-installed" to the
		/// patch client.
		/// </summary>
		public static bool Register(string path)
		{
			ValidateInstallPath(ref path);

			if (!Register(path, "client.exe", @"ClassicUO\ClassicUO.exe", @"Steam\UOS.exe", @"Razor\Razor.exe"))
			{
				Output.ToConsole("Install: Could not register install paths.");
				return false;
			}

			// InstallPath changes only after the registry write succeeds, so a failed registration
			// leaves the previous install active.
			InstallPath = path;

			Output.ToConsole("Installed: {0}", InstallPath);

			Factory.RootDirectory = new DirectoryInfo(InstallPath);

			if (!Factory.RootDirectory.Exists)
			{
				Factory.RootDirectory.Create();
				Factory.RootDirectory.Refresh();
			}

			ValidateShortcuts(false);

			PatchClient.AddFileArguments(Factory.RootDirectory.FullName, "-installed");

			return true;
		}

		/// <summary>
		/// Removes the install key tree, the URL scheme key and the current-user key. The first
		/// exception skips the remaining deletes and returns false. Keys that are already absent do
		/// not cause a failure.
		/// </summary>
		public static bool Unregister()
		{
			try
			{
				Registry.LocalMachine.DeleteSubKeyTree(RegistryKey, false);
				Registry.ClassesRoot.DeleteSubKey("projectultima", false);
				Registry.CurrentUser.DeleteSubKey("UO Project Ultima Beta", false);
                return true;
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Writing under HKEY_LOCAL_MACHINE needs write access there; any exception, or a null key,
		/// returns false. The paths are normalized by FixPaths before they are stored, so reading
		/// and rewriting the values keeps them stable.
		/// </summary>
		public static bool Register(string installDir, string exePath, string classicuoPath, string steamPath, string razorPath)
		{
			if (string.IsNullOrWhiteSpace(installDir))
			{
				return false;
			}

			try
			{
				using (var key = Registry.LocalMachine.CreateSubKey(RegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					if (key == null)
						return false;

					FixPaths(ref installDir, ref exePath, ref classicuoPath, ref steamPath, ref razorPath);

					key.SetValue(InstallDirKey, installDir);
					key.SetValue(UOExePathKey, exePath);
					key.SetValue(ClassicUOExePathKey, classicuoPath);
					key.SetValue(SteamExePathKey, steamPath);
                    key.SetValue(RazorExePathKey, razorPath);
                }

				// A key with an empty "URL Protocol" value registers a URL scheme. Its open
				// command passes the whole URL to the executable with a leading dash, and the icon
				// uses the executable's first icon.
				using (var uri = Registry.ClassesRoot.CreateSubKey("projectultima", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					if (uri != null)
					{
						uri.SetValue(string.Empty, "Project Ultima");
						uri.SetValue("URL Protocol", string.Empty);

						// The icon and the command are written only when the patch executable is
						// already in the install folder.
						var fullpath = CombinePath(installDir, PatchClient.AppName);

						if (File.Exists(fullpath))
						{
							using (var defaultIcon = uri.CreateSubKey("DefaultIcon"))
							{
								defaultIcon?.SetValue(string.Empty, fullpath + ",0");
							}

							using (var urlCommand = uri.CreateSubKey(@"shell\open\command"))
							{
								urlCommand?.SetValue(string.Empty, "\"" + fullpath + "\" -%1");
							}
						}
					}
				}

				return true;
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Every output starts empty, so callers get strings even on failure. A missing key returns
		/// false. Missing values fall back to InstallPath and the default relative executable
		/// paths.
		/// </summary>
		public static bool Lookup(out string installDir, out string exePath, out string classicuoPath, out string steamPath, out string razorPath)
		{
			installDir = exePath = classicuoPath = steamPath = razorPath = string.Empty;

			try
			{
				using (var key = Registry.LocalMachine.OpenSubKey(RegistryKey, RegistryKeyPermissionCheck.ReadSubTree))
				{
					if (key == null)
						return false;

					installDir = key.GetValue(InstallDirKey) as string ?? InstallPath;
					exePath = key.GetValue(UOExePathKey) as string ?? "client.exe";
					classicuoPath = key.GetValue(ClassicUOExePathKey) as string ?? @"ClassicUO\ClassicUO.exe";
					steamPath = key.GetValue(SteamExePathKey) as string ?? @"Steam\UOS.exe";
					razorPath = key.GetValue(RazorExePathKey) as string ?? @"Razor\Razor.exe";

					FixPaths(ref installDir, ref exePath, ref classicuoPath, ref steamPath, ref razorPath);

					// Writing the normalized values back makes success depend on registry write
					// access, not only on the key existing.
					return Register(installDir, exePath, classicuoPath, steamPath, razorPath);
				}
			}
			catch
			{
			}

			return false;
		}

		/// <summary>
		/// Recursive delete that ignores blank paths and swallows every error, so callers cannot
		/// tell whether anything was removed.
		/// </summary>
		private static void DeleteTree(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return;

			try
			{
				Directory.Delete(path, true);
			}
			catch
			{
			}
		}

		public static void CheckRunning()
		{
			// Grouping by process name lists each name once, even when several instances are
			// running.
			var result = string.Join(Environment.NewLine, FindRunning().ToLookup(p => p.ProcessName).Select(o => o.Key));

			if (string.IsNullOrWhiteSpace(result))
			{
				return;
			}

			var kill = MessageBox.Show(
				"These running processes may cause patching issues, do you want to close them now?" + Environment.NewLine + result,
				"Terminate Processes",
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question,
				MessageBoxDefaultButton.Button1,
				PromptOptions);

			if (kill == DialogResult.Yes)
			{
				KillRunning();
			}
		}

		/// <summary>
		/// Returns how many Kill calls did not throw. Processes that cannot be killed are skipped.
		/// </summary>
		public static int KillRunning()
		{
			var count = 0;

			foreach (var p in FindRunning())
			{
				try
				{
					p.Kill();
					count++;
				}
				catch
				{
				}
			}

			return count;
		}

		public static bool IsRunning()
		{
			return FindRunning().Any();
		}

		/// <summary>
		/// Lazily yields matching processes for the four executable paths in turn, each resolved
		/// under InstallPath.
		/// </summary>
		public static IEnumerable<Process> FindRunning()
		{
			foreach (var p in FindRunning(UOExePath))
			{
				yield return p;
			}

			foreach (var p in FindRunning(ClassicUOExePath))
			{
				yield return p;
			}

			foreach (var p in FindRunning(SteamExePath))
			{
				yield return p;
			}

			foreach (var p in FindRunning(RazorExePath))
			{
				yield return p;
			}
		}

		/// <summary>
		/// Example: with InstallPath "D:\UO" and exe "\client.exe", it searches processes named
		/// "client" and keeps only those whose main module is "D:\UO\client.exe". This way a
		/// same-named program elsewhere is left alone.
		/// </summary>
		public static IEnumerable<Process> FindRunning(string exe)
		{
			var path = CombinePath(exe);
			var name = Path.GetFileNameWithoutExtension(path);

			foreach (var p in Process.GetProcessesByName(name))
			{
				try
				{
					// Reading MainModule can throw for processes that have exited or cannot be
					// inspected; those are skipped.
					if (!String.Equals(p.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase))
						continue;
				}
				catch
				{
					continue;
				}

				yield return p;
			}
		}

		#region Structs
		/// <summary>
		/// Describes one link: Path is a folder relative to InstallPath, used as the working
		/// directory, and Target is a file name inside it.
		/// </summary>
		private struct Shortcut
		{
			public string Path { get; }
			public string Target { get; }
			public string Args { get; }
			public string Name { get; }
			public string Desc { get; }

			public Shortcut(string path, string target, string args, string name, string desc)
			{
				Path = path;
				Target = target;
				Args = args;
				Name = name;
				Desc = desc;
			}
		}

		#endregion

		#region Shortcuts

		private static Shortcut[] _DesktopShortcuts;

		/// <summary>
		/// Returns the cached list unless update is true. The create methods pass true to rebuild
		/// it, and the check and delete methods reuse the cache.
		/// </summary>
		private static IEnumerable<Shortcut> GetDesktopShortcuts(bool update)
		{
			if (!update && _DesktopShortcuts != null)
			{
				return _DesktopShortcuts;
			}

			var shortcuts = new []
			{
				new Shortcut(
					string.Empty,
					PatchClient.FileName,
					string.Empty,
					"Project Ultima Launcher",
					"Project Ultima")
			};

			_DesktopShortcuts = shortcuts;
			return shortcuts;
		}

		public static bool HasDesktopShortcuts()
		{
			var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

			if (!Directory.Exists(desktopPath))
			{
				return false;
			}

			// True only if every expected link exists in the common desktop folder.
			return GetDesktopShortcuts(false).All(
				shortcut => File.Exists(CombinePath(desktopPath, shortcut.Name + ".lnk")));
		}

		public static void DeleteDesktopShortcuts()
		{
			var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

			if (!Directory.Exists(desktopPath))
			{
				return;
			}

			foreach (var shortcut in GetDesktopShortcuts(false))
			{
				try
				{
					File.Delete(CombinePath(desktopPath, shortcut.Name + ".lnk"));
				}
				catch
				{
				}
			}
		}

		public static void CreateDesktopShortcuts()
		{
			// CombinePath with one argument resolves each shortcut's folder under the current
			// InstallPath.
			foreach (var shortcut in GetDesktopShortcuts(true))
			{
				CreateDesktopShortcut(
					CombinePath(shortcut.Path),
					shortcut.Target,
					shortcut.Args,
					shortcut.Name,
					shortcut.Desc);
			}
		}

		public static bool CreateDesktopShortcut(string path, string target, string args, string name, string desc)
		{
			return CreateShortcut(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
				path,
				target,
				args,
				name,
				desc);
		}

		private static Shortcut[] _StartMenuShortcuts;

		/// <summary>
		/// Rebuilt whenever shortcuts are created, because the Razor entry captures RazorArgs,
		/// which depends on InstallPath at that moment.
		/// </summary>
		private static IEnumerable<Shortcut> GetStartMenuShortcuts(bool update)
		{
			if (!update && _StartMenuShortcuts != null)
			{
				return _StartMenuShortcuts;
			}

			var shortcuts = new[]
			{
				new Shortcut(string.Empty, PatchClient.FileName, "-noinstall", "Project Ultima Launcher", "Update Project Ultima"),
				new Shortcut(string.Empty, PatchClient.FileName, "-uninstall", "Uninstall", "Uninstall Project Ultima"),
				new Shortcut(string.Empty, "client.exe", string.Empty, "Ultima Online", "Launch Project Ultima"),
				new Shortcut("ClassicUO", "ClassicUO.exe", string.Empty, "ClassicUO", "Launch Project Ultima with ClassicUO client"),
				new Shortcut("Razor", "Razor.exe", RazorArgs, "Razor", "Launch Project Ultima with Razor assist"),
				new Shortcut("Steam", "UOS.exe", string.Empty, "Steam", "Launch Project Ultima with Steam assist")
			};

			_StartMenuShortcuts = shortcuts;
			return shortcuts;
		}

		public static bool HasStartMenuShortcuts()
		{
			var startPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);

			// Forward slashes are fine here because CombinePath normalizes them to platform
			// separators.
			startPath = CombinePath(startPath, "Programs/Ultima Online Project Ultima Beta");

			if (!Directory.Exists(startPath))
			{
				return false;
			}

			return GetStartMenuShortcuts(false).All(
				shortcut => File.Exists(CombinePath(startPath, shortcut.Name + ".lnk")));
		}

		public static void DeleteStartMenuShortcuts()
		{
			var startPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);

			foreach (var folder in new[] {
				"Ultima Online Project Ultima Beta"
			})
			{
				try
				{
					var locFolder = CombinePath(startPath, "Programs/" + folder);

					if (Directory.Exists(locFolder))
					{
						foreach (var shortcut in GetStartMenuShortcuts(false))
						{
							try
							{
								File.Delete(CombinePath(locFolder, shortcut.Name + ".lnk"));
							}
							catch
							{
							}
						}
					}

					// The whole start menu folder is removed after the known links, so links not
					// in the list go too.
					DeleteTree(locFolder);
				}
				catch
				{
				}
			}
		}

		public static void CreateStartMenuShortcuts()
		{
			foreach (var shortcut in GetStartMenuShortcuts(true))
			{
				CreateStartMenuShortcut(
					CombinePath(InstallPath, shortcut.Path),
					shortcut.Target,
					shortcut.Args,
					shortcut.Name,
					shortcut.Desc);
			}
		}

		public static bool CreateStartMenuShortcut(string path, string target, string args, string name, string desc)
		{
			return CreateShortcut(
				CombinePath(
					Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
					"Programs/Ultima Online Project Ultima Beta"),
				path,
				target,
				args,
				name,
				desc);
		}

		/// <summary>
		/// Requires a location and a target, and creates the location if needed. An existing link
		/// with the same name is deleted first, so a fresh link is written. The target is path
		/// joined with target, and path is also the working directory. Errors from the shell object
		/// are not caught here.
		/// </summary>
		public static bool CreateShortcut(string location, string path, string target, string args, string name, string desc)
		{
			if (string.IsNullOrWhiteSpace(location) || string.IsNullOrWhiteSpace(target))
			{
				return false;
			}

			if (!Directory.Exists(location))
			{
				Directory.CreateDirectory(location);
			}

			location = CombinePath(location, name + ".lnk");

			if (File.Exists(location))
			{
				File.Delete(location);
			}

			var shell = new WshShell();
			var shortcut = (IWshShortcut)shell.CreateShortcut(location);

			if (!string.IsNullOrWhiteSpace(args))
			{
				shortcut.Arguments = args;
			}

			if (!string.IsNullOrWhiteSpace(desc))
			{
				shortcut.Description = desc;
			}

			shortcut.WorkingDirectory = path;
			shortcut.TargetPath = CombinePath(path, target);

			shortcut.Save();

			return true;
		}

		/// <summary>
		/// With checkExisting false, start menu shortcuts are always recreated. With true, they are
		/// recreated only if any is missing. Desktop links follow the user setting and are removed
		/// when it is off.
		/// </summary>
		public static void ValidateShortcuts(bool checkExisting)
		{
			if (!checkExisting || !HasStartMenuShortcuts())
			{
				CreateStartMenuShortcuts();
			}

			if (UserSettings.PatchSettings.DesktopShortcuts)
			{
				if (!checkExisting || !HasDesktopShortcuts())
				{
					CreateDesktopShortcuts();
				}
			}
			else
			{
				DeleteDesktopShortcuts();
			}
		}

		public static void DeleteShortcuts()
		{
			DeleteStartMenuShortcuts();
			DeleteDesktopShortcuts();
		}

		/// <summary>
		/// Deleting first means links whose names were dropped from the lists do not remain.
		/// </summary>
		public static void ReinstallShortcuts()
		{
			DeleteShortcuts();
			ValidateShortcuts(false);
		}

		/// <summary>
		/// Scans the common desktop, the user desktop and the pinned taskbar folder, each once.
		/// Links whose target file name is a legacy app name are either deleted or repointed at the
		/// patch executable in the install folder. Errors on any one link skip only that link.
		/// </summary>
		public static void MigrateLegacyShortcuts()
		{
			var patchExe = CombinePath(PatchClient.FileName);
			var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
			var quickPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				@"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");

			var paths = new[] { desktopPath, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), quickPath }
				.Distinct(StringComparer.OrdinalIgnoreCase);

			var wshShell = new WshShell();

			foreach (var path in paths)
			{
				if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
				{
					continue;
				}

				// Links in the pinned taskbar folder are repointed but never renamed.
				bool isLegacyTaskbar = path.Equals(quickPath, StringComparison.OrdinalIgnoreCase);

				foreach (var file in Directory.GetFiles(path, "*.lnk"))
                {
					try
					{
						var shortcut = (IWshShortcut) wshShell.CreateShortcut(file);
						var target = Path.GetFileName(shortcut.TargetPath ?? string.Empty);

						if (!Settings.LegacyAppNames.Any(n => n.Equals(target, StringComparison.OrdinalIgnoreCase)))
							continue;

                        var linkName = Path.GetFileNameWithoutExtension(file);
						var isLegacyLinkName = Settings.LegacyTitles.Any(t => t.Equals(linkName, StringComparison.OrdinalIgnoreCase));

						// Deleted only when desktop shortcuts are on and the link is on the common
						// desktop, since ValidateShortcuts creates its own launcher link there in
						// that case.
						if (isLegacyLinkName && UserSettings.PatchSettings.DesktopShortcuts && path.Equals(desktopPath, StringComparison.OrdinalIgnoreCase))
						{
							// delete 'Project Ultima' shortcut in desktop
							File.Delete(file);
							continue;
						}

						var iconLocation = shortcut.IconLocation ?? string.Empty;

						shortcut.TargetPath = patchExe;
						shortcut.WorkingDirectory = Path.GetDirectoryName(patchExe);

						// The icon is replaced only when its file part is empty (it starts with a
						// comma) or names a legacy app, so any custom icon the user chose is kept.
						if (iconLocation.StartsWith(",") || Settings.LegacyAppNames.Any(n => iconLocation.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
						{
							shortcut.IconLocation = patchExe + ",0";
						}

						shortcut.Save();

						if (isLegacyLinkName && !isLegacyTaskbar)
						{
							// rename 'Project Ultima' shortcut to 'Project Ultima Launcher' shortcut
							var newLink = Path.Combine(path, "Project Ultima Launcher.lnk");

							// If a link with the new name already exists, the legacy link stays
							// under its old name.
							if (!File.Exists(newLink))
							{
								File.Move(file, newLink);
							}
						}
					}
					catch
					{
					}
                }
			}
		}

		#endregion

		#region Configurations
		/// <summary>
		/// Each step checks IsInstalled on its own and swallows its own errors, so one failed file
		/// does not stop the rest.
		/// </summary>
		public static void PatchSettings()
		{
			if (!IsInstalled)
			{
				return;
			}

			// Ultima Settings
			PatchUltimaSettings();

			// Steam Settings
			PatchSteamSettings();

			// Razor Settings
			PatchRazorSettings();

			// ClassicUO Settings
			PatchClassicUOSettings();
		}

		public static void PatchUltimaSettings()
		{
			if (!IsInstalled)
			{
				return;
			}

			try
			{
				// Overwrites the whole file with a single LoginServer line in the form host,port.
				File.WriteAllText(CombinePath("Login.cfg"), "LoginServer=" + LoginServer + "," + LoginPort);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Edits the launcher XML only if it exists and has a launcher root. The installs, clients
		/// and servers elements are created if missing, or emptied, and each then gets exactly one
		/// entry marked last. Every profile XML under the profiles folder then gets its resolution
		/// data updated.
		/// </summary>
		public static void PatchSteamSettings()
		{
			if (!IsInstalled)
			{
				return;
			}

			try
			{
				var configPath = CombinePath("Steam/launcher.xml");

				if (File.Exists(configPath))
				{
					var xml = new XmlDocument();
					xml.Load(configPath);

					var launcher = xml["launcher"];

					if (launcher != null)
					{
						var installs = launcher["installs"];

						if (installs == null)
						{
							installs = xml.CreateElement("installs");
							launcher.AppendChild(installs);
						}
						else
						{
							// RemoveAll also drops the element's own attributes, so only the
							// single new child remains.
							installs.RemoveAll();
						}

						var path = xml.CreateElement("path");
						path.SetAttribute("last", "True");
						path.InnerText = InstallPath;

						installs.AppendChild(path);

						var clients = launcher["clients"];

						if (clients == null)
						{
							clients = xml.CreateElement("clients");
							launcher.AppendChild(clients);
						}
						else
						{
							clients.RemoveAll();
						}

						path = xml.CreateElement("path");
						path.SetAttribute("removeEncryption", "True");
						path.SetAttribute("last", "True");
						path.InnerText = CombinePath(InstallPath, "client.exe");

						clients.AppendChild(path);

						var servers = launcher["servers"];

						if (servers == null)
						{
							servers = xml.CreateElement("servers");
							launcher.AppendChild(servers);
						}
						else
						{
							servers.RemoveAll();
						}

						path = xml.CreateElement("shard");
						path.SetAttribute("login", LoginServer);
						path.SetAttribute("port", LoginPort);
						path.SetAttribute("last", "True");

						servers.AppendChild(path);
					}

					xml.Save(configPath);
				}
			}
			catch
			{
			}

			try
			{
				// One document is reused for every profile; each Load replaces its previous
				// contents.
				var xml = new XmlDocument();

				foreach (var fileName in Directory.EnumerateFiles(CombinePath("/Steam/Profiles"), "*.xml", SearchOption.AllDirectories))
				{
					try
					{
						xml.Load(fileName);

						var profile = xml["profile"];

						if (profile != null)
						{
							var enableRes = SteamSettings.ResolutionEnabled;
							// A zero or negative area turns forcing off, so an unset width or
							// height never forces a size.
							if(SteamSettings.ResolutionWidth * SteamSettings.ResolutionHeight <= 0)
								enableRes = false;

							foreach (XmlElement data in profile.GetElementsByTagName("data"))
							{
								var name = data.GetAttribute("name");
								if (string.Equals(name, "ForceResolution", StringComparison.OrdinalIgnoreCase))
								{
									data.InnerText = enableRes.ToString();
								}
								else if (enableRes)
								{
									if (string.Equals(name, "GameWindowWidth", StringComparison.OrdinalIgnoreCase))
									{
										// Stored as hex with a 0x prefix, e.g. width 1280 becomes
										// "0x500" and height 720 becomes "0x2D0".
										data.InnerText = "0x" + SteamSettings.ResolutionWidth.ToString("X");
									}
									else if (string.Equals(name, "GameWindowHeight", StringComparison.OrdinalIgnoreCase))
									{
										data.InnerText = "0x" + SteamSettings.ResolutionHeight.ToString("X");
									}
								}
							}
						}

						try
						{
							// The file is saved even when it has no profile root, and a failed
							// save affects only that file.
							xml.Save(fileName);
						}
						catch
						{
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Writes the login server, port, client path and data folder into the current user's Razor
		/// key, then updates forced-size properties in every profile XML under the roaming
		/// application data folder.
		/// </summary>
		public static void PatchRazorSettings()
		{
			if (!IsInstalled)
			{
				return;
			}

			try
			{
				Microsoft.Win32.RegistryKey key;

				try
				{
					key = Registry.CurrentUser.OpenSubKey(@"Software\Razor", RegistryKeyPermissionCheck.ReadWriteSubTree);
				}
				catch
				{
					key = null;
				}

				// A key that failed to open counts as new, so the default client, directory and
				// profile values are written only in that case.
				var isNew = key == null;

				// The using disposes whichever key is in use, the opened one or the newly created
				// one.
				using (var dispose = key ?? (key = Registry.CurrentUser.CreateSubKey(@"Software\Razor", RegistryKeyPermissionCheck.ReadWriteSubTree)))
				{
					if (key != null)
					{
						var values = new Dictionary<string, string>
						{
							{ "ServerEnc", "0" },
							{ "PatchEncy", "1" },
							{ "LastServer", LoginServer },
							{ "LastPort", LoginPort },
							{ "Client1", CombinePath("client.exe") },
							{ "Dir1", InstallPath }
						};

						if (isNew)
						{
							values["DefClient"] = "0";
							values["LastDir"] = "1";
							values["LastProfile"] = "default";
						}

						foreach (var kvp in values)
						{
							key.SetValue(kvp.Key, kvp.Value);
						}

						values.Clear();
					}
				}
			}
			catch
			{
			}

			try
			{
				var xml = new XmlDocument();

				foreach (var fileName in Directory.EnumerateFiles(CombinePath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "/Razor/Profiles"), "*.xml", SearchOption.AllDirectories))
				{
					try
					{
						xml.Load(fileName);

						var profile = xml["profile"];

						if (profile != null)
						{
							var enableRes = RazorSettings.ResolutionEnabled;
							if (RazorSettings.ResolutionWidth * RazorSettings.ResolutionHeight <= 0)
								enableRes = false;

							foreach (XmlElement data in profile.GetElementsByTagName("property"))
							{
								var name = data.GetAttribute("name");
								if (string.Equals(name, "ForceSizeEnabled", StringComparison.OrdinalIgnoreCase))
								{
									data.InnerText = enableRes.ToString();
								}
								else if (enableRes)
								{
									if (string.Equals(name, "ForceSizeX", StringComparison.OrdinalIgnoreCase))
									{
										// Razor stores sizes as plain decimals, e.g. "1280",
										// unlike the hex form used in PatchSteamSettings.
										data.InnerText = RazorSettings.ResolutionWidth.ToString("D");
									}
									else if (string.Equals(name, "ForceSizeY", StringComparison.OrdinalIgnoreCase))
									{
										data.InnerText = RazorSettings.ResolutionHeight.ToString("D");
									}
								}
							}
						}

						try
						{
							xml.Save(fileName);
						}
						catch
						{
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Merges settings.json with settings.ext.json, where the extension file wins, then forces
		/// login and user options and writes the result back to settings.json. If settings.json
		/// cannot be read or parsed, the method returns without writing anything.
		/// </summary>
		public static void PatchClassicUOSettings()
		{
			if (!IsInstalled)
			{
				return;
			}

			var json = new Dictionary<string, object>();

			try
			{
				if (Json.Decode(File.ReadAllText(CombinePath("ClassicUO/settings.json"))) is Dictionary<string, object> config)
				{
					foreach (var kvp in config.Where(kvp => !json.ContainsKey(kvp.Key)))
					{
						json[kvp.Key] = kvp.Value;
					}
				}
            }
			catch
			{
				return;
			}

			try
			{
				if (Json.Decode(File.ReadAllText(CombinePath("ClassicUO/settings.ext.json"))) is Dictionary<string, object> config)
				{
					foreach (var kvp in config)
					{
						json[kvp.Key] = kvp.Value;
					}
				}
			}
			catch
			{
			}

			try
			{
				json["ip"] = LoginServer;
				json["port"] = LoginPort;
				// The data directory is one level above the ClassicUO folder, which is the install
				// root.
				json["ultimaonlinedirectory"] = @"..\";
				json["preload_maps"] = ClassicUOSettings.PreloadMaps;
				json["fixed_time_step"] = ClassicUOSettings.FixedTimeStep;
				json["debug"] = ClassicUOSettings.Debug;
				json["profiler"] = ClassicUOSettings.Profile;
				json["reconnect"] = ClassicUOSettings.Reconnect;
				// The delay is stored as whole seconds, e.g. 90.5 seconds becomes 90.
				json["reconnect_time"] = (long)ClassicUOSettings.ReconnectDelay.TotalSeconds;
			}
			catch
			{
			}

			try
			{
				var clientInfo = FileVersionInfo.GetVersionInfo(CombinePath("client.exe"));

				if (!string.IsNullOrWhiteSpace(clientInfo.FileVersion))
				{
					json["clientversion"] = clientInfo.FileVersion.Replace(",", ".").Replace(" ", string.Empty).Trim();
				}
			}
			catch
			{
			}

			try
			{
				var path = CombinePath("ClassicUO/settings.json");
				// Values from settings.ext.json are written into settings.json too, so they
				// persist there after this call.
				var value = Json.Encode(json);
				File.WriteAllText(path, value);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Only the "ClassicUOSettings" root is handled; any other root returns false.
		/// </summary>
		public static bool LoadPatchSettings(string root, Dictionary<string, object> opts)
		{
			if (!IsInstalled)
			{
				return false;
			}

			if (root == "ClassicUOSettings" && LoadClassicUOSettings(opts))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Reverses the key mapping used by PatchClassicUOSettings and copies each decoded value
		/// into opts without converting it. Unknown keys are ignored. It returns true whenever the
		/// file parses as an object, even if none of the keys match.
		/// </summary>
		public static bool LoadClassicUOSettings(Dictionary<string, object> opts)
		{
			if (!IsInstalled)
			{
				return false;
			}

			var path = CombinePath("ClassicUO/settings.json");

			try
			{
				if (Json.Decode(File.ReadAllText(path)) is Dictionary<string, object> config)
				{
					foreach (var kvp in config)
					{
						switch (kvp.Key)
						{
							case "preload_maps":
								opts["PreloadMaps"] = kvp.Value;
								break;
							case "fixed_time_step":
								opts["FixedTimeStep"] = kvp.Value;
								break;
							case "debug":
								opts["Debug"] = kvp.Value;
								break;
							case "profiler":
								opts["Profile"] = kvp.Value;
								break;
							case "reconnect":
								opts["Reconnect"] = kvp.Value;
								break;
							case "reconnect_time":
								// The value is the seconds count read from the file, not a
								// TimeSpan.
								opts["ReconnectDelay"] = kvp.Value;
								break;
						}
					}

					config.Clear();

					return true;
				}
			}
			catch
			{
			}

			return false;
		}

		#endregion Configurations
	}
}
