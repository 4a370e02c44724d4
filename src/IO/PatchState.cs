#region References
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
#endregion

namespace TordaVan.Patch.IO
{
	/// <summary>
	/// The transfer of one file: its progress, its rate and the streams that write it. One state
	/// is held for each file until it is released.
	/// </summary>
	public sealed class PatchState
	{
		private static readonly ConcurrentDictionary<string, PatchState> _States = new ConcurrentDictionary<string, PatchState>(StringComparer.OrdinalIgnoreCase);

		public static PatchState AcquireState(string file)
		{
			return AcquireState(file, file);
		}

		/// <summary>
		/// The state is held under the real file name; the prefixed name is the same file.
		/// </summary>
		public static PatchState AcquireState(string file, string prefixedFile)
		{
			return _States.GetOrAdd(file, f => new PatchState(f));
		}

		public static void ReleaseState(PatchState state)
		{
			if (state == null)
			{
				return;
			}

			state.DisposeStreams();
			((ICollection<KeyValuePair<string, PatchState>>)_States).Remove(new KeyValuePair<string, PatchState>(state.File, state));
		}

		public static void ReleaseStates()
		{
			foreach (PatchState state in _States.Values)
			{
				ReleaseState(state);
			}
		}

		private readonly List<Stream> _Streams = new List<Stream>();
		private readonly Stopwatch _Clock = new Stopwatch();

		private long _Length, _Written;
		private volatile bool _Started, _Opened;

		/// <summary>
		/// The path as given, beginning with a separator.
		/// </summary>
		public string File { get; }

		public string FullName => GetFullName();

		/// <summary>
		/// Bytes written so far.
		/// </summary>
		public long Length
		{
			get { return Interlocked.Read(ref _Length); }
			set { Interlocked.Exchange(ref _Length, value); }
		}

		/// <summary>
		/// Bytes expected; -1 while unknown.
		/// </summary>
		public long Size { get; set; } = -1L;

		public bool IsComplete => Size >= 0 && Length == Size;

		public double Progress => Size > 0 ? (double)Length / Size : 0.0;

		/// <summary>
		/// The rate over the time spent in profiled calls, which read the source.
		/// </summary>
		public long BytesPerSecond
		{
			get
			{
				double seconds = _Clock.Elapsed.TotalSeconds;
				return seconds > 0 ? (long)(Length / seconds) : 0L;
			}
		}

		private PatchState(string file)
		{
			File = file;
		}

		public string GetFullName()
		{
			return Factory.RootDirectory.FullName + File;
		}

		/// <summary>
		/// Begins a transfer: makes the file's folder and starts a new clock.
		/// </summary>
		public void Start()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FullName));

			Interlocked.Exchange(ref _Written, 0L);
			_Opened = false;
			_Clock.Reset();
			_Started = true;
		}

		/// <summary>
		/// Ends a transfer and closes its streams. Length becomes the bytes that the streams
		/// wrote, which segments finishing together can't miscount.
		/// </summary>
		public void Finish()
		{
			if (!_Started)
			{
				return;
			}

			_Started = false;
			DisposeStreams();
			Length = Interlocked.Read(ref _Written);
		}

		public TResult ProfileFunction<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> func, T1 a, T2 b, T3 c)
		{
			lock (_Clock)
			{
				_Clock.Start();

				try
				{
					return func(a, b, c);
				}
				finally
				{
					_Clock.Stop();
				}
			}
		}

		/// <summary>
		/// A new writable stream on the file, shared with the transfer's other streams. The first
		/// one of a transfer empties the file, so it ends at what is written.
		/// </summary>
		public Stream AcquireStream()
		{
			lock (_Streams)
			{
				Stream stream = new StateStream(this, _Opened ? FileMode.OpenOrCreate : FileMode.Create);
				_Opened = true;
				_Streams.Add(stream);
				return stream;
			}
		}

		public void DisposeStream(Stream stream)
		{
			lock (_Streams)
			{
				_Streams.Remove(stream);
			}

			stream?.Dispose();
		}

		public void DisposeStreams()
		{
			Stream[] streams;

			lock (_Streams)
			{
				streams = _Streams.ToArray();
				_Streams.Clear();
			}

			foreach (Stream stream in streams)
			{
				stream.Dispose();
			}
		}

		/// <summary>
		/// Resets the counts after a failed transfer and drops the file if this transfer opened
		/// it; a file that it never opened stays as it was.
		/// </summary>
		public void Clear()
		{
			DisposeStreams();

			if (_Opened)
			{
				Delete();
			}

			_Opened = false;
			Interlocked.Exchange(ref _Written, 0L);
			Length = 0L;
			Size = -1L;
		}

		public void Delete()
		{
			DisposeStreams();

			if (System.IO.File.Exists(FullName))
			{
				System.IO.File.Delete(FullName);
			}
		}

		/// <summary>
		/// Counts what it writes into its state.
		/// </summary>
		private sealed class StateStream : FileStream
		{
			private readonly PatchState _State;

			public StateStream(PatchState state, FileMode mode)
				: base(state.FullName, mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)
			{
				_State = state;
			}

			public override void Write(byte[] array, int offset, int count)
			{
				base.Write(array, offset, count);
				Interlocked.Add(ref _State._Written, count);
			}
		}
	}
}
