/*
 * Keeps the launcher's user options as static properties grouped in nested classes, binds them to
 * WPF controls, and stores them in a JSON cache file. The static constructor finds every public
 * nested class and its public static properties by reflection. LoadCache then fills those
 * properties from the cache file, a copied legacy file or a legacy registry key, parsing stored
 * text through each property's ParseHandler attributes. Property setters go through Change, which
 * records the value in _Json and counts pending cache and file updates. Push and Pull move values
 * between properties and the controls bound by Initialize, then flush any pending updates.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using Size = System.Drawing.Size;


namespace TordaVan.Patch.Client
{
	/// <summary>
	/// Every public static nested class found here is treated as one settings group, and each of
	/// its public static properties as one option; adding a property to such a class is enough for
	/// it to be loaded, cached and bound.
	/// </summary>
	public static class UserSettings
	{
		static UserSettings()
		{
			// All three dictionaries must exist before LoadCache runs, because LoadCache walks
			// _Options and the property setters it calls reach Cache, which writes into _Json.
			_Elements = new Dictionary<String, FrameworkElement>();

			_Options = typeof( UserSettings ).GetNestedTypes( BindingFlags.Static | BindingFlags.Public )
				.Where( o => o.IsClass )
				.ToDictionary( o => o, o => o.GetProperties( BindingFlags.Static | BindingFlags.Public ) );

			_Json = new Dictionary<String, Dictionary<String, Object>>();

			LoadCache();
		}

		/// <summary>
		/// Settings group type mapped to its public static properties, in the order reflection
		/// returns them.
		/// </summary>
		private static readonly Dictionary<Type, PropertyInfo[]> _Options;
		/// <summary>
		/// Bound controls keyed as "GroupClassName.PropertyName", for example
		/// "PatchSettings.AutoUpdate".
		/// </summary>
		private static readonly Dictionary<String, FrameworkElement> _Elements;
		/// <summary>
		/// In-memory form of the cache file: group class name, then property name, then stored
		/// value. SaveCache encodes this whole map.
		/// </summary>
		private static readonly Dictionary<String, Dictionary<String, Object>> _Json;
		/// <summary>
		/// Counters of changes made outside Initialize; Instantiate checks them to decide whether
		/// to save the cache or call Installer.PatchSettings, then resets them to zero.
		/// </summary>
		private static UInt64 _FileUpdatesPending, _CacheUpdatesPending;
		/// <summary>
		/// True only while Initialize runs; it blocks re-entry and stops both counters from growing
		/// while controls are being bound.
		/// </summary>
		private static Boolean _Initializing;

		private static void Cache( String root, String name, Object value, Boolean overwrite )
		{
			// A missing or null group entry is always created and the value written, whatever
			// overwrite says; overwrite only matters when the group already exists.
			if ( !_Json.TryGetValue( root, out var o ) || o == null )
				_Json[root] = o = new Dictionary<String, Object>();
			else if ( !overwrite )
				return;

			o[name] = value;
			PendingCacheUpdate();
		}

		private static void SaveCache()
		{
			// Nothing is written unless Installer.IsInstalled is true. A failed write is
			// swallowed, so callers get no signal and Instantiate still clears its counter.
			if ( !Installer.IsInstalled )
				return;

			try
			{
				System.IO.File.WriteAllText( Installer.CombinePath( "Project Ultima Launcher.exe.json" ), Json.Encode( _Json ) );
			}
			catch
			{
			}
		}

		private static void LoadCache()
		{
			try
			{
				var file = Installer.CombinePath( "Project Ultima Launcher.exe.json" );
				// When the current cache file is missing, the first legacy file found in
				// Settings.LegacyAppNames order is copied in its place, and the search stops at
				// that file even if the copy throws.
				if ( !System.IO.File.Exists( file ) )
				{
					foreach ( var name in Settings.LegacyAppNames )
					{
						var legacyFile = Installer.CombinePath( $"{name}.json" );
						if ( System.IO.File.Exists( legacyFile ) )
						{
							try
							{
								System.IO.File.Copy( legacyFile, file, false );
								break;
							}
							catch
							{
								break;
							}
						}
					}
				}

				// isConvert starts true only when there is still no cache file after the copy
				// attempt; isDirty starts with the same value, so a first run writes a new file
				// even if no registry key is found.
				var savable = Installer.IsInstalled;
				var hasFile = System.IO.File.Exists( file );
				var isConvert = hasFile == false;
				var isDirty = isConvert;

				// Load current cache file.
				Dictionary<String, Object> json = null;
				if ( hasFile )
				{
					try
					{
						// Unreadable or non-object JSON falls back to an empty map; hasFile stays
						// true, so no registry migration happens and every option is rewritten
						// with its default below.
						json = Json.Decode( System.IO.File.ReadAllText( file ) ) as Dictionary<String, Object>;
					}
					catch
					{
						json = null;
					}
				}

				if ( json == null )
					json = new Dictionary<String, Object>();

				Microsoft.Win32.RegistryKey legacy = null;
				if ( isConvert )
				{
					// Load legacy settings.
					try
					{
						// The registry key is opened only when there is no cache file, which means
						// json is empty in the migration case.
						legacy = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( "UO Project Ultima Beta" );
					}
					catch
					{
						legacy = null;
					}

					if ( legacy == null )
						isConvert = false;
				}

				// Runs once per settings group: take values from the group's registry subkey if
				// present, otherwise from the group's JSON entries, then set each property from
				// them.
				foreach ( var kv in _Options )
				{
					try
					{
						Microsoft.Win32.RegistryKey reg = null;
						Dictionary<String, Object> oldEntries = null;

						if ( legacy != null )
						{
							try
							{
								reg = legacy.OpenSubKey( kv.Key.Name );
							}
							catch
							{
								reg = null;
							}
						}

						// With a registry subkey open, the group's JSON entries are not read and a
						// fresh dictionary replaces them; registry values copied into it below
						// become the new entries.
						if ( reg == null && json.TryGetValue( kv.Key.Name, out var dict ) )
							oldEntries = dict as Dictionary<String, Object>;

						if ( oldEntries == null )
							json[kv.Key.Name] = oldEntries = new Dictionary<String, Object>();

						// The game client's own settings file is read into the chosen entries
						// before they are parsed, so its values reach the properties.
						if ( Installer.LoadPatchSettings( kv.Key.Name, oldEntries ) )
							isDirty = true;

						foreach ( var pi in kv.Value )
						{
							try
							{
								Object value = null;

								if ( reg != null )
								{
									try
									{
										value = reg.GetValue( pi.Name );
									}
									catch
									{
										value = null;
									}

									if ( value != null )
								{
									oldEntries[pi.Name] = value;
									isDirty = true;
								}
								}

								// A non-null registry value is used first, then a non-null stored
								// entry. Parsing goes through the property's handlers; a value
								// that fails to parse leaves the property at its default and the
								// stored entry unchanged.
								if ( value != null || (oldEntries.TryGetValue( pi.Name, out value ) && value != null) )
								{
									if ( TryParse( pi, value.ToString(), out value ) )
										pi.SetValue( null, value, null );
								}
								else
								{
									// An option with no stored value gets its current default
									// written back, e.g. PatchSettings.AutoUpdate stores true, so
									// the saved file lists every option.
									oldEntries[pi.Name] = pi.GetValue( null, null );
									isDirty = true;
								}
							}
							catch
							{
							}
						}

						reg?.Close();
					}
					catch
					{
					}
				}

				legacy?.Close();

				// The legacy registry tree is removed only after a migration that could be saved;
				// the false argument keeps a missing key from throwing.
				if ( isConvert && savable )
				{
					try
					{
						Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree( "UO Project Ultima Beta", false );
					}
					catch
					{
					}
				}

				// Copies each group's loaded entries into _Json with overwrite on, so the stored
				// raw values replace the ones the property setters cached during parsing.
				foreach ( var kv in json.Where( n => n.Value is Dictionary<String, Object> ) )
				{
					var rootEntries = (Dictionary<String, Object>)kv.Value;

					foreach ( var kv2 in rootEntries )
						Cache( kv.Key, kv2.Key, kv2.Value, true );

					// rootEntries belongs to json, not to _Json, because Cache created its own
					// dictionaries; clearing it does not touch the cache.
					rootEntries.Clear();
				}

				json.Clear();

				if ( isDirty && savable )
					SaveCache();

				// Setter calls made while loading went through Change with _Initializing false and
				// raised this counter; resetting it stops the next Push or Pull from saving again.
				_CacheUpdatesPending = 0;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Binds each option to the control in ui.OptionsElements whose name is "Option", the group
		/// class name without "Settings", then the property name. Example:
		/// ClassicUOSettings.ReconnectDelay binds to "OptionClassicUOReconnectDelay". Options with
		/// no matching control stay unbound.
		/// </summary>
		public static void Initialize( UI ui )
		{
			if ( _Initializing )
				return;

			_Initializing = true;

			try
			{
				foreach ( var kv in _Options )
				{
					var namePrefix = $"Option{kv.Key.Name.Replace( "Settings", string.Empty )}";
					foreach ( var pi in kv.Value )
					{
						try
						{
							var controlName = $"{namePrefix}{pi.Name}";
							var control = ui.OptionsElements.FirstOrDefault( o => o.Name == controlName );
							if ( control != null )
								Register( pi, control );
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				// Cleared in finally so a failure while binding cannot leave the counters
				// suppressed for good.
				_Initializing = false;
			}
		}

		///<summary>Changes a setting and returns whether or not it changed.</summary>
		private static Boolean Change<T>( String root, String prop, ref T obj, T val )
		{
			return Change( root, prop, ref obj, val, true );
		}

		///<summary>Changes a setting and returns whether or not it changed.</summary>
		private static Boolean Change<T>( String root, String prop, ref T obj, T val, Boolean file )
		{
			// ReferenceEquals covers two nulls and the same instance; Equals covers equal values.
			// In either case nothing is cached or counted and false is returned.
			if ( ReferenceEquals( obj, val ) || Equals( obj, val ) )
				return false;

			obj = val;
			Cache( root, prop, obj, true );
			// file is false for options used only by the launcher; true marks options that require
			// Installer.PatchSettings on the next Push or Pull.
			if ( file )
				PendingFileUpdate();

			return true;
		}

		private static void PendingFileUpdate()
		{
			if ( !_Initializing )
				++_FileUpdatesPending;
		}

		private static void PendingCacheUpdate()
		{
			if ( !_Initializing )
				++_CacheUpdatesPending;
		}

		private static void Register( PropertyInfo pi, FrameworkElement o )
		{
			// Same key format as _Elements, so PullProperty and PushProperty can find the control
			// from the PropertyInfo alone.
			var name = pi.DeclaringType != null ? $"{pi.DeclaringType.Name}.{pi.Name}" : pi.Name;
			// The first control registered for a property wins; later ones are ignored, so the
			// handler is never attached twice.
			if ( !_Elements.ContainsKey( name ) )
			{
				_Elements[name] = o;

				o.IsEnabledChanged += OnEnabledToggle;

				// Every Description attribute on the property becomes one tooltip line.
				var attrs = pi.GetCustomAttributes( typeof( System.ComponentModel.DescriptionAttribute ), false );
				if ( attrs.Length > 0 )
					o.ToolTip = string.Join( "\n", attrs.OfType<System.ComponentModel.DescriptionAttribute>().Select( a => a.Description ) );

				// The control shows the property's current value as soon as it is bound.
				PullProperty( pi, o );
			}
		}

		private static void OnEnabledToggle( Object sender, DependencyPropertyChangedEventArgs e )
		{
			// Changes opacity by 0.5 each time the enabled state flips, starting from the current
			// opacity. From 1.0, disabling gives 0.5 and enabling again gives 1.0. The update is
			// queued on the control's dispatcher.
			if ( Equals( e.OldValue, e.NewValue ) )
				return;

			var o = (FrameworkElement)sender;

			var opacity = o.Opacity;
			if ( (Boolean)e.NewValue )
				opacity += 0.5;
			else
				opacity -= 0.5;

			Action<FrameworkElement, Double> a = ( o2, v ) => o2.Opacity = v;
			o.Dispatcher?.BeginInvoke( a, o, opacity );
		}

		private static void Instantiate( Boolean push )
		{
			foreach ( var kv in _Options )
			{
				foreach ( var pi in kv.Value )
				{
					if ( push )
						PushProperty( pi );
					else
						PullProperty( pi );
				}
			}

			// Flushing happens after both directions. A Pull only reads properties, so any pending
			// counts it flushes come from earlier setter calls.
			if ( _CacheUpdatesPending > 0 )
			{
				SaveCache();
				_CacheUpdatesPending = 0;
			}

			if ( _FileUpdatesPending > 0 )
			{
				// Called once per batch, however many options counted toward it.
				Installer.PatchSettings();
				_FileUpdatesPending = 0;
			}
		}

		///<summary>Pushes settings from the UI to the settings.</summary>
		public static void Push()
		{
			Instantiate( true );
		}

		///<summary>Pulls settings from the settings to the UI.</summary>
		public static void Pull()
		{
			Instantiate( false );
		}

		///<summary>Pulls a setting from the setting to the UI.</summary>
		private static void PullProperty( PropertyInfo pi )
		{
			try
			{
				var name = pi.DeclaringType != null ? $"{pi.DeclaringType.Name}.{pi.Name}" : pi.Name;
				if ( _Elements.ContainsKey( name ) )
					PullProperty( pi, _Elements[name] );
			}
			catch
			{
			}
		}

		///<summary>Pulls a setting from the setting to the UI.</summary>
		private static void PullProperty( PropertyInfo pi, FrameworkElement o )
		{
			// Only check boxes, text boxes and combo boxes are handled; any other bound element is
			// silently skipped in both directions.
			if ( o is CheckBox )
				PullProperty( pi, (CheckBox)o );
			else if ( o is TextBox )
				PullProperty( pi, (TextBox)o );
			else if ( o is ComboBox )
				PullProperty( pi, (ComboBox)o );
		}

		private static void PullProperty( PropertyInfo pi, CheckBox box )
		{
			try
			{
				// A null value shows as checked. A non-Boolean value makes the cast throw, and the
				// catch leaves the box unchanged.
				var value = pi.GetValue( null, null ) ?? true;
				Action<CheckBox, Boolean> a = ( o, v ) => o.IsChecked = v;
				// Invoke waits until the dispatcher has applied the value.
				box.Dispatcher?.Invoke( a, box, (Boolean)value );
			}
			catch
			{
			}
		}

		private static void PullProperty( PropertyInfo pi, TextBox box )
		{
			try
			{
				var value = pi.GetValue( null, null ) ?? string.Empty;
				Action<TextBox, String> a = ( o, v ) => o.Text = v;
				box.Dispatcher?.Invoke( a, box, value.ToString() );
			}
			catch
			{
			}
		}

		private static void PullProperty( PropertyInfo pi, ComboBox box )
		{
			try
			{
				var value = pi.GetValue( null, null );
				var index = box.SelectedIndex;

				if ( box.Items.Count > 0 )
				{
					// Scans from the last item to the first, parsing each item's text with the
					// property's own handlers. Example: FileBufferSize 81920 matches an item
					// "Default", since TryParseBuffer maps it to 80 * 1024. With no match the
					// current selection stays. An item that is not a ComboBoxItem throws, and the
					// whole pull is dropped.
					for ( var i = box.Items.Count; --i >= 0; )
					{
						if ( TryParse( pi, ((ComboBoxItem)box.Items[i]).Content.ToString(), out var v ) && Equals( v, value ) )
						{
							index = i;
							break;
						}
					}
				}

				Action<ComboBox, Int32> a = ( o, v ) => o.SelectedIndex = v;
				box.Dispatcher?.Invoke( a, box, index );
			}
			catch
			{
			}
		}

		///<summary>Pushes a setting from the UI to the setting.</summary>
		private static void PushProperty( PropertyInfo pi )
		{
			try
			{
				var name = pi.DeclaringType != null ? $"{pi.DeclaringType.Name}.{pi.Name}" : pi.Name;
				if ( _Elements.ContainsKey( name ) )
					PushProperty( pi, _Elements[name] );
			}
			catch
			{
			}
		}

		///<summary>Pushes a setting from the UI to the setting.</summary>
		private static void PushProperty( PropertyInfo pi, FrameworkElement o )
		{
			if ( o is CheckBox )
				PushProperty( pi, (CheckBox)o );
			else if ( o is TextBox )
				PushProperty( pi, (TextBox)o );
			else if ( o is ComboBox )
				PushProperty( pi, (ComboBox)o );
		}

		private static void PushProperty( PropertyInfo pi, CheckBox box )
		{
			try
			{
				// IsChecked is a nullable Boolean; whatever SetValue does with it is left to
				// reflection, and any exception is swallowed.
				pi.SetValue( null, box.IsChecked, null );
			}
			catch
			{
			}
		}

		private static void PushProperty( PropertyInfo pi, TextBox box )
		{
			try
			{
				// Text that fails to parse does not change the property; the box is reset to the
				// property's current value, queued on the dispatcher.
				if ( TryParse( pi, box.Text, out var value ) )
				{
					pi.SetValue( null, value, null );
				}
				else
				{
					Action<TextBox, String> a = ( o, v ) => o.Text = v;
					box.Dispatcher?.BeginInvoke( a, box, (pi.GetValue( null, null ) ?? string.Empty).ToString() );
				}
			}
			catch
			{
			}
		}

		private static void PushProperty( PropertyInfo pi, ComboBox box )
		{
			try
			{
				String current;
				// With nothing selected, or a selection that is not a ComboBoxItem, the empty
				// string is parsed.
				if ( box.SelectedItem is ComboBoxItem cbi )
					current = cbi.Content.ToString();
				else
					current = string.Empty;

				if ( TryParse( pi, current, out var value ) )
				{
					pi.SetValue( null, value, null );
				}
				else
				{
					Action<ComboBox, Int32> a = ( o, v ) => o.SelectedIndex = v;
					// A selection that fails to parse leaves the property unchanged and moves the
					// box back to its first item.
					box.Dispatcher?.BeginInvoke( a, box, 0 );
				}
			}
			catch
			{
			}
		}

		///<summary>Try to parse any option content to the service value.</summary>
		private static Boolean TryParse( PropertyInfo pi, String input, out Object value )
		{
			value = null;
			try
			{
				// String options take the input unchanged, with no handler needed; this is how
				// UpdateHost accepts any text.
				if ( pi.PropertyType == typeof( String ) )
				{
					value = input;
					return true;
				}

				// Get the handlers.
				var attr = pi.GetCustomAttributes( typeof( ParseHandlerAttribute ), false );
				// Handlers run in attribute order. The first success wins, and an exception in one
				// handler only moves on to the next. A non-string property with no handler never
				// parses.
				if ( attr.Length > 0 )
				{
					// Iterate each handler and break when one succeeds.
					foreach ( var o in attr.OfType<ParseHandlerAttribute>() )
					{
						try
						{
							if ( o.Handle( input, out value ) )
								return true;
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}

			value = null;
			return false;
		}

		///<summary>Try to parse an input to a time delay value.</summary>
		private static Boolean TryParseDelay( String value, out TimeSpan delay )
		{
			try
			{
				// Build a valid format for parsing.
				var format = string.Empty;
				var count = 0;

				// Digits are kept and whitespace dropped; every other character becomes a ":"
				// separator and is counted. "1h30m" becomes "1:30:" with two separators.
				foreach ( var c in value )
				{
					if ( Char.IsNumber( c ) )
						format += c;
					else if ( !Char.IsWhiteSpace( c ) )
					{
						format += ":";
						++count;
					}
				}

				// With fewer than two separators the missing leading fields are zeros. "90"
				// becomes "00:00:90" and "5:30" becomes "00:5:30", five minutes thirty seconds.
				if ( count < 2 )
				{
					// Add medial and minor.
					var prefix = string.Join( string.Empty, Enumerable.Repeat( "00:", 2 - count ) );
					format = prefix + format;
				}
				else if ( count > 2 )
				{
					// Forget anything that's not medial and minor.
					var pieces = format.Split( ':' );
					// Only the last three fields are kept: "1:2:3:4" becomes "2:3:4".
					format = string.Join( ":", pieces.Skip( pieces.Length - 3 ) );
				}

				// The three parts are hours, minutes and seconds, and carry over: "00:00:90" is 90 seconds.
				var parts = format.Split( ':' ).Select( p => int.Parse( p, System.Globalization.CultureInfo.InvariantCulture ) ).ToArray();
				// An empty field, from an empty input, doubled separators or a trailing separator
				// such as "1:30:", makes int.Parse throw, so the result is false with
				// TimeSpan.Zero.
				delay = new TimeSpan( parts[0], parts[1], parts[2] );
				return true;
			}
			catch
			{
			}

			delay = TimeSpan.Zero;
			return false;
		}

		///<summary>Try to parse an input to a buffer length value.</summary>
		private static Boolean TryParseBuffer( String value, out Int32 length )
		{
			try
			{
				// The words are compared without regard to case. "Default" is 80 * 1024 = 81920.
				if ( string.Equals( value, "Empty", StringComparison.OrdinalIgnoreCase ) )
				{
					length = 0;
					return true;
				}

				if ( string.Equals( value, "Default", StringComparison.OrdinalIgnoreCase ) )
				{
					length = 80 * 1024;
					return true;
				}

				value = value.Trim().ToUpper();
				// Trailing B, K and M letters are stripped before parsing, and the upper-cased
				// text decides the unit. "64kb" gives 64 * 1024 = 65536, "2M" gives 2 * 1024 *
				// 1024 = 2097152, and "512B" stays 512.
				var strip = value.TrimEnd( 'B', 'K', 'M' );
				length = int.Parse( strip, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture );

				if ( value.Contains( 'M' ) )
					length *= 1024 * 1024;
				else if ( value.Contains( 'K' ) )
					length *= 1024;

				return true;
			}
			catch
			{
			}

			length = 0;
			return false;
		}

		///<summary>Try to parse an input to a task count value.</summary>
		private static Boolean TryParseTaskCount( String value, out Int32 count )
		{
			try
			{
				if ( string.Equals( value, "Default", StringComparison.OrdinalIgnoreCase ) )
				{
					count = 32;
					return true;
				}

				// Any integer is accepted, including zero or negative values; only "Default" (32)
				// is treated specially.
				var strip = value.Trim();
				count = int.Parse( strip, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture );
				return true;
			}
			catch
			{
			}

			count = 0;
			return false;
		}

		///<summary>Try to parse an input to a size value.</summary>
		private static Boolean TryParseSize( String value, out Size size )
		{
			try
			{
				// "Empty" and "Disabled" both give Size.Empty; "Default" gives 1024 x 768;
				// "Custom" gives -1 x -1.
				if ( string.Equals( value, "Empty", StringComparison.OrdinalIgnoreCase ) )
				{
					size = Size.Empty;
					return true;
				}

				if ( string.Equals( value, "Disabled", StringComparison.OrdinalIgnoreCase ) )
				{
					size = Size.Empty;
					return true;
				}

				if ( string.Equals( value, "Default", StringComparison.OrdinalIgnoreCase ) )
				{
					size = new Size( 1024, 768 );
					return true;
				}

				if ( string.Equals( value, "Custom", StringComparison.OrdinalIgnoreCase ) )
				{
					size = new Size( -1, -1 );
					return true;
				}

				// Accepts both the Size.ToString form and a plain pair. "{Width=800, Height=600}"
				// becomes "800, 600"; the leading space of the second part is allowed by
				// NumberStyles.Number. "1280x720" splits on the lowercase x.
				value = value.Trim( new[] { '{', '}' } ).Replace( "Width=", string.Empty ).Replace( "Height=", string.Empty );
				var v = value.Split( new[] { 'x', ',' } );

				if ( int.TryParse( v[0], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var width ) == false )
				{
					size = Size.Empty;
					return false;
				}

				// Input with a single part has no v[1]; the index exception is caught and the
				// result is false with Size.Empty.
				if ( int.TryParse( v[1], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var height ) == false )
				{
					size = Size.Empty;
					return false;
				}

				size = new Size( width, height );
				return true;
			}
			catch
			{
			}

			size = Size.Empty;
			return false;
		}

		#region Nested Classes
		/// <summary>
		/// Launcher options. Every setter passes file as false except TestCenter, so only
		/// TestCenter counts toward Installer.PatchSettings.
		/// </summary>
		public static class PatchSettings
		{
			private static Boolean _AutoUpdate = true, _AutoPatch = false, _DesktopShortcuts = true, _LaunchClose = true, _TestCenter;
			private static String _UpdateHost = "203.0.113.7";
			/// <summary>
			/// The buffer size and task count start from Factory's current values, so their
			/// defaults are whatever Factory holds when this class is first used.
			/// </summary>
			private static Int32 _UpdatePort = 2595, _FileBufferSize = Factory.FileBufferSize, _FileTaskCount = Factory.FileTaskCount;

			[System.ComponentModel.Description( "Enable or disable automatic updates." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean AutoUpdate
			{
				get
				{
					return _AutoUpdate;
				}

				set
				{
					Change( nameof( PatchSettings ), nameof( AutoUpdate ), ref _AutoUpdate, value, false );
				}
			}

			[System.ComponentModel.Description( "Enable or disable automatic patches.\nWhen disabled, you will be asked to confirm file patches." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean AutoPatch
			{
				get
				{
					return _AutoPatch;
				}

				set
				{
					Change( nameof( PatchSettings ), nameof( AutoPatch ), ref _AutoPatch, value, false );
				}
			}

			[System.ComponentModel.Description( "Enable or disable desktop shortcut persistence." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean DesktopShortcuts
			{
				get
				{
					return _DesktopShortcuts;
				}

				set
				{
					// Shortcuts are re-checked only when the value actually changes, as reported
					// by Change.
					if ( Change( nameof( PatchSettings ), nameof( DesktopShortcuts ), ref _DesktopShortcuts, value, false ) )
						Installer.ValidateShortcuts( true );
				}
			}

			[System.ComponentModel.Description( "Enable or disable closing the launcher when starting the game." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean LaunchClose
			{
				get
				{
					return _LaunchClose;
				}

				set
				{
					Change( nameof( PatchSettings ), nameof( LaunchClose ), ref _LaunchClose, value, false );
				}
			}

			[System.ComponentModel.Description( "Log in to the test-shard instead of the live shard." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean TestCenter
			{
				get
				{
					return _TestCenter;
				}

				set
				{
					Change( nameof( PatchSettings ), nameof( TestCenter ), ref _TestCenter, value );
				}
			}

			[System.ComponentModel.Description( "The host to connect to when checking for updates." )]
			public static String UpdateHost
			{
				get
				{
					return _UpdateHost;
				}

				set
				{
					Change( nameof( PatchSettings ), nameof( UpdateHost ), ref _UpdateHost, value, false );
				}
			}

			[System.ComponentModel.Description( "The host port to connect to when checking for updates." )]
			[ParseHandler( typeof(Int32), "TryParse" )]
			public static Int32 UpdatePort
			{
				get
				{
					return _UpdatePort;
				}

				set
				{
					Change( nameof( PatchSettings ), nameof( UpdatePort ), ref _UpdatePort, value, false );
				}
			}

			[System.ComponentModel.Description( "The buffer size to use when reading and writing files." )]
			[ParseHandler( typeof(UserSettings), "TryParseBuffer", typeof(Int32) )]
			public static Int32 FileBufferSize
			{
				get
				{
					return _FileBufferSize;
				}

				set
				{
					// A changed buffer size is copied into Factory.FileBufferSize so file I/O
					// picks it up.
					if ( Change( nameof( PatchSettings ), nameof( FileBufferSize ), ref _FileBufferSize, value, false ) )
						Factory.FileBufferSize = _FileBufferSize;
				}
			}

			[System.ComponentModel.Description( "The maximum number of tasks to use when reading and writing files." )]
			[ParseHandler( typeof(UserSettings), "TryParseTaskCount", typeof(Int32) )]
			public static Int32 FileTaskCount
			{
				get
				{
					// The getter returns Factory.FileTaskCount, which the setter updates whenever
					// the value changes.
					return Factory.FileTaskCount;
				}

				set
				{
					if ( Change( nameof( PatchSettings ), nameof( FileTaskCount ), ref _FileTaskCount, value, false ) )
						Factory.FileTaskCount = _FileTaskCount;
				}
			}
		}

		/// <summary>
		/// Except AutoUpdate, every setter here uses the default file flag, so resolution changes
		/// count toward Installer.PatchSettings.
		/// </summary>
		public static class RazorSettings
		{
			private static Boolean _ResolutionEnabled;
			private static Int32 _ResolutionWidth, _ResolutionHeight;
			private static Boolean _AutoUpdate = true;

			[System.ComponentModel.Description( "Enable or disable automatic updates." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean AutoUpdate
			{
				get
				{
					return _AutoUpdate;
				}

				set
				{
					Change( nameof( RazorSettings ), nameof( AutoUpdate ), ref _AutoUpdate, value, false );
				}
			}

			[System.ComponentModel.Description( "Enable or disable forcing the game display resolution." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean ResolutionEnabled
			{
				get
				{
					return _ResolutionEnabled;
				}

				set
				{
					Change( nameof( RazorSettings ), nameof( ResolutionEnabled ), ref _ResolutionEnabled, value );
				}
			}

			[System.ComponentModel.Description( "Force the game display resolution width.\nPick a resolution that is lower than your desktop resolution for best results." )]
			[ParseHandler( typeof(Int32), "TryParse" )]
			public static Int32 ResolutionWidth
			{
				get
				{
					return _ResolutionWidth;
				}

				set
				{
					Change( nameof( RazorSettings ), nameof( ResolutionWidth ), ref _ResolutionWidth, value );
				}
			}

			[System.ComponentModel.Description( "Force the game display resolution height.\nPick a resolution that is lower than your desktop resolution for best results." )]
			[ParseHandler( typeof(Int32), "TryParse" )]
			public static Int32 ResolutionHeight
			{
				get
				{
					return _ResolutionHeight;
				}

				set
				{
					Change( nameof( RazorSettings ), nameof( ResolutionHeight ), ref _ResolutionHeight, value );
				}
			}
		}

		/// <summary>
		/// Same options and file-update rules as RazorSettings, stored under the SteamSettings
		/// group name.
		/// </summary>
		public static class SteamSettings
		{
			private static Boolean _ResolutionEnabled;
			private static Int32 _ResolutionWidth, _ResolutionHeight;
			private static Boolean _AutoUpdate = true;

			[System.ComponentModel.Description( "Enable or disable automatic updates." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean AutoUpdate
			{
				get
				{
					return _AutoUpdate;
				}

				set
				{
					Change( nameof( SteamSettings ), nameof( AutoUpdate ), ref _AutoUpdate, value, false );
				}
			}

			[System.ComponentModel.Description( "Enable or disable forcing the game display resolution." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean ResolutionEnabled
			{
				get
				{
					return _ResolutionEnabled;
				}

				set
				{
					Change( nameof( SteamSettings ), nameof( ResolutionEnabled ), ref _ResolutionEnabled, value );
				}
			}

			[System.ComponentModel.Description( "Force the game display resolution width.\nPick a resolution that is lower than your desktop resolution for best results." )]
			[ParseHandler( typeof(Int32), "TryParse" )]
			public static Int32 ResolutionWidth
			{
				get
				{
					return _ResolutionWidth;
				}

				set
				{
					Change( nameof( SteamSettings ), nameof( ResolutionWidth ), ref _ResolutionWidth, value );
				}
			}

			[System.ComponentModel.Description( "Force the game display resolution height.\nPick a resolution that is lower than your desktop resolution for best results." )]
			[ParseHandler( typeof(Int32), "TryParse" )]
			public static Int32 ResolutionHeight
			{
				get
				{
					return _ResolutionHeight;
				}

				set
				{
					Change( nameof( SteamSettings ), nameof( ResolutionHeight ), ref _ResolutionHeight, value );
				}
			}
		}

		/// <summary>
		/// Options for the ClassicUO client. Every setter except AutoUpdate counts toward
		/// Installer.PatchSettings.
		/// </summary>
		public static class ClassicUOSettings
		{
			private static Boolean _AutoUpdate = true, _FixedTimeStep = true, _Debug, _Profile, _PreloadMaps, _Reconnect;
			private static TimeSpan _ReconnectDelay;

			[System.ComponentModel.Description( "Enable or disable automatic updates." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean AutoUpdate
			{
				get
				{
					return _AutoUpdate;
				}

				set
				{
					Change( nameof( ClassicUOSettings ), nameof( AutoUpdate ), ref _AutoUpdate, value, false );
				}
			}

			[System.ComponentModel.Description( "Run in debug mode." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean Debug
			{
				get
				{
					return _Debug;
				}

				set
				{
					Change( nameof( ClassicUOSettings ), nameof( Debug ), ref _Debug, value );
				}
			}

			[System.ComponentModel.Description( "Run with profiling." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean Profile
			{
				get
				{
					return _Profile;
				}

				set
				{
					Change( nameof( ClassicUOSettings ), nameof( Profile ), ref _Profile, value );
				}
			}

			[System.ComponentModel.Description( "Enable or disable pre-loading of map files." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean PreloadMaps
			{
				get
				{
					return _PreloadMaps;
				}

				set
				{
					Change( nameof( ClassicUOSettings ), nameof( PreloadMaps ), ref _PreloadMaps, value );
				}
			}

			[System.ComponentModel.Description( "Enable or disable fixed-time steps." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean FixedTimeStep
			{
				get
				{
					return _FixedTimeStep;
				}

				set
				{
					Change( nameof( ClassicUOSettings ), nameof( FixedTimeStep ), ref _FixedTimeStep, value );
				}
			}

			[System.ComponentModel.Description( "Automatically reconnect when disconnected." )]
			[ParseHandler( typeof(Boolean), "TryParse" )]
			public static Boolean Reconnect
			{
				get
				{
					return _Reconnect;
				}

				set
				{
					Change( nameof( ClassicUOSettings ), nameof( Reconnect ), ref _Reconnect, value );
				}
			}

			[System.ComponentModel.Description( "Automatic reconnection delay. (hh:mm:ss)" )]
			[ParseHandler( typeof(UserSettings), "TryParseDelay", typeof(TimeSpan) )]
			public static TimeSpan ReconnectDelay
			{
				get
				{
					return _ReconnectDelay;
				}

				set
				{
					// Values reach this setter already parsed by TryParseDelay, from a text box, a
					// combo box or the stored cache.
					Change( nameof( ClassicUOSettings ), nameof( ReconnectDelay ), ref _ReconnectDelay, value );
				}
			}
		}
		#endregion
	}
}
