#region References
using System;
#endregion

namespace TordaVan.Patch
{
	/// <summary>
	/// Fixed names that the installer and the user settings look for.
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// The sub-keys under HKLM\SOFTWARE (or SOFTWARE\Wow6432Node) that are tried in order.
		/// </summary>
		public static readonly String[] RegistryPaths = { "Ultima Online Project Ultima Beta" };

		/// <summary>
		/// File names of the earlier launcher's executable.
		/// </summary>
		public static readonly String[] LegacyAppNames = { "Project Ultima.exe" };

		/// <summary>
		/// Link titles of the earlier launcher.
		/// </summary>
		public static readonly String[] LegacyTitles = { "Project Ultima" };
	}
}
