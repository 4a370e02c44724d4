/*
 * Checks an update host for a newer launcher, a newer manifest and a list of remote file hashes,
 * and applies the resulting file changes. CheckDiffs compares remote hashes with local ones and
 * queues one FileDifference per file name. The interface then calls NotifyProcessQueue or
 * NotifyClearQueue, which releases a thread blocked in WaitForQueueAction so it can run
 * ProcessQueue or ClearQueue. ProcessQueue either fetches one package archive and unpacks entries
 * from it, or downloads files one at a time. In both cases Buffer and Segment write the file in
 * parallel chunks. The volatile flags gate re-entry and let Interrupt stop transfers and loops
 * that are already running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using TordaVan.Patch.IO;

namespace TordaVan.Patch.Client
{
	public static class PatchProcessor
	{
		/// <summary>
		/// Receives every difference passed to Enqueue, including those with Apply false.
		/// ProcessQueue sums their RemoteSize as the denominator of its package ratio.
		/// </summary>
		private static readonly ConcurrentBag<FileDifference> _Diffs = new ConcurrentBag<FileDifference>();
		/// <summary>
		/// Holds only the differences that still had Apply set when they were enqueued, in the
		/// order CheckDiffs produced them.
		/// </summary>
		private static readonly ConcurrentQueue<FileDifference> _Queue = new ConcurrentQueue<FileDifference>();

		/// <summary>
		/// Set for the whole of a ProcessQueue run, so a second call returns at once.
		/// </summary>
		private static volatile bool _Processing;
		/// <summary>
		/// _Downloading and _Unpacking both block a second concurrent transfer and keep Buffer's
		/// copy loop running. Clearing both of them makes Buffer stop at its next check.
		/// </summary>
		private static volatile bool _Downloading;
		private static volatile bool _Unpacking;
		/// <summary>
		/// Only stays true after Interrupt has actually stopped something. ProcessQueue resets it
		/// when it ends.
		/// </summary>
		private static volatile bool _Interrupt;
		
		/// <summary>
		/// When true, ProcessQueue fetches the package whatever the size ratio is.
		/// </summary>
		private static volatile bool _ForcePackage = false;

		/// <summary>
		/// Exceptions gathered by LogError until FlushErrors writes them out.
		/// </summary>
		public static ConcurrentQueue<Exception> Errors { get; private set; }

		public static bool ForcePackage
		{
			get { return _ForcePackage; }
			set { _ForcePackage = value; }
		}

		public static IEnumerable<FileDifference> Queue { get { return _Queue; } }
		public static int QueueSize { get { return _Queue.Count; } }

		static PatchProcessor()
		{
			Errors = new ConcurrentQueue<Exception>();
		}

		/// <summary>
		/// Overwrites the log file in the working directory with every queued error and then drains
		/// the queue. Any failure is swallowed, so the errors stay queued if the write throws.
		/// </summary>
		public static void FlushErrors()
		{
			try
			{
				if (Errors.Count > 0)
				{
					File.WriteAllLines(@"Project Ultima Launcher.exe.log", Errors.Select(e => e.ToString()));

					while (!Errors.IsEmpty)
					{
						Exception e;
						Errors.TryDequeue(out e);
					}
				}
			}
			catch { }
		}

		public static void LogError(Exception ex)
		{
			Errors.Enqueue(ex);
		}

		/// <summary>
		/// Clears each active work flag and counts them. Example: only a download is running, so
		/// wait is 1, _Interrupt stays true and true is returned. Buffer then sees both transfer
		/// flags cleared and breaks out. If nothing was running, _Interrupt goes back to false and
		/// false is returned.
		/// </summary>
		public static bool Interrupt()
		{
			_Interrupt = true;

			int wait = 0;

			if (_Processing)
			{
				_Processing = false;
				++wait;
			}

			if (_Downloading)
			{
				_Downloading = false;
				++wait;
			}

			if (_Unpacking)
			{
				_Unpacking = false;
				++wait;
			}

			_Interrupt = (wait > 0);
			return _Interrupt;
		}

		/// <summary>
		/// Signalled by NotifyClearQueue or NotifyProcessQueue to release a waiter in
		/// WaitForQueueAction.
		/// </summary>
		private static readonly ManualResetEventSlim _QueueWait = new ManualResetEventSlim();

		private static Action _QueueAction;
		/// <summary>
		/// Blocks only while the queue is non-empty, until a Notify call stores an action and
		/// signals. The stored action is then taken, cleared and the event reset, so each
		/// notification is used once. With no stored action, NOOP is returned.
		/// </summary>
		public static Action WaitForQueueAction
		{
			get
			{
				if (_Queue.Count > 0)
				{
					_QueueWait.Wait();
				}

				Action action = _QueueAction;
				_QueueAction = null;
				_QueueWait.Reset();

				return (action ?? NOOP);
			}
		}

		private static void NOOP() { }

		public static void NotifyClearQueue()
		{
			Output.ToConsole("Patch: Cancelled");
			_QueueAction = ClearQueue;
			_QueueWait.Set();
		}

		/// <summary>
		/// Counts the queued entries still marked Apply, since Apply may have changed after
		/// enqueueing through the public Queue view. If nothing is left to apply, this is treated
		/// as a cancel. Example: 5 queued with 3 applied logs "Applying 3 / 5 Changes".
		/// </summary>
		public static void NotifyProcessQueue()
		{
			int queueCount = 0;
			int applyCount = 0;

			foreach (FileDifference d in _Queue)
			{
				++queueCount;

				if (d.Apply)
				{
					++applyCount;
				}
			}

			if (queueCount == 0 || applyCount == 0)
			{
				NotifyClearQueue();
				return;
			}

			Output.ToConsole("Patch: Confirmed");

			if (applyCount >= queueCount)
			{
				Output.ToConsole("Patch: Applying {0} Change{1}", applyCount, (applyCount == 1 ? string.Empty : "s"));
			}
			else
			{
				Output.ToConsole("Patch: Applying {0} / {1} Change{2}", applyCount, queueCount, (queueCount == 1 ? string.Empty : "s"));
			}

			_QueueAction = ProcessQueue;
			_QueueWait.Set();
		}

		/// <summary>
		/// Turns off Apply for files under the Razor, Steam or ClassicUO folders when that
		/// component's auto-update setting is off. Every difference is still recorded in _Diffs.
		/// </summary>
		private static void Enqueue(FileDifference d)
		{
			if (d.File.StartsWith(@"\Razor\"))
			{
				if (!UserSettings.RazorSettings.AutoUpdate)
				{
					d.Apply = false;
				}
			}
			else if (d.File.StartsWith(@"\Steam\"))
			{
				if (!UserSettings.SteamSettings.AutoUpdate)
				{
					d.Apply = false;
				}
			}
			else if (d.File.StartsWith(@"\ClassicUO\"))
			{
				if (!UserSettings.ClassicUOSettings.AutoUpdate)
				{
					d.Apply = false;
				}
			}

			if (d.Apply)
			{
				_Queue.Enqueue(d);
			}

			_Diffs.Add(d);
		}

		/// <summary>
		/// Drains both collections so the next CheckDiffs starts empty.
		/// </summary>
		public static void ClearQueue()
		{
			FileDifference trash;

			while (!_Diffs.IsEmpty)
			{
				_Diffs.TryTake(out trash);
			}

			while (!_Queue.IsEmpty)
			{
				_Queue.TryDequeue(out trash);
			}
		}

		/// <summary>
		/// Resets both progress bars and the speed display, then counts each finished file against
		/// the queue size taken at the start.
		/// </summary>
		public static void ProcessQueue()
		{
			if (_Processing)
			{
				return;
			}

			PatchClient.ResetProgress1();
			PatchClient.ResetProgress2();
			PatchClient.ClearSpeed();

			int[] success = new int[3];
			int[] failure = new int[3];

			ZipArchive package = null;

			DateTime start = DateTime.UtcNow;

			int current = 0;
			// A double, so current / totals gives a fraction for the percentage display.
			double totals = _Queue.Count;

			PatchClient.UpdateProgress1(current, totals);
			PatchClient.UpdateSpeed("{0:P}", current / totals);

			_Processing = true;

			try
			{
				// Ratio of the queued diff bytes to the remote size of every known file. Example:
				// 800 of 1000 bytes is 0.8, which is at least 0.7, so the whole package is fetched
				// once. Any failure leaves package null, and each file is then downloaded on its
				// own.
				double diffs = _Queue.Sum(d => (d.Apply ? d.DiffSize : 0));
				double sizes = _Diffs.Sum(d => d.RemoteSize);

				if (_ForcePackage || (diffs / sizes) >= 0.7)
				{
					if (DownloadData("Package", out Stream data))
					{
						package = new ZipArchive(data, ZipArchiveMode.Read);
					}
				}
			}
			catch
			{
				package = null;
			}

			try
			{
				// Re-evaluated around every file. Once it turns false the loop ends, and the
				// finally block drains whatever is left.
				bool process = (_Processing && !_Interrupt && !PatchClient.Exiting);

				while (process && _Queue.TryDequeue(out FileDifference d))
				{
					Output.ToConsole("{0}: {1}", d.Action, d.File);

					PatchState s = PatchState.AcquireState(d.File, d.PrefixedFile);

					// Checked again after acquiring the state, so a file reached after an
					// interrupt counts as failed instead of being transferred.
					process = (_Processing && !_Interrupt && !PatchClient.Exiting);

					switch (d.Action)
					{
						// Slots 0 to 2 count Create, Update and Delete. The summary loop maps slot
						// i back to FileAction (i + 1).
						case FileAction.Create: if (process && Update(s, package)) ++success[0]; else ++failure[0]; break;
						case FileAction.Update: if (process && Update(s, package)) ++success[1]; else ++failure[1]; break;
						case FileAction.Delete: if (process && Delete(s)) ++success[2]; else ++failure[2]; break;
						// Entries with no action have their Length set to Size so their state
						// reads as finished before it is released.
						default:
							s.Length = s.Size;
							s.DisposeStreams();
							break;
					}

					++current;

					PatchClient.UpdateProgress1(current, totals);
					PatchClient.UpdateSpeed("{0:P}", current / totals);

					PatchState.ReleaseState(s);

					process = (_Processing && !_Interrupt && !PatchClient.Exiting);
				}
			}
			catch (Exception e)
			{
				Output.ToConsole("Patch: Failed", e);
				LogError(e);
			}
			finally
			{
				// Runs even after an exception: releases all states, disposes the package and its
				// temp stream, and empties both collections.
				PatchState.ReleaseStates();

				package?.Dispose();
				ClearQueue();
			}

			try
			{
				PatchClient.FillProgress1(totals);
				PatchClient.UpdateSpeed("{0:P}", current / totals);

				bool hadFails = false;

				for (int i = 0; i < success.Length && i < failure.Length; ++i)
				{
					FileAction action = (FileAction)(i + 1);
					Output.ToConsole("{0}: {1:#,0} Succeeded, {2:#,0} Failed", action, success[i], failure[i]);

					if (failure[i] > 0)
						hadFails = true;
				}

				Output.ToConsole("Patch: Complete ({0:F2} seconds)", (DateTime.UtcNow - start).TotalSeconds);

				// Any failed file discards the local manifest record.
				if (hadFails)
				{
					Factory.Manifest.Delete();
					Factory.Manifest.Unload();
				}
			}
			finally
			{
				// Always clears both flags so a later ProcessQueue or Interrupt starts fresh.
				_Processing = false;
				_Interrupt = false;
			}
		}

		/// <summary>
		/// Copies state.Size bytes from src in chunks of FileBufferSize, with at most FileTaskCount
		/// writes in flight. Example: 10 MB with 1 MB chunks gives 10 chunks, and a task count of 4
		/// gives 4 slots. A negative size returns before any stream is acquired. A zero size
		/// acquires and disposes one stream and copies nothing.
		/// </summary>
		private static void Buffer(PatchState state, Stream src)
		{
			long length = state.Size;

			if (length < 0)
				return;

			Stream file = state.AcquireStream();

			try
			{
				if (length == 0)
					return;

				int chunk = UserSettings.PatchSettings.FileBufferSize;
				int chunks = (int)Math.Ceiling((double)length / chunk);
				int count = Math.Min(UserSettings.PatchSettings.FileTaskCount, chunks);

				Task[] tasks = new Task[count];

				if (tasks.Length == 0)
					return;

				for (int i = 0; i < tasks.Length; ++i)
				{
					// _EmptyTask marks a free slot. It is already complete, so WaitAny and WaitAll
					// return for it immediately.
					tasks[i] = _EmptyTask;
				}

				int fail = -1;
				long offset = 0;

				while (offset < length)
				{
					if ((!_Downloading && !_Unpacking) || PatchClient.Exiting)
						break;

					for (int i = 0; i < tasks.Length; ++i)
					{
						if ((!_Downloading && !_Unpacking) || PatchClient.Exiting)
						{
							fail = i;
							break;
						}

						Task t = tasks[i];

						// A busy slot is skipped until its write completes. A cancelled or faulted
						// write ends the copy.
						if (t != _EmptyTask)
						{
							if (t.IsCanceled || t.IsFaulted)
							{
								fail = i;
								break;
							}

							if (!t.IsCompleted)
								continue;
						}

						// Segment sets segment to the number of bytes it actually read, so offset
						// advances by the real count.
						long segment = Math.Min(chunk, length - offset);
						tasks[i] = t = Segment(state, src, offset, ref segment) ?? _EmptyTask;
						offset += segment;

						if (t == _EmptyTask || t.IsCanceled || t.IsFaulted)
						{
							fail = i;
							break;
						}
					}

					if (fail >= 0)
					{
						// The failed slot is freed so the final WaitAll does not rethrow that
						// slot's fault.
						tasks[fail] = _EmptyTask;
						break;
					}

					// Blocks until some slot is complete. It returns at once if a free slot is
					// left after the refill pass.
					int index = Task.WaitAny(tasks);

					if (index >= 0)
					{
						Task t = tasks[index];

						if (t.IsCanceled || t.IsFaulted)
						{
							fail = index;
						}
						else if (t.IsCompleted)
						{
							tasks[index] = _EmptyTask;
						}
					}

					if (fail >= 0)
					{
						tasks[fail] = _EmptyTask;
						break;
					}
				}

				// Lets the remaining writes finish before the finally block disposes the stream
				// acquired above.
				Task.WaitAll(tasks);

				for (int i = 0; i < tasks.Length; ++i)
				{
					tasks[i] = null;
				}
			}
			finally
			{
				state.DisposeStream(file);
			}
		}

		/// <summary>
		/// Needs a package and no unpack already running. The entry is looked up by the file path
		/// with its leading dots and slashes removed; for example "\Razor\a.dll" becomes
		/// "Razor\a.dll".
		/// </summary>
		private static bool UnpackFile(PatchState s, ZipArchive a)
		{
			if (_Unpacking || PatchClient.Exiting || a == null)
				return false;

			ZipArchiveEntry e = a.GetEntry(s.File.TrimStart('.', '/', '\\'));

			if (e == null)
				return false;

			PatchClient.ResetProgress2();
			PatchClient.ClearSpeed();

			_Unpacking = true;

			try
			{
				Output.ToConsole("Unpack: {0}", s.File);

				s.Start();

				using (Stream src = e.Open())
				{
					s.Length = 0L;
					// Size is the entry's uncompressed length, which Buffer copies in full.
					s.Size = e.Length;

					if (s.Size >= 0)
						Buffer(s, src);
				}

				s.Finish();

				return s.IsComplete;
			}
			catch (Exception ex)
			{
				Output.ToConsole("Unpack: Failed", ex);
				LogError(ex);
			}
			finally
			{
				// Finish runs again here so failure paths are finished too. An incomplete file is
				// reported (unless interrupted) and cleared.
				s.Finish();

				if (!s.IsComplete)
				{
					if (!_Interrupt) 
						Output.ToConsole("Unpack: Failed ({0:#,0} / {1:#,0}) [{2:P}]", s.Length, s.Size, s.Progress);

					s.Clear();
				}

				PatchClient.ResetProgress2();
				PatchClient.ClearSpeed();

				_Unpacking = false;
			}

			return false;
		}

		/// <summary>
		/// Downloads one file over HTTP into its state. Paths under temp/ are requests made by
		/// DownloadData. Example: "\temp\Hashes.tmp" becomes "temp/Hashes.tmp", then Substring(5,
		/// 6) gives "Hashes", with the verb Request.
		/// </summary>
		public static bool DownloadFile(PatchState s)
		{
			if (_Downloading || PatchClient.Exiting)
				return false;

			PatchClient.ResetProgress2();
			PatchClient.ClearSpeed();

			_Downloading = true;

			string path = s.File.Replace('\\', '/').Trim('/');

			bool tmp = path.StartsWith("temp/", StringComparison.OrdinalIgnoreCase);
			string verb = (tmp ? "Request" : "Download");

			try
			{
				if (tmp)
				{
					int len = path.Length - 5;

					if (path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
						len -= 4;

					path = path.Substring(5, len);
				}

				Output.ToConsole(verb + ": " + path.Replace('/', '\\'));

				s.Start();

				// The host and port come from the patch settings, and the path is appended
				// unencoded.
				string uri = String.Format(@"http://{0}:{1}/{2}", UserSettings.PatchSettings.UpdateHost, UserSettings.PatchSettings.UpdatePort, path);

				using (WebClient wc = new WebClient() { UseDefaultCredentials = true, Proxy = WebRequest.DefaultWebProxy })
				{
					if (wc.Proxy != null)
						wc.Proxy.Credentials = CredentialCache.DefaultCredentials;

					wc.Headers["User-Agent"] = String.Format("{0}/{1}", PatchClient.AppName, PatchClient.AppVersion);
					wc.Headers["Accept"] = "*/*";

					using (Stream src = wc.OpenRead(uri))
					{
						string info = wc.ResponseHeaders[HttpResponseHeader.ContentLength];

						// A missing or unparsable Content-Length gives -1, and then nothing is
						// copied.
						if (info == null || !long.TryParse(info, out long length))
							length = -1;

						s.Length = 0L;
						s.Size = length;

						if (length >= 0)
							Buffer(s, src);
					}
				}

				s.Finish();

				return s.IsComplete;
			}
			catch (WebException e)
			{
				Output.ToConsole(verb + ": Failed", e);

				// Connection failures are shown but not added to Errors, so an unreachable host
				// does not fill the log.
				if (e.Status != WebExceptionStatus.ConnectFailure)
					LogError(e);
			}
			catch (Exception e)
			{
				Output.ToConsole(verb + ": Failed", e);
				LogError(e);
			}
			finally
			{
				s.Finish();

				if (!s.IsComplete)
				{
					if (!_Interrupt)
						Output.ToConsole("{0}: Failed ({1:#,0} / {2:#,0}) [{3:P}]", verb, s.Length, s.Size, s.Progress);

					s.Clear();
				}

				PatchClient.ResetProgress2();
				PatchClient.ClearSpeed();

				_Downloading = false;
			}

			return false;
		}

		/// <summary>
		/// Ensures a hidden temp directory and downloads the query into "\temp\&lt;query&gt;.tmp".
		/// On success the caller owns a stream opened with DeleteOnClose, so disposing it removes
		/// the temp file. On failure the file is deleted here.
		/// </summary>
		public static bool DownloadData(string query, out Stream data)
		{
			data = null;

			try
			{
				if (!Directory.Exists("temp"))
				{
					DirectoryInfo info = Directory.CreateDirectory("temp");
					info.Attributes |= (FileAttributes.Hidden | FileAttributes.Temporary | FileAttributes.NotContentIndexed | FileAttributes.IntegrityStream);
				}
			}
			catch { }

			PatchState s = PatchState.AcquireState(String.Format(@"{0}temp{0}{1}.tmp", Path.DirectorySeparatorChar, query));

			try
			{
				if (DownloadFile(s) && s.IsComplete)
				{
					FileInfo info = new FileInfo(s.GetFullName());

					if (info.Exists)
					{
						data = Factory.OpenRead(info.FullName, false, FileOptions.DeleteOnClose);
						return true;
					}
				}
				
				s.Delete();
				return false;
			}
			catch
			{
				s.Delete();
				return false;
			}
			finally
			{
				PatchState.ReleaseState(s);
			}
		}

		/// <summary>
		/// An empty response gives String.Empty and true. Otherwise the reader's buffer is capped
		/// at the stream length or FileBufferSize, and a byte order mark is honoured.
		/// </summary>
		public static bool DownloadString(string query, out string data)
		{
			data = null;

			if (DownloadData(query, out Stream s))
			{
				if (s.Length == 0)
				{
					s.Dispose();
					data = String.Empty;
					return true;
				}

				int length = (int)Math.Min(s.Length, Factory.FileBufferSize);

				using (StreamReader sr = new StreamReader(s, Encoding.UTF8, true, length))
				{
					data = sr.ReadToEnd();
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// A completed task shared as the free-slot marker in Buffer.
		/// </summary>
		private static readonly Task _EmptyTask = Task.WhenAll(Array.Empty<Task>());

		/// <summary>
		/// Reads the chunk synchronously into a buffer, timed through the state, then seeks and
		/// starts an async write at offset. The continuation adds to Length and disposes the stream
		/// and buffer. A failed seek or write start is tried 100 times in total, and the last
		/// exception is rethrown.
		/// </summary>
		private static Task<long> Segment(PatchState state, Stream source, long offset, ref long segment)
		{
			if (state == null || source == null || offset < 0 || segment < 0)
				return null;

			Stream file = state.AcquireStream();

			if (file == null)
				return null;

			StreamBuffer buffer = new StreamBuffer(segment);
			segment = state.ProfileFunction<Stream, long, long, long>(buffer.ReadFromStream, source, 0, segment);

			int retry = 100;

			while (--retry >= 0)
			{
				try
				{
					file.Seek(offset, SeekOrigin.Begin);

					return buffer
						.WriteToStreamAsync(file, 0, segment)
						.ContinueWith(t => SegmentComplete(state, buffer, file, offset, t.Result));
				}
				catch
				{
					if (retry <= 0)
						throw;
				}
			}

			return null;
		}

		/// <summary>
		/// Runs when one chunk's write finishes. It adds the chunk to the running Length and
		/// reports progress and speed against Size.
		/// </summary>
		private static long SegmentComplete(PatchState state, StreamBuffer buffer, Stream file, long offset, long segment)
		{
			if (state == null || buffer == null || file == null || offset < 0 || segment < 0)
				return 0L;

			state.Length += segment;

			PatchClient.UpdateProgress2(state.Length, state.Size);
			PatchClient.UpdateSpeed(state.BytesPerSecond);

			state.DisposeStream(file);
			buffer.Dispose();

			return segment;
		}

		/// <summary>
		/// Up to three attempts. Each attempt tries the package entry first and falls back to an
		/// HTTP download. An interrupt or exit stops further attempts.
		/// </summary>
		private static bool Update(PatchState s, ZipArchive a)
		{
			int retry = 3;

			while (--retry >= 0 && !PatchClient.Exiting && !_Interrupt)
			{
				if (UnpackFile(s, a) || DownloadFile(s))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Zeroes the state first. A file that is already missing still succeeds when the state
		/// reports complete, and a failed delete returns false.
		/// </summary>
		private static bool Delete(PatchState s)
		{
			s.Length = s.Size = 0L;
			s.DisposeStreams();

			string path = Installer.CombinePath(s.File);

			if (File.Exists(path))
			{
				try
				{
					File.Delete(path);
				}
				catch
				{
					return false;
				}
			}

			return s.IsComplete;
		}

		/// <summary>
		/// Fetches the published version string via the "Version" request.
		/// </summary>
		public static bool CheckUpdate()
		{
			Output.ToConsole("Update: Fetching");

			if (DownloadString("Version", out string version))
				return CheckUpdate(version);

			Output.ToConsole("Update: Failed");

			return false;
		}

		/// <summary>
		/// Returns true only when a newer launcher was downloaded and swapped in. An unparsable
		/// version, an equal or older version, or a declined prompt returns false.
		/// </summary>
		private static bool CheckUpdate(string version)
		{
			if (!Version.TryParse(version, out Version ver))
			{
				Output.ToConsole("Update: Unavailable");
				return false;
			}

			Output.ToConsole("Update: Processing");
			Output.ToConsole("Update: Published {0}", ver);
			Output.ToConsole("Update: Installed {0}", PatchClient.AppVersion);

			if (ver <= PatchClient.AppVersion)
			{
				Output.ToConsole("Update: Current");
				return false;
			}

			if (!UserSettings.PatchSettings.AutoUpdate)
			{
				try
				{
					Window w = PatchClient.Instance.Interface;

					// Shown through the window's Dispatcher because this may run off the UI
					// thread. Yes is the default button.
					MessageBoxResult r = w.Dispatcher.Invoke(() => MessageBox.Show(
						w,
						"An update is available for Project Ultima\nDo you want to download and install it now?",
						("Update Available (" + ver + ")"),
						MessageBoxButton.YesNo,
						MessageBoxImage.Question,
						MessageBoxResult.Yes
					));

					if (r != MessageBoxResult.Yes)
					{
						Output.ToConsole("Update: Cancelled");
						return false;
					}
				}
				catch (Exception ex)
				{
					Output.ToConsole("Update: Ignored", ex);
					return false;
				}
			}

			PatchState s = PatchState.AcquireState(Path.DirectorySeparatorChar + "Project Ultima Launcher.exe.bin");

			try
			{
				if (!DownloadFile(s))
				{
					Output.ToConsole("Update: Failed");
					return false;
				}

				string exe = Path.Combine(Factory.BaseDirectory.FullName, "Project Ultima Launcher.exe");
				string bak = Path.Combine(Factory.RootDirectory.FullName, @"Project Ultima Launcher.exe.bak");

				// An old backup is removed first because File.Move fails when the target exists.
				if (File.Exists(bak))
					File.Delete(bak);

				// The running executable is moved aside to the backup before the downloaded binary
				// takes its name.
				File.Move(exe, bak);

				string src = s.FullName;
				string dst = Installer.CombinePath("Project Ultima Launcher.exe");

				try
				{
					File.Move(src, dst);
				}
				catch
				{
					// The old launcher goes back in place when the new one can't be moved in.
					File.Move(bak, exe);
					throw;
				}

				Output.ToConsole("Update: Success");
				return true;
			}
			catch (Exception ex)
			{
				Output.ToConsole("Update: Failed", ex);
				return false;
			}
			finally
			{
				s.Finish();
				PatchState.ReleaseState(s);
			}
		}

		/// <summary>
		/// Fetches the manifest text via the "Manifest" request.
		/// </summary>
		public static bool CheckManifest()
		{
			Output.ToConsole("Manifest: Fetching");

			if (DownloadData("Manifest", out Stream data))
				return CheckManifest(data);

			Output.ToConsole("Manifest: Failed");

			return false;
		}

		/// <summary>
		/// The first non-blank line, with its brackets trimmed, is the version; for example
		/// "[1.2.3]" becomes 1.2.3. An unparsable version throws and gives false. A loaded manifest
		/// with an equal or newer version returns true unchanged. Otherwise the remaining non-blank
		/// lines replace the file list, and the manifest is marked loaded and updated and then
		/// saved.
		/// </summary>
		private static bool CheckManifest(Stream manifest)
		{
			Output.ToConsole("Manifest: Processing");

			Version version = null;

			List<string> files = null;

			try
			{
				// Parse Manifest.
				using (StreamReader sr = new StreamReader(manifest))
				{
					string line = String.Empty;

					// Get first non-empty line, if any.
					while (!sr.EndOfStream)
					{
						line = sr.ReadLine();

						if (!String.IsNullOrWhiteSpace(line))
							break;
					}

					// Clean up first line significance.
					if (!String.IsNullOrWhiteSpace(line))
					{
						line = line.Trim();
						line = line.Trim('[', ']');
					}

					// Ensure first line has actual data.
					if (String.IsNullOrWhiteSpace(line))
					{
						Output.ToConsole("Manifest: Failed");
						return false;
					}

					// Parse first line for version info.
					version = new Version(line);

					// Abort when version is outdated or unchanged.
					if (Factory.Manifest.IsLoaded && Factory.Manifest.Version >= version)
					{
						Output.ToConsole("Manifest: Current");
						return true;
					}

					// Parse remaining lines for file information.
					files = new List<string>(512);

					while (!sr.EndOfStream)
					{
						line = sr.ReadLine() ?? String.Empty;
						line = line.Trim();

						if (String.IsNullOrWhiteSpace(line))
							continue;

						files.Add(line);
					}
				}

				Factory.Manifest.Version = version;
				Factory.Manifest.Clear();
				Factory.Manifest.Files.AddRange(files);

				Factory.Manifest.IsLoaded = true;
				Factory.Manifest.IsUpdated = true;
				Factory.Manifest.Save();

				Output.ToConsole("Manifest: Updated");
				return true;
			}
			catch (Exception ex)
			{
				Output.ToConsole("Manifest: Failed", ex);
				return false;
			}
			finally
			{
				if (files != null)
				{
					files.Clear();
					files.TrimExcess();
				}

				// Closing the stream also removes its DeleteOnClose temp file.
				manifest?.Close();
				manifest?.Dispose();
			}
		}

		/// <summary>
		/// Fetches the tab-separated hash list via the "Hashes" request.
		/// </summary>
		public static bool CheckDiffs()
		{
			Output.ToConsole("Patch: Fetching");

			if (DownloadData("Hashes", out Stream data))
				return CheckDiffs(data);

			Output.ToConsole("Patch: Failed");

			return false;
		}

		/// <summary>
		/// Lines with fewer than three tab fields are skipped. Every difference built here is
		/// passed to Enqueue.
		/// </summary>
		private static bool CheckDiffs(Stream data)
		{
			Output.ToConsole("Patch: Processing");

			List<string[]> remote = null;

			Dictionary<string, FileDifference> diffs = null;

			try
			{
				// Parse remote hashes.
				using (StreamReader sr = new StreamReader(data))
				{
					remote = new List<string[]>(512);

					while (!sr.EndOfStream)
					{
						string line = sr.ReadLine() ?? String.Empty;
						line = line.Trim();

						if (String.IsNullOrWhiteSpace(line))
							continue;

						string[] s = line.Split('\t');

						if (s.Length < 3) // 0=file; 1=hash; 2=fullhash; 3=size;
							continue;

						remote.Add(s);
					}
				}

				// If the manifest was not updated, column 2 is compared against LengthHashList.
				// Otherwise column 1 is compared against FileHashList.
				bool oldManifest = !Factory.Manifest.IsUpdated;

				// Fill remote FileHash array.
				FileHash[] remoteHashes = new FileHash[remote.Count];

				for (int i = 0; i < remote.Count && i < remoteHashes.Length; ++i)
				{
					string[] s = remote[i];

					// A missing or unparsable size becomes -1.
					if (s.Length <= 3 || !long.TryParse(s[3], out long length))
						length = -1;

					remoteHashes[i] = new FileHash(
						s[0],  // RealName
						s[oldManifest ? 2 : 1], // FullHash / Hash
						length
					);
				}

				// Obtain local FileHash array, full or quick.
				FileHash[] localHashes = (oldManifest ? Factory.LengthHashList : Factory.FileHashList);

				// Compare hashes in order to obtain differences.
				diffs = new Dictionary<string, FileDifference>(Math.Max(localHashes.Length, remoteHashes.Length));

				// Compare remote hashes against local hashes.
				foreach (FileHash rh in remoteHashes)
				{
					// Keyed by RealName, so the first remote line for a name wins. Outcomes:
					// missing locally gives None for prefix "-" and Create otherwise. The same
					// hash gives Delete for "-" and None otherwise. A different hash gives Delete
					// for "-", None for "+" and Update otherwise.
					if (!diffs.ContainsKey(rh.RealName) || diffs[rh.RealName] == null)
					{
						FileHash lh = localHashes.FirstOrDefault(h => h.RealName == rh.RealName);

						if (lh == null || String.IsNullOrWhiteSpace(lh.Hash))
						{
							// File does not exist locally.
							if (rh.Prefix == "-")
							{
								// Download: Optional
								diffs[rh.RealName] = new FileDifference(lh, rh, FileAction.None);
							}
							else
							{
								// Download: Required
								diffs[rh.RealName] = new FileDifference(lh, rh, FileAction.Create);
							}
						}
						else if (lh.Hash == rh.Hash)
						{
							// Local hash same as remote.
							if (rh.Prefix == "-")
							{
								diffs[rh.RealName] = new FileDifference(lh, rh, FileAction.Delete);
							}
							else
							{
								// Silent: Ignore
								diffs[rh.RealName] = new FileDifference(lh, rh, FileAction.None);
							}
						}
						else
						{
							// Local hash different than remote.
							switch (rh.Prefix)
							{
								case "-":
									diffs[rh.RealName] = new FileDifference(lh, rh, FileAction.Delete);
									break;
								case "+":
									// Download: Optional
									diffs[rh.RealName] = new FileDifference(lh, rh, FileAction.None);
									break;
								default:
									diffs[rh.RealName] = new FileDifference(lh, rh, FileAction.Update);
									break;
							}
						}
					}
				}

				// Compare local hashes against remote hashes.
				foreach (FileHash lh in localHashes)
				{
					// Every remote name is already a key, so this pass adds local files with no
					// remote entry, and those become Delete.
					if (!diffs.ContainsKey(lh.RealName) || diffs[lh.RealName] == null)
					{
						FileHash rh = remoteHashes.FirstOrDefault(h => h.RealName == lh.RealName);

						if (rh == null || String.IsNullOrWhiteSpace(rh.Hash))
						{
							diffs[lh.RealName] = new FileDifference(lh, rh, FileAction.Delete);
						}
						else if(rh.Hash == lh.Hash)
						{
							if (rh.Prefix == "-")
							{
								diffs[lh.RealName] = new FileDifference(lh, rh, FileAction.Delete);
							}
							else
							{
								// Silent: Ignore
								diffs[lh.RealName] = new FileDifference(lh, rh, FileAction.None);
							}
						}
						else
						{
							switch (rh.Prefix)
							{
								case "-":
									diffs[lh.RealName] = new FileDifference(lh, rh, FileAction.Delete);
									break;
								case "+":
									// Download: Optional
									diffs[lh.RealName] = new FileDifference(lh, rh, FileAction.None);
									break;
								default:
									diffs[lh.RealName] = new FileDifference(lh, rh, FileAction.Update);
									break;
							}
						}
					}
				}

				// Assign diffs to queue.
				foreach (FileDifference d in diffs.Values)
				{
					Enqueue(d);
				}

				// Counts only the entries that went into the queue, not those Enqueue turned off.
				if (_Queue.Count > 0)
					Output.ToConsole("Patch: Queued {0:#,0} Change{1}", _Queue.Count, (_Queue.Count == 1 ? string.Empty : "s"));
				else
					Output.ToConsole("Patch: Current");

				return true;
			}
			catch (Exception ex)
			{
				Output.ToConsole("Patch: Failed", ex);
				return false;
			}
			finally
			{
				if (remote != null)
				{
					remote.Clear();
					remote.TrimExcess();
				}

				// Clears only the local dictionary. The differences stay referenced by _Diffs and
				// _Queue.
				diffs?.Clear();
			}
		}
	}
}
