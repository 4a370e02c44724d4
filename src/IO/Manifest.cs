/*
 * Keeps a version and an ordered list of file entries and reads or writes them as a text file. A
 * "[version]" line carries the version, every other non-blank line not starting with '#' is one
 * entry. Load replaces the list and decides IsUpdated by comparing against the version held before
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TordaVan.Patch.IO
{
	public class Manifest
	{
		/// <summary>
		/// Fallback version when none is set or parsed.
		/// </summary>
		private static readonly Version _V0000 = new Version(0, 0, 0, 0);

		public bool IsLoaded { get; set; }

		public bool IsUpdated { get; set; }

		public FileInfo Document { get; set; }

		public Version Version { get; set; }

		public List<string> Files { get; }

		public Manifest()
			: this(null)
		{
		}

		public Manifest(string path)
		{
			Version = _V0000;
			Files = new List<string>(1024);
			if (!string.IsNullOrWhiteSpace(path))
			{
				Document = new FileInfo(path);
			}
		}

		public void Clear()
		{
			Files.Clear();
		}

		public void Delete()
		{
			if (Document != null)
			{
				Document.Refresh();
				if (Document.Exists)
				{
					Document.Delete();
					Document.Refresh();
				}
			}
		}

		public bool Refresh()
		{
			return Load(Document);
		}

		public void Save()
		{
			Save(Document);
		}

		/// <summary>
		/// The target falls back to Document, then "manifest.lst" in the working directory; the
		/// first target becomes Document if none was set.
		/// </summary>
		public void Save(FileInfo manifest)
		{
			if (manifest == null)
			{
				manifest = Document;
			}
			if (manifest == null)
			{
				manifest = new FileInfo("manifest.lst");
			}
			if (Document == null)
			{
				Document = manifest;
			}
			manifest.Refresh();
			if (manifest.Directory != null && !manifest.Directory.Exists)
			{
				manifest.Directory.Create();
				manifest.Directory.Refresh();
			}
			manifest.Refresh();
			string[] lines = new string[1 + Files.Count];
			// After Unload the version is null and the header is written as "[]".
			lines[0] = string.Format("[{0}]", Version);
			for (int i = 1; i < lines.Length; i++)
			{
				lines[i] = Files[i - 1];
			}
			File.WriteAllLines(manifest.FullName, lines);
		}

		public void Unload()
		{
			Unload(loading: false);
		}

		private void Unload(bool loading)
		{
			IsLoaded = false;
			IsUpdated = false;
			Document = null;
			// A public Unload nulls the version, so the next Load reports IsUpdated.
			if (!loading)
			{
				Version = null;
			}
			Files.Clear();
		}

		public bool Load()
		{
			return Load(Document);
		}

		public bool Load(FileInfo manifest)
		{
			manifest?.Refresh();
			// A missing file returns false and leaves every field unchanged.
			if (manifest == null || !manifest.Exists)
			{
				return false;
			}
			bool wasLoaded = IsLoaded;
			Version previous = Version;
			// The version survives, so a file without a header keeps the previous one; with
			// several headers the last parsable wins.
			Unload(loading: true);
			Document = manifest;
			if (Document.Length > 0)
			{
				using (StreamReader streamReader = Document.OpenText())
				{
					while (!streamReader.EndOfStream)
					{
						string line = streamReader.ReadLine();
						if (string.IsNullOrWhiteSpace(line))
						{
							continue;
						}
						line = line.Trim();
						if (!line.StartsWith("#"))
						{
							if (line.StartsWith("[") && line.EndsWith("]"))
							{
								// An unparsable bracket line is dropped, not taken as an entry.
								if (Version.TryParse(line.Trim('[', ']'), out Version result))
								{
									Version = result;
								}
							}
							else
							{
								Files.Add(line);
							}
						}
					}
				}
			}
			if (Version == null)
			{
				Version = _V0000;
			}
			if (previous == null || (wasLoaded && previous < Version))
			{
				IsUpdated = true;
			}
			return IsLoaded = true;
		}
	}
}
