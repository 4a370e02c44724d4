/*
 * Computes MD5 hex hashes of files relative to Factory.RootDirectory, either over the content or
 * over the file's length alone. The batch Compute walks a Manifest's file list in order, reporting
 * each result through an optional callback. Two static volatile flags coordinate threads: one
 * marks a running batch, the other asks it to stop early. Each FileHash splits a leading '-' or
 * '+' off the file name, so RealName is the entry without it.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using TordaVan.Patch;

namespace TordaVan.Patch.IO
{
	public sealed class FileHash
	{
		private static volatile bool _Computing;

		private static volatile bool _Interrupt;

		public static bool Processing => _Computing;

		public static bool Interrupt()
		{
			// Returns true only while a batch runs; when idle this clears the flag, so a stale
			// request cannot cancel the next batch.
			return _Interrupt = _Computing;
		}

		public static FileHash[] Compute(Manifest manifest, bool byLength)
		{
			return Compute(manifest, byLength, null);
		}

		public static FileHash[] Compute(Manifest manifest, bool byLength, Action<int, int, FileHash> onHash)
		{
			// A call made during a running batch does no hashing and returns the list Factory
			// holds for the requested mode.
			if (_Computing)
			{
				if (!byLength)
				{
					return Factory.FileHashList;
				}
				return Factory.LengthHashList;
			}
			_Computing = true;
			try
			{
				FileHash[] hashes = new FileHash[manifest.Files.Count];
				DateTime utcNow = DateTime.UtcNow;
				Output.ToConsole("Hashes: Processing");
				int count = 0;
				for (int i = 0; i < hashes.Length; i++)
				{
					// Stopping early returns the array with its remaining entries left null.
					if (_Interrupt || !Thread.CurrentThread.IsAlive || Factory.Process.HasExited || manifest.Files.Count != hashes.Length)
					{
						break;
					}
					hashes[i] = Compute(manifest.Files[i], byLength);
					// The callback receives the index, the running count (i + 1) and the new hash.
					onHash?.Invoke(i, ++count, hashes[i]);
				}
				Output.ToConsole("Hashes: Processed ({0:F2} seconds)", (DateTime.UtcNow - utcNow).TotalSeconds);
				return hashes;
			}
			finally
			{
				// Resetting both flags here means an exception or interrupt never blocks or
				// cancels the next batch.
				_Interrupt = false;
				_Computing = false;
			}
		}

		public static FileHash Compute(string file, bool byLength)
		{
			string hash = ComputeHash(file, byLength, out var size);
			return new FileHash(file, hash, size);
		}

		public static string ComputeHash(string file, bool byLength, out long size)
		{
			size = 0L;
			if (Factory.IsClient)
			{
				string fileName = Path.GetFileName(file);
				if (!string.IsNullOrWhiteSpace(fileName))
				{
					// On a client, "dir/-a.dat" is hashed from "dir/a.dat" on disk.
					file = file.Replace(fileName, fileName.TrimStart('-', '+'));
				}
			}
			// Plain concatenation, so the separator must come from the entry or the root name.
			string fullPath = Factory.RootDirectory.FullName + file;
			if (!File.Exists(fullPath))
			{
				// A missing file yields an empty hash with size 0.
				return string.Empty;
			}
			try
			{
				Stream stream = null;
				// A server first tries a memory-mapped view and falls back to a sequential read.
				if (Factory.IsServer && Factory.AcquireMappedFile(fullPath, readOnly: false, out var mmf, out var length))
				{
					stream = mmf.CreateViewStream(0L, length, MemoryMappedFileAccess.ReadWrite);
				}
				if (stream == null)
				{
					stream = Factory.OpenRead(fullPath, shared: false, FileOptions.SequentialScan);
				}
				if (stream == null)
				{
					return string.Empty;
				}
				size = stream.Length;
				using (stream)
				{
					using (MD5 md5 = MD5.Create())
					{
						// Length mode hashes the 8-byte big-endian size, e.g. 1024 as 00 00 00 00
						// 00 00 04 00, so empty files hash alike in both modes.
						if (byLength || size == 0)
						{
							return GetHashString(md5.ComputeHash(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(size))));
						}
						return GetHashString(md5.ComputeHash(stream));
					}
				}
			}
			catch (Exception errorDetail)
			{
				Output.ToConsole("Hashes: Failed", errorDetail);
			}
			return string.Empty;
		}

		private static string GetHashString(byte[] hash)
		{
			// Gives 32 uppercase hex characters.
			return BitConverter.ToString(hash).Replace("-", string.Empty).Trim();
		}

		public string RealName { get; }

		public string PrefixedName { get; }

		public string Prefix { get; }

		public string Hash { get; }

		public long Size { get; }

		public bool IsPrefixed => RealName != PrefixedName;

		public FileHash(string file, string hash, long size)
		{
			RealName = PrefixedName = file;
			Prefix = string.Empty;
			string fileName = Path.GetFileName(PrefixedName);
			if (!string.IsNullOrWhiteSpace(fileName))
			{
				// Only the first character counts: "--a" gets prefix "-" and RealName "-a".
				if (fileName.StartsWith("-"))
				{
					Prefix = "-";
				}
				else if (fileName.StartsWith("+"))
				{
					Prefix = "+";
				}
			}
			if (!string.IsNullOrWhiteSpace(Prefix))
			{
				// Only the prefix at the start of the file name goes; the folders keep theirs.
				RealName = PrefixedName.Substring(0, PrefixedName.Length - fileName.Length) + fileName.Substring(1);
			}
			Hash = hash;
			Size = size;
		}

		/// <summary>
		/// Both sides switch to '/' and drop outer slashes then spaces, so "\dir\a.dat" matches
		/// "dir/a.dat".
		/// </summary>
		public bool PathEquals(string path, StringComparison cmp)
		{
			string name = RealName;
			name = name.Replace('\\', '/');
			name = name.Trim('/');
			name = name.Trim();
			path = path.Replace('\\', '/');
			path = path.Trim('/');
			path = path.Trim();
			return string.Equals(name, path, cmp);
		}

		public override int GetHashCode()
		{
			// Prefixed and unprefixed entries for one name get the same code.
			return RealName.GetHashCode();
		}

		public override string ToString()
		{
			return Hash;
		}
	}
}
