#region References
using System;
using System.Windows;
using System.Windows.Media;
#endregion

namespace TordaVan.Patch.Client
{
	/// <summary>
	/// The resources that the windows' DynamicResource brushes look up.
	/// </summary>
	public sealed class UITheme
	{
		public static UITheme Core { get; } = new UITheme(Brushes.WhiteSmoke, Brushes.Black);
		public static UITheme Current { get { return Core; } }

		public ResourceDictionary Resources { get; private set; }

		private UITheme(Brush background, Brush foreground)
		{
			Resources = new ResourceDictionary
			{
				{ "WindowBackground", background },
				{ "WindowForeground", foreground }
			};
		}

		/// <summary>
		/// Merges the current theme into the window's resources, on the window's thread.
		/// </summary>
		public static void Update(UI ui)
		{
			ui.Dispatcher.Invoke(() =>
			{
				if (!ui.Resources.MergedDictionaries.Contains(Current.Resources))
				{
					ui.Resources.MergedDictionaries.Add(Current.Resources);
				}
			});
		}

		public static T GetResource<T>(ResourceDictionary resources, String key)
		{
			return resources != null && resources[key] is T value ? value : default(T);
		}
	}
}
