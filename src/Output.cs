#region References
using System;
#endregion

namespace TordaVan.Patch
{
	/// <summary>
	/// Writes status lines to the console, which the client hooks to show them.
	/// </summary>
	public static class Output
	{
		/// <summary>
		/// The text is formatted only when args are given, so a plain line may hold braces.
		/// </summary>
		public static string Format(string format, object[] args)
		{
			return args != null && args.Length > 0 ? string.Format(format, args) : format;
		}

		public static void ToConsole(string format, params object[] args)
		{
			Console.WriteLine(Format(format, args));
		}

		public static void ToConsole(string message, Exception e)
		{
			Console.WriteLine(message + ": " + e?.Message);
		}
	}
}
