// Stand-in for the Windows shell's shortcut library (the "Windows Script Host Object Model" COM
// library), for machines that don't have it. A shortcut here is a plain text file of Name=Value
// lines at its .lnk path, not a Windows shell link.

#region References
using System;
using System.IO;
#endregion

namespace IWshRuntimeLibrary
{
	public interface IWshShortcut
	{
		String TargetPath { get; set; }
		String Arguments { get; set; }
		String Description { get; set; }
		String WorkingDirectory { get; set; }
		String IconLocation { get; set; }

		void Save();
	}

	public class WshShell
	{
		/// <summary>
		/// Reads the shortcut's fields back when the file exists, else gives an empty one that Save
		/// writes to that path.
		/// </summary>
		public Object CreateShortcut(String pathLink)
		{
			return new WshShortcut(pathLink);
		}

		private sealed class WshShortcut : IWshShortcut
		{
			private readonly String _Path;

			public String TargetPath { get; set; } = String.Empty;
			public String Arguments { get; set; } = String.Empty;
			public String Description { get; set; } = String.Empty;
			public String WorkingDirectory { get; set; } = String.Empty;
			public String IconLocation { get; set; } = String.Empty;

			public WshShortcut(String path)
			{
				_Path = path;

				if (!File.Exists(path))
				{
					return;
				}

				foreach (var line in File.ReadAllLines(path))
				{
					var i = line.IndexOf('=');
					var value = i < 0 ? String.Empty : line.Substring(i + 1);

					switch (i < 0 ? line : line.Substring(0, i))
					{
						case "TargetPath": TargetPath = value; break;
						case "Arguments": Arguments = value; break;
						case "Description": Description = value; break;
						case "WorkingDirectory": WorkingDirectory = value; break;
						case "IconLocation": IconLocation = value; break;
					}
				}
			}

			public void Save()
			{
				File.WriteAllLines(_Path, new[]
				{
					"TargetPath=" + TargetPath,
					"Arguments=" + Arguments,
					"Description=" + Description,
					"WorkingDirectory=" + WorkingDirectory,
					"IconLocation=" + IconLocation
				});
			}
		}
	}
}
