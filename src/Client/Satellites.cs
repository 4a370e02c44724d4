#region References
using System;
using System.Collections.Generic;
using System.Reflection;
#endregion

namespace TordaVan.Patch.Client
{
	public static class Satellites
	{
		/// <summary>
		/// The assemblies loaded into the launcher's domain.
		/// </summary>
		public static IEnumerable<Assembly> Loaded { get { return AppDomain.CurrentDomain.GetAssemblies(); } }
	}
}
