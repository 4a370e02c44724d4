#region References
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TordaVan.Patch;
using TordaVan.Patch.Client;
using TordaVan.Patch.IO;
using Xunit;
#endregion

// Factory holds the process-wide root folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TordaVan.Patch.Tests
{
	public sealed class CoreTests : IDisposable
	{
		private static readonly string S = Path.DirectorySeparatorChar.ToString();

		private readonly DirectoryInfo _Root;

		public CoreTests()
		{
			_Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "patch-" + Guid.NewGuid().ToString("N")));
			Factory.RootDirectory = _Root;
			Factory.IsClient = true;
		}

		public void Dispose()
		{
			PatchState.ReleaseStates();
			_Root.Delete(true);
		}

		private string WriteFile(string file, byte[] data)
		{
			string path = _Root.FullName + file;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, data);
			return path;
		}

		[Fact]
		public void ManifestSavesAndLoadsBackSkippingCommentsAndSeesAHigherVersion()
		{
			var path = Path.Combine(_Root.FullName, "manifest.lst");
			var saved = new Manifest(path) { Version = new Version(1, 2, 3, 4) };
			saved.Files.Add(S + "client.exe");
			saved.Save();
			Assert.True(saved.Refresh());
			Assert.Equal(new[] { S + "client.exe" }, saved.Files);
			File.AppendAllLines(path, new[] { "# a comment", "[bad]", "", S + "Razor" + S + "Razor.exe" });

			var loaded = new Manifest(path);
			Assert.True(loaded.Load());
			Assert.Equal(new Version(1, 2, 3, 4), loaded.Version);
			Assert.Equal(new[] { S + "client.exe", S + "Razor" + S + "Razor.exe" }, loaded.Files);

			Assert.True(loaded.Refresh());
			Assert.False(loaded.IsUpdated);

			saved.Version = new Version(1, 3);
			saved.Save();
			Assert.True(loaded.Refresh());
			Assert.True(loaded.IsUpdated);
		}

		[Fact]
		public void FileHashComputesFullAndLengthHashesOverTheRootFolder()
		{
			var data = Encoding.ASCII.GetBytes("patch data");
			WriteFile(S + "client.exe", data);
			WriteFile(S + "Razor" + S + "Some-Tool" + S + "old.dll", data);

			var manifest = new Manifest();
			manifest.Files.AddRange(new[] { S + "client.exe", S + "missing.dll", S + "Razor" + S + "Some-Tool" + S + "-old.dll" });

			var full = FileHash.Compute(manifest, false);
			var quick = FileHash.Compute(manifest, true);

			using (var md5 = MD5.Create())
			{
				Assert.Equal(BitConverter.ToString(md5.ComputeHash(data)).Replace("-", ""), full[0].Hash);
			}

			Assert.Equal(data.Length, full[0].Size);
			Assert.NotEqual(full[0].Hash, quick[0].Hash);
			Assert.Equal(quick[0].Hash, quick[2].Hash);
			Assert.Equal(string.Empty, full[1].Hash);

			// Only the prefix of the file name goes; the folder keeps its hyphen.
			Assert.Equal("-", full[2].Prefix);
			Assert.Equal(S + "Razor" + S + "Some-Tool" + S + "old.dll", full[2].RealName);
			Assert.Equal(full[0].Hash, full[2].Hash);
		}

		[Fact]
		public void FileDifferenceSkipsWhileNotAppliedAndSizesTheChange()
		{
			var local = new FileHash(S + "a.dll", "A", 500);
			var remote = new FileHash(S + "a.dll", "B", 300);

			var update = new FileDifference(local, remote, FileAction.Update);
			Assert.True(update.Apply);
			Assert.Equal(-200, update.DiffSize);
			Assert.Equal("-200 B", update.DiffSizeFormatted);

			update.Apply = false;
			Assert.Equal(FileAction.Skip, update.Action);
			update.Apply = true;
			Assert.Equal(FileAction.Update, update.Action);

			Assert.False(new FileDifference(null, remote, FileAction.None).Apply);
			Assert.False(new FileDifference(local, remote, FileAction.Skip).Apply);
		}

		[Fact]
		public void JsonRoundTripsASettingsDocumentAndRefusesMalformedText()
		{
			var text = "{\"PatchSettings\": {\"AutoUpdate\": true, \"UpdateHost\": \"a \\\"b\\\"\\\\c\", \"UpdatePort\": 2595},"
				+ " \"ClassicUOSettings\": {\"ReconnectDelay\": \"00:01:30\", \"Scale\": 1.5, \"List\": [1, null, false], \"Empty\": {}}}";

			var decoded = (Dictionary<string, object>)Json.Decode(text);
			var again = (Dictionary<string, object>)Json.Decode(Json.Encode(decoded));

			var patch = (Dictionary<string, object>)again["PatchSettings"];
			Assert.Equal(true, patch["AutoUpdate"]);
			Assert.Equal("a \"b\"\\c", patch["UpdateHost"]);
			Assert.Equal(2595L, patch["UpdatePort"]);

			var cuo = (Dictionary<string, object>)again["ClassicUOSettings"];
			Assert.Equal("00:01:30", cuo["ReconnectDelay"]);
			Assert.Equal(1.5, cuo["Scale"]);
			Assert.Equal(new object[] { 1L, null, false }, (List<object>)cuo["List"]);
			Assert.Empty((Dictionary<string, object>)cuo["Empty"]);

			// Values that are no JSON type are written as their text.
			Assert.Equal("{\"d\":\"00:01:30\"}", Json.Encode(new Dictionary<string, object> { { "d", TimeSpan.FromSeconds(90) } }));

			foreach (var bad in new[] { "{\"a\": }", "{\"a\" 1}", "[1, 2", "{\"a\": 1} x", "tru", "\"open" })
			{
				Assert.Throws<FormatException>(() => Json.Decode(bad));
			}
		}

		/// <summary>
		/// Writes data the way PatchProcessor.Buffer and Segment do: one stream held open, and a
		/// stream a segment, each written at its offset from a StreamBuffer, all at once. The
		/// state expects size bytes, or all of data when size is -1.
		/// </summary>
		private static PatchState Transfer(string file, byte[] data, int chunk, long size = -1)
		{
			var state = PatchState.AcquireState(file);
			state.Start();
			state.Length = 0L;
			state.Size = size < 0 ? data.Length : size;

			var source = new MemoryStream(data);
			var held = state.AcquireStream();
			var tasks = new List<Task>();

			for (long offset = 0; offset < state.Size; offset += chunk)
			{
				var stream = state.AcquireStream();
				var buffer = new StreamBuffer(chunk);
				long segment = state.ProfileFunction<Stream, long, long, long>(buffer.ReadFromStream, source, 0, Math.Min(chunk, state.Size - offset));
				stream.Seek(offset, SeekOrigin.Begin);

				tasks.Add(buffer.WriteToStreamAsync(stream, 0, segment).ContinueWith(t =>
				{
					state.Length += t.Result;
					state.DisposeStream(stream);
					buffer.Dispose();
				}));
			}

			Task.WaitAll(tasks.ToArray());
			state.DisposeStream(held);
			state.Finish();
			state.Finish();
			return state;
		}

		[Fact]
		public void PatchStateWritesAFileInSegmentsOverALongerOldCopy()
		{
			var data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray();
			var path = WriteFile(S + "Razor" + S + "Razor.exe", new byte[30000]);

			var state = Transfer(S + "Razor" + S + "Razor.exe", data, 1000);

			Assert.True(state.IsComplete);
			Assert.Equal(1.0, state.Progress);
			Assert.Equal(data, File.ReadAllBytes(path));
		}

		[Fact]
		public void PatchStateFailsWhenTheSourceEndsBeforeItsSize()
		{
			Assert.Throws<EndOfStreamException>(() => Transfer(S + "short.bin", new byte[2500], 1000, 4000));

			var state = PatchState.AcquireState(S + "short.bin");
			state.Finish();
			Assert.False(state.IsComplete);
		}

		[Fact]
		public void PatchStateClearDropsOnlyWhatTheTransferWrote()
		{
			var kept = WriteFile(S + "kept.dll", new byte[] { 1, 2, 3 });
			var state = PatchState.AcquireState(S + "kept.dll");
			state.Start();
			state.Finish();
			state.Clear();
			Assert.True(File.Exists(kept));
			Assert.False(state.IsComplete);

			var partial = PatchState.AcquireState(S + "temp" + S + "Hashes.tmp");
			partial.Start();
			partial.Size = 10;
			partial.DisposeStream(partial.AcquireStream());
			partial.Finish();
			Assert.False(partial.IsComplete);
			partial.Clear();
			Assert.False(File.Exists(partial.FullName));
		}

		private static bool ParseFlag(string input, out int value)
		{
			value = input == "on" ? 1 : 0;
			return input == "on" || input == "off";
		}

		[Fact]
		public void ParseHandlerCallsAPrivateOrPublicTryParseOfTheValueType()
		{
			object value;
			var flag = new ParseHandlerAttribute(typeof(CoreTests), "ParseFlag", typeof(int));
			Assert.True(flag.Handle("on", out value));
			Assert.Equal(1, value);
			Assert.False(flag.Handle("maybe", out value));

			Assert.True(new ParseHandlerAttribute(typeof(bool), "TryParse").Handle("True", out value));
			Assert.Equal(true, value);
		}
	}
}
