/*
 * Runs the launcher as a WPF application. OnStartup reads the command line and a leftover ".args"
 * file that an earlier instance wrote. It then cleans up after an install, rename or relocate,
 * closes other running copies, and calls Verify. Verify deploys or restarts the executable if it
 * is not at the root path. Otherwise it starts OnProcess on a background task. OnProcess runs a
 * pipeline: self-update check, manifest, file hashing, diffs, and the patch queue. Between steps
 * it checks the shared _Exiting and _Interrupted flags. OnFinished always runs afterwards and
 * resets the UI. The static helpers forward progress and status to the UI window when one exists.
 */
#region References
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

using TordaVan.Patch.IO;

using ShutdownMode = System.Windows.ShutdownMode;
using MessageBox = System.Windows.Forms.MessageBox;
#endregion

namespace TordaVan.Patch.Client
{
	public partial class PatchClient : Application
	{
		public List<String> Arguments { get; private set; }
		public UI Interface { get; private set; }
		/// <summary>
		/// Set once in the constructor from the registry "ProductName" value; stays false if the
		/// read fails.
		/// </summary>
		public static Boolean IsWindows10 { get; private set; }
		public static Boolean Exiting { get { return _Exiting; } set { _Exiting = value; } }
		private static volatile Boolean _Exiting = false;
		/// <summary>
		/// _Finishing stops OnFinished from running twice at once; _Interrupted records whether the
		/// current run was cancelled.
		/// </summary>
		private static volatile Boolean _Finishing = false;
		private static volatile Boolean _Interrupted = false;
		public static String Description { get { return "Project Ultima Launcher"; } }

		public static String FileName { get { return "Project Ultima Launcher.exe"; } }
		public static String AppName { get { return AppDomain.CurrentDomain.FriendlyName; } }
		private static volatile Boolean _Initialized = false;
		private static Version _AppVersion = null;

		/// <summary>
		/// Read once from the executable's file version and cached; any failure gives 1.0.0.0.
		/// </summary>
		public static Version AppVersion
		{
			get
			{
				if (_AppVersion != null)
				{
					return _AppVersion;
				}

				Version v;

				try
				{
					var fvi = FileVersionInfo.GetVersionInfo(System.Windows.Forms.Application.ExecutablePath);
					v = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
				}
				catch
				{
					v = new Version(1, 0, 0, 0);
				}

				return _AppVersion = v;
			}
		}

		/// <summary>
		/// Matches any text that contains one of the http or https scheme names.
		/// </summary>
		private static readonly Regex _WebUriRegex =
			new Regex(String.Join("|", Uri.UriSchemeHttp, Uri.UriSchemeHttps));

		public static Assembly[] Assemblies = Satellites.Loaded.ToArray();

		public static ConcurrentQueue<String> Logs { get; }

		public static Boolean IsWorking { get; private set; } = true;
		public static PatchClient Instance { get; private set; }

		public static UITheme CoreTheme { get { return UITheme.Core; } }
		public static UITheme CurrentTheme { get { return UITheme.Current; } }

		/// <summary>
		/// Sets the invariant culture on the thread running the type initializer, and hooks process
		/// exit and crash logging before any instance exists.
		/// </summary>
		static PatchClient()
		{
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

			Logs = new ConcurrentQueue<String>();

			AppDomain.CurrentDomain.ProcessExit += ProcessExit;
			AppDomain.CurrentDomain.UnhandledException += UnhandledException;
		}

		public static void ClearLogs()
		{
			// Dequeues at most the number of entries present at the start, so entries added
			// meanwhile may remain.
			for (var i = Logs.Count; !Logs.IsEmpty && --i >= 0;)
			{
				String temp; Logs.TryDequeue(out temp);
			}
			Instance?.Interface?.LogInterface?.Clear();
		}

		/// <summary>
		/// A path that exists on disk is never treated as a web address, even if it contains a
		/// scheme name.
		/// </summary>
		private static Boolean IsWebUri(String uri)
		{
			return !Directory.Exists(uri) && !File.Exists(uri)
				&& (_WebUriRegex.IsMatch(uri) || Uri.IsWellFormedUriString(uri, UriKind.Absolute));
		}

		private static void UnhandledException(Object sender, UnhandledExceptionEventArgs e)
		{
			// Only crashes that end the process are written, and thread aborts are ignored.
			// Logging failures are swallowed because the process is already ending.
			if (!e.IsTerminating || e.ExceptionObject is ThreadAbortException)
			{
				return;
			}

			try
			{
				Output.ToConsole("Unhandled Exception", (Exception)e.ExceptionObject);
				File.AppendAllText(AppName + ".log", "\n" + e.ExceptionObject);
			}
			catch
			{ }
		}

		private static void ProcessExit(Object sender, EventArgs e)
		{
			CancelProcess();

			try
			{
				// The relative "temp" folder is resolved against the current working directory.
				Directory.Delete("temp", true);
			}
			catch
			{ }
		}

		public PatchClient()
		{
			Instance = this;
			// From here on, every Console.WriteLine(String) also becomes the UI status line,
			// through ConsoleOutHook.
			Console.SetOut(new ConsoleOutHook());

			try
			{
				using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
					"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
				{
					if (key != null)
					{
						IsWindows10 = ((String)key.GetValue("ProductName")).StartsWith("Windows 10");
					}
				}
			}
			catch
			{ }
		}

		private static void Configure()
		{
			Factory.IsClient = true;
		}

		/// <summary>
		/// Overrides only WriteLine(String). Other Write overloads do not reach UpdateStatus.
		/// </summary>
		private class ConsoleOutHook : TextWriter
		{
			public override System.Text.Encoding Encoding { get { return Console.OutputEncoding; } }

			public override void WriteLine(String value)
			{
				base.WriteLine(value);
				UpdateStatus(value);
			}
		}

		public T GetResource<T>(String key)
		{
			return UITheme.GetResource<T>(Resources, key);
		}

		public Boolean HasArgument(String key)
		{
			// Exact, case-insensitive match. Returns false while Arguments is null or empty.
			return Arguments?.Count > 0 && Arguments.Contains(key, StringComparer.OrdinalIgnoreCase);
		}

		public static Boolean Restart(String args)
		{
			return Launch(Path.Combine(Factory.RootDirectory.FullName, FileName), args, true, true, false);
		}

		/// <summary>
		/// Returns null when already running from the root path, so the caller carries on. Returns
		/// true when a new copy was started, and false when the copy or the restart failed. If the
		/// target is in the same folder, this is a rename. The old path is then written to the
		/// .args file so the new instance can delete the old executable and its side files.
		/// </summary>
		private static Boolean? Deploy()
		{
			var currentPath = Path.Combine(Factory.BaseDirectory.FullName, AppName);
			var newPath = Path.Combine(Factory.RootDirectory.FullName, FileName);

			if (String.Equals(currentPath, newPath, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			try
			{
				File.Copy(currentPath, newPath, true);

				if (String.Equals(Path.GetDirectoryName(currentPath), Path.GetDirectoryName(newPath), StringComparison.OrdinalIgnoreCase))
				{
					AddFileArguments(Factory.RootDirectory.FullName, "-renamed " + currentPath);

					foreach (var s in new[] { "args", "bak", "bin", "json", "log" })
					{
						try { File.Move(currentPath + "." + s, newPath + "." + s); } catch { }
					}

					return Restart("-renamed");
				}

				return Restart("-installed");
			}
			catch (Exception e)
			{
				Output.ToConsole("Deploy: Failed", e);
			}

			return false;
		}

		/// <summary>
		/// Only the first call has an effect. It saves settings and cancels work before exiting.
		/// With wait, it shuts down through WPF. Without wait, or if Shutdown throws, it kills this
		/// process and falls back to aborting the thread.
		/// </summary>
		public static void ForceExit(Boolean wait)
		{
			if (Exiting)
			{
				return;
			}

			UserSettings.Push();
			Exiting = true;
			CancelProcess();

			var p = Process.GetCurrentProcess();

			if (!wait && Factory.Process != null && Factory.Process.Id != p.Id)
			{
				try
				{
					Factory.Process.Kill();
				}
				catch
				{ }
			}

			if (wait)
			{
				try
				{
					Instance.Shutdown();
					return;
				}
				catch
				{ }
			}

			try { p.Kill(); }
			catch
			{
				try { Thread.CurrentThread.Abort(); }
				catch
				{ }
			}
		}

		public static void CancelProcess()
		{
			// Set true at once so that running pipeline steps see the cancellation. At the end it
			// is true only if one of the three Interrupt calls reported something to stop.
			_Interrupted = true;
			var interrupted = false;

			if (FileHash.Interrupt())
			{
				interrupted = true;

				// A manifest whose hashing was cut short is deleted.
				Factory.Manifest.Delete();
			}

			if (PatchProcessor.Interrupt())
			{
				interrupted = true;
			}

			if (Installer.Interrupt())
			{
				interrupted = true;
			}

			_Interrupted = interrupted;
		}

		public static Boolean Launch(String file, Boolean admin, Boolean exit, Boolean min)
		{
			return Launch(file, String.Empty, admin, exit, min);
		}

		public static Boolean Launch(String file, String args, Boolean admin, Boolean exit, Boolean min)
		{
			return Launch(file, args, String.Empty, admin, exit, min);
		}

		/// <summary>
		/// Returns false for a blank path or a missing local file. Web addresses open through the
		/// shell. Local files can run elevated, and their working folder defaults to the file's own
		/// folder when startIn is blank and that folder exists.
		/// </summary>
		public static Boolean Launch(String file, String args, String startIn, Boolean admin, Boolean exit, Boolean min)
		{
			if (String.IsNullOrWhiteSpace(file))
			{
				return false;
			}

			var web = IsWebUri(file);

			if (!web && !File.Exists(file))
			{
				return false;
			}

			Exception exc = null;

			var info = new ProcessStartInfo(file, args);

			if (web)
			{
				info.UseShellExecute = true;
			}
			else
			{
				if (admin)
				{
					info.Verb = "runas";
				}

				if (String.IsNullOrWhiteSpace(startIn))
				{
					startIn = Path.GetDirectoryName(file);
				}

				if (Directory.Exists(startIn))
				{
					info.WorkingDirectory = startIn;
				}
			}

			// Up to 10 attempts (i goes from 9 to 0). The last exception is logged only if every
			// attempt fails.
			for (var i = 10; --i >= 0;)
			{
				try
				{
					try
					{
						if (min && (Instance.Interface != null))
						{
							if (Instance.Interface.LogInterface != null)
							{
								Instance.Interface.LogInterface.WindowState = WindowState.Minimized;
							}

							Instance.Interface.WindowState = WindowState.Minimized;
						}
					}
					catch
					{ }

					Process.Start(info);

					if (exit)
					{
						// Started successfully; when exit is set, this instance shuts down
						// gracefully.
						ForceExit(true);
					}

					return true;
				}
				catch (Exception e)
				{
					exc = e;
				}
			}

			if (exc != null)
			{
				Output.ToConsole("Launch Failed", exc);
				PatchProcessor.LogError(exc);
			}

			return false;
		}

		/// <summary>
		/// Appends each argument as a line to "&lt;FileName&gt;.args" in the given folder.
		/// OnStartup of the next instance reads this file and then deletes it.
		/// </summary>
		public static void AddFileArguments(String path, params String[] args)
		{
			try
			{
				path = Path.Combine(path, FileName + ".args");

				if (!File.Exists(path))
				{
					using (File.Create(path)) { }
				}

				File.AppendAllLines(path, args);
			}
			catch
			{ }
		}

		public static void UpdateButtons()
		{
			Instance.Interface?.UpdateButtons();
		}

		public static void UpdatePatchStatus()
		{
			Instance.Interface?.UpdatePatchStatus();
		}

		private static void OnFinished()
		{
			// If exiting or already finishing, it only flushes errors so that nothing else touches
			// the UI.
			if (Exiting || _Finishing)
			{
				PatchProcessor.FlushErrors();
				return;
			}

			_Finishing = true;
			Output.ToConsole("Operation: {0}", _Interrupted ? "Aborted" : "Complete");

			Installer.PatchSettings();

			_Interrupted = false;
			_Finishing = false;
			IsWorking = false;

			FillProgress1();
			FillProgress2();
			ClearSpeed();
			ClearStatus();

			UpdateButtons();
			UpdatePatchStatus();
			PatchProcessor.FlushErrors();
			PatchProcessor.ClearQueue();
		}

		/// <summary>
		/// Runs on the long-running task that Verify starts. OnFinished runs even if a step throws.
		/// </summary>
		private static void StartProcess()
		{
			try
			{
				OnProcess();
			}
			catch (Exception e)
			{
				Output.ToConsole("Operation: Error", e);
				PatchProcessor.LogError(e);
			}
			finally
			{
				OnFinished();
			}
		}

		/// <summary>
		/// Each step either returns early or leaves state for the next one. The flags are checked
		/// after every blocking call because CancelProcess or ForceExit can set them from another
		/// thread.
		/// </summary>
		private static void OnProcess()
		{
			if (Exiting)
			{
				return;
			}

			_Interrupted = false;
			IsWorking = true;

			ResetProgress1();
			ResetProgress2();
			ClearSpeed();

			UpdateButtons();

			// A newer launcher was found: the new copy restarts with "-updated", or this one exits
			// if the restart fails.
			if (PatchProcessor.CheckUpdate())
			{
				Output.ToConsole("Update: Restarting");

				if (!Restart("-updated"))
				{
					ForceExit(true);
				}

				return;
			}

			if (_Exiting || _Interrupted)
			{
				Output.ToConsole("Update: Interrupted");
				return;
			}

			if (!PatchProcessor.CheckManifest())
			{
				return;
			}

			if (_Exiting || _Interrupted)
			{
				Output.ToConsole("Manifest: Interrupted");
				return;
			}

			if (!Factory.Manifest.IsLoaded)
			{
				Output.ToConsole("Manifest: Failed");
				return;
			}

			ClearSpeed();

			Output.ToConsole("Manifest: {0}, {1:#,0} Files", Factory.Manifest.Version, Factory.Manifest.Files.Count);

			// If the manifest is not updated, files are compared by length, and the result goes to
			// LengthHashList instead of FileHashList.
			var byLength = !Factory.Manifest.IsUpdated;
			var hashes = FileHash.Compute(Factory.Manifest, byLength, OnHash);

			if (_Exiting || _Interrupted)
			{
				Output.ToConsole("Hashes: Interrupted");
				return;
			}

			if (byLength)
			{
				Factory.LengthHashList = hashes;
			}
			else
			{
				Factory.FileHashList = hashes;
			}

			ClearSpeed();

			if (!PatchProcessor.CheckDiffs())
			{
				return;
			}

			if (_Exiting || _Interrupted)
			{
				Output.ToConsole("Patch: Interrupted");
				return;
			}

			// With queued patches, it opens the confirmation view or starts at once when AutoPatch
			// is on. Either way, this task blocks until the queue is acted on.
			if (PatchProcessor.QueueSize > 0)
			{
				if (!UserSettings.PatchSettings.AutoPatch)
				{
					Output.ToConsole("Patch: Confirming");
					Instance?.Interface?.OpenPatchView();
				}
				else
				{
					PatchProcessor.NotifyProcessQueue();
				}

				PatchProcessor.WaitForQueueAction();
			}
		}

		private static void OnHash(Int32 index, Int32 done, FileHash hash)
		{
			// done is files hashed so far: 250 of 1,000 shows "250 / 1,000" and a quarter-full bar.
			UpdateSpeed("{0:#,0} / {1:#,0}", done, Factory.Manifest.Files.Count);
			UpdateProgress1(done, Factory.Manifest.Files.Count);
		}

		/// <summary>
		/// These helpers use Instance, which is set by the constructor. Each one does nothing while
		/// there is no UI window.
		/// </summary>
		public static void UpdateStatus(String value, params Object[] args)
		{
			Instance.Interface?.UpdateStatus(value, args);
		}

		public static void ClearStatus()
		{
			Instance.Interface?.ClearStatus();
		}

		public static void UpdateSpeed(String value, params Object[] args)
		{
			Instance.Interface?.UpdateSpeed(value, args);
		}

		public static void UpdateSpeed(Int64 bytes)
		{
			Instance.Interface?.UpdateSpeed(bytes);
		}

		public static void ClearSpeed()
		{
			Instance.Interface?.ClearSpeed();
		}

		public static void FillProgress1()
		{
			Instance.Interface?.FillProgress1();
		}

		public static void FillProgress1(Double value)
		{
			Instance.Interface?.FillProgress1(value);
		}

		public static void ResetProgress1()
		{
			Instance.Interface?.ResetProgress1();
		}

		public static void UpdateProgress1(Double value, Double maxValue)
		{
			Instance.Interface?.UpdateProgress1(value, maxValue);
		}

		public static void FillProgress2()
		{
			Instance.Interface?.FillProgress2();
		}

		public static void FillProgress2(Double value)
		{
			Instance.Interface?.FillProgress2(value);
		}

		public static void ResetProgress2()
		{
			Instance.Interface?.ResetProgress2();
		}

		public static void UpdateProgress2(Double value, Double maxValue)
		{
			Instance.Interface?.UpdateProgress2(value, maxValue);
		}

		private void OnStartup(Object sender, StartupEventArgs e)
		{
			for (var i = 0; i < e.Args.Length; i++)
			{
				// Arguments with "welrovik:" lose it and are kept only if they then start with
				// "-update": "welrovik:-updated" becomes "-updated", anything else becomes empty.
				if (e.Args[i].Contains("welrovik:"))
				{
					try
					{
						e.Args[i] = e.Args[i].Replace("welrovik:", String.Empty).Trim();

						if (!e.Args[i].StartsWith("-update"))
						{
							e.Args[i] = String.Empty;
						}
					}
					catch
					{ e.Args[i] = String.Empty; }
				}
			}

			Arguments = e.Args.ToList();

			// The .args file is read from the current working folder and deleted before it is
			// used. Its lines are handled from last to first.
			try
			{
				if (File.Exists(FileName + ".args"))
				{
					var lines = File.ReadAllLines(FileName + ".args");
					File.Delete(FileName + ".args");

					for (var i = lines.Length; --i >= 0;)
					{
						var arg = lines[i];
						if (arg.StartsWith("-relocated ", StringComparison.OrdinalIgnoreCase))
						{
							// 11 is the length of "-relocated "; the rest is the old install
							// folder.
							var path = Installer.NormalizePath(arg.Substring(11));

							if (String.IsNullOrWhiteSpace(path))
							{
								continue;
							}

							// The old folder is deleted only if the current install path does not
							// lie inside it.
							if (!Installer.NormalizePath(Installer.InstallPath).StartsWith(path, StringComparison.OrdinalIgnoreCase))
							{
								try { Directory.Delete(path, true); }
								catch { }
							}

							arg = "-relocated";
						}
						else if (arg.StartsWith("-renamed ", StringComparison.OrdinalIgnoreCase))
						{
							var path = Installer.NormalizePath(arg.Substring(9));

							if (String.IsNullOrWhiteSpace(path))
							{
								continue;
							}

							// The old executable may still be locked by the exiting instance. It
							// retries up to 40 times, 250 ms apart, which is about 10 seconds.
							for (var j = 0; j < 40 && File.Exists(path); j++)
							{
								try { File.Delete(path); }
								catch { Thread.Sleep(250); }
							}

							foreach (var s in new[] { "args", "bak", "bin", "json", "log" })
							{
								try { File.Delete(path + "." + s); }
								catch { }
							}

							arg = "-renamed";
						}

						// The path is removed, so only the bare flag is added, once.
						if (!HasArgument(arg))
						{
							Arguments.Add(arg);
						}
					}
				}
			}
			catch
			{ }

			var installed = HasArgument("-installed");
			var updated = HasArgument("-updated");
			var relocated = HasArgument("-relocated");
			var renamed = HasArgument("-renamed");

			// Waits a second for the previous instance, which launched this one, to exit.
			if (installed || updated || relocated || renamed)
			{
				Thread.Sleep(1000);
			}

			try
			{
				var current = Process.GetCurrentProcess();

				if ((installed || renamed) && Installer.IsInstalled)
				{
					if (renamed)
					{
						Installer.MigrateLegacyShortcuts();
					}

					Installer.ReinstallShortcuts();
				}

				IEnumerable<Process> proc = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppName))
					.Union(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(FileName)));

				// Closes every other process with either name. Duplicates from the union are
				// grouped by Id, and each kill waits up to 3 seconds.
				foreach (var p in proc.Where(p => p != null && p.Id != current.Id).ToLookup(p => p.Id).Select(g => g.FirstOrDefault(p => !p.HasExited)).Where(p => p != null).ToArray())
				{
					try { p.Kill(); p.WaitForExit(3000); } catch { }
				}
			}
			catch
			{ }

			try { File.Delete(AppName + ".bin"); } catch { }
			try { File.Delete(FileName + ".bin"); } catch { }

			if (HasArgument("-uninstall"))
			{
				if (Installer.Uninstall())
				{
					MessageBox.Show
						(
							"Project Ultima has been successfully uninstalled.",
							"Uninstall",
							System.Windows.Forms.MessageBoxButtons.OK,
							System.Windows.Forms.MessageBoxIcon.Information,
							System.Windows.Forms.MessageBoxDefaultButton.Button1,
							Installer.PromptOptions
						);

					try
					{
						var f = Path.Combine(Factory.BaseDirectory.FullName, AppName);

						// After a short ping delay, a separate elevated shell deletes this
						// executable once it has exited. A successful launch also exits this
						// instance.
						if (!Launch(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/C ping 127.0.0.1 -n 3 > nul && DEL /f /q \"" + f + "\"", true, true, false))
						{
							ForceExit(false);
						}
					}
					catch
					{ }
				}

				ForceExit(false);
				return;
			}

			if (relocated)
			{
				MessageBox.Show
					(
						"Project Ultima has been successfully relocated.",
						"Relocate",
						System.Windows.Forms.MessageBoxButtons.OK,
						System.Windows.Forms.MessageBoxIcon.Information,
						System.Windows.Forms.MessageBoxDefaultButton.Button1,
						Installer.PromptOptions
					);
			}

			Verify(false);
		}

		public void Verify()
		{
			Verify(false);
		}

		/// <summary>
		/// With deploying true, the install check is skipped so that a newly registered path goes
		/// straight to Deploy and patching.
		/// </summary>
		public void Verify(Boolean deploying)
		{
			InitializeUI();

			if (!deploying && !Installer.IsInstalled)
			{
				Interface.SetPathSummary("Install Project Ultima");
				Interface.SetPathMode(true);
				Interface.Show();
				return;
			}

			// A null result means no deploy was needed, so execution falls through to the checks
			// below.
			switch (Deploy())
			{
				case true:
					{
						return;
					}
				case false:
					{
						ForceExit(false);
						return;
					}
			}

			Installer.CheckRunning();

			var start = true;

			// The first call configures Factory and loads the saved manifest. Later calls drop the
			// states, hash lists, manifest and queue, so the pipeline starts over.
			if (!_Initialized)
			{
				_Initialized = true;
				Configure();

				Output.ToConsole("Base: {0}", Factory.BaseDirectory);
				Output.ToConsole("Root: {0}", Factory.RootDirectory);

				if (Factory.Manifest.Load())
				{
					Output.ToConsole(String.Format("Manifest: {0} ({1:#,0} File{2})",
							Factory.Manifest.Version,
							Factory.Manifest.Files.Count,
							Factory.Manifest.Files.Count != 1 ? "s" : String.Empty
						)
					);
				}

				if (HasArgument("-updated"))
				{
					start = true;
				}
			}
			else
			{
				PatchState.ReleaseStates();

				Factory.FileHashList = new FileHash[0];
				Factory.LengthHashList = new FileHash[0];

				Factory.Manifest.Delete();
				Factory.Manifest.Unload();

				PatchProcessor.ClearQueue();
				start = true;
			}

			Interface.Running();
			_Interrupted = false;

			if (start)
			{
				Task.Factory.StartNew(StartProcess, TaskCreationOptions.LongRunning);
				return;
			}

			IsWorking = false;
			UpdateButtons();
		}

		/// <summary>
		/// If nothing is installed, Verify shows the install path prompt instead.
		/// </summary>
		public void Relocate()
		{
			if (!Installer.IsInstalled)
			{
				Verify();
				return;
			}

			_Interrupted = false;
			IsWorking = true;
			UpdateButtons();
			Interface.SetPathSummary("Relocate Project Ultima");
			Interface.SetPathMode(true);
		}

		/// <summary>
		/// For an existing install, the move runs with RelocateCallback. Otherwise registering the
		/// path forces a package download and verifies with deploying set.
		/// </summary>
		public void PathSelect(String path)
		{
			Interface.SetPathText(path);
			Interface.SetPathMode(false);

			if (Installer.IsInstalled)
			{
				IsWorking = true;
				UpdateButtons();
				Installer.Relocate(path, RelocateCallback);
			}
			else
			{
				if (Installer.Register(path))
				{
					PatchProcessor.ForcePackage = true;
					Verify(true);
				}
				else
				{
					IsWorking = false;
					UpdateButtons();
				}
			}
		}

		/// <summary>
		/// null only re-enables the buttons. true restarts with "-relocated" so the new instance
		/// shows the message. false runs Verify again.
		/// </summary>
		private void RelocateCallback(Boolean? result)
		{
			Interface.SetPathText(Installer.InstallPath);
			Interface.SetPathMode(false);

			if (result == null)
			{
				IsWorking = false;
				UpdateButtons();
				return;
			}

			if (result == true)
			{
				if (!Restart("-relocated")) ForceExit(true);
				return;
			}

			Verify();
		}

		/// <summary>
		/// The window is created once, becomes the main window, and closing it ends the
		/// application. Every call reapplies the theme, resets status and progress, and marks the
		/// app as working.
		/// </summary>
		private void InitializeUI()
		{
			if (Interface == null)
			{
				MainWindow = Interface = new UI();
				ShutdownMode = ShutdownMode.OnMainWindowClose;
				Interface.Closed += OnInterfaceClosed;
			}

			UITheme.Update(Interface);

			ClearStatus();

			ResetProgress1();
			ResetProgress2();
			ClearSpeed();

			IsWorking = true;
			UpdateButtons();
		}

		private void OnInterfaceClosed(Object sender, EventArgs e)
		{
			if (Interface == null)
			{
				return;
			}

			// Clearing Interface first makes the forwarding helpers no-ops during the exit that
			// follows.
			Interface.Closed -= OnInterfaceClosed;
			Interface = null;

			ForceExit(true);
		}

	}
}
