#region References
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using TordaVan.Patch.IO;
#endregion

namespace TordaVan.Patch.Client
{
	/// <summary>
	/// The launcher's main window. Its members may be called from any thread: each is queued on
	/// the window's dispatcher.
	/// </summary>
	public partial class UI : Window
	{
		public LogUI LogInterface { get; private set; }

		public IEnumerable<FrameworkElement> OptionsElements { get { return Options.Children.OfType<FrameworkElement>(); } }

		public UI()
		{
			InitializeComponent();
			UserSettings.Initialize(this);
		}

		private void Invoke(Action action)
		{
			Dispatcher.BeginInvoke(action);
		}

		public void UpdateStatus(String format, params Object[] args)
		{
			var value = Output.Format(format, args);

			PatchClient.Logs.Enqueue(value);
			LogInterface?.Log(value);
			Invoke(() => Status.Text = value);
		}

		public void ClearStatus()
		{
			Invoke(() => Status.Text = String.Empty);
		}

		public void UpdateSpeed(String format, params Object[] args)
		{
			var value = Output.Format(format, args);
			Invoke(() => Speed.Text = value);
		}

		public void UpdateSpeed(Int64 bytes)
		{
			UpdateSpeed(Factory.FormatSize(bytes, false, true));
		}

		public void ClearSpeed()
		{
			Invoke(() => Speed.Text = String.Empty);
		}

		private void UpdateProgress(ProgressBar bar, Double value, Double max)
		{
			Invoke(() =>
			{
				bar.Maximum = max;
				bar.Value = value;
			});
		}

		private void FillProgress(ProgressBar bar)
		{
			Invoke(() => bar.Value = bar.Maximum);
		}

		public void UpdateProgress1(Double value, Double max) { UpdateProgress(Progress1, value, max); }
		public void FillProgress1() { FillProgress(Progress1); }
		public void FillProgress1(Double value) { UpdateProgress(Progress1, value, value); }
		public void ResetProgress1() { UpdateProgress(Progress1, 0, 1); }

		public void UpdateProgress2(Double value, Double max) { UpdateProgress(Progress2, value, max); }
		public void FillProgress2() { FillProgress(Progress2); }
		public void FillProgress2(Double value) { UpdateProgress(Progress2, value, value); }
		public void ResetProgress2() { UpdateProgress(Progress2, 0, 1); }

		/// <summary>
		/// The actions wait for an idle launcher, as they pick a folder when none is installed; a
		/// launch button also for an install and its executable.
		/// </summary>
		public void UpdateButtons()
		{
			Invoke(() =>
			{
				Verify.IsEnabled = Relocate.IsEnabled = !PatchClient.IsWorking;

				var idle = !PatchClient.IsWorking && Installer.IsInstalled;

				Play.IsEnabled = idle && File.Exists(Installer.CombinePath(Installer.UOExePath));
				ClassicUO.IsEnabled = idle && File.Exists(Installer.CombinePath(Installer.ClassicUOExePath));
				Razor.IsEnabled = idle && File.Exists(Installer.CombinePath(Installer.RazorExePath));
				Steam.IsEnabled = idle && File.Exists(Installer.CombinePath(Installer.SteamExePath));
			});
		}

		public void UpdatePatchStatus()
		{
			Invoke(() => PatchStatus.Text = "Patch: " + Factory.Manifest.Version);
		}

		public void SetPathSummary(String value)
		{
			Invoke(() => PathSummary.Text = value);
		}

		public void SetPathText(String value)
		{
			Invoke(() => PathText.Text = value);
		}

		/// <summary>
		/// The folder picker replaces the main buttons while on.
		/// </summary>
		public void SetPathMode(Boolean value)
		{
			Invoke(() =>
			{
				PathView.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				Buttons.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
			});
		}

		public void Running()
		{
			Invoke(Show);
			SetPathMode(false);
		}

		/// <summary>
		/// Shows the queued changes; the patch run waits meanwhile for Apply or Cancel.
		/// </summary>
		public void OpenPatchView()
		{
			Invoke(() =>
			{
				PatchList.ItemsSource = PatchProcessor.Queue.ToList();
				PatchView.Visibility = Visibility.Visible;
			});
		}

		private void ClosePatchView()
		{
			PatchView.Visibility = Visibility.Collapsed;
			PatchList.ItemsSource = null;
		}

		private void OnPatchApply(Object sender, RoutedEventArgs e)
		{
			ClosePatchView();
			PatchProcessor.NotifyProcessQueue();
		}

		private void OnPatchCancel(Object sender, RoutedEventArgs e)
		{
			ClosePatchView();
			PatchProcessor.NotifyClearQueue();
		}

		private static void Launch(String exe, String args)
		{
			PatchClient.Launch(Installer.CombinePath(exe), args, false, UserSettings.PatchSettings.LaunchClose, true);
		}

		private void OnPlay(Object sender, RoutedEventArgs e)
		{
			Launch(Installer.UOExePath, String.Empty);
		}

		private void OnClassicUO(Object sender, RoutedEventArgs e)
		{
			Launch(Installer.ClassicUOExePath, String.Empty);
		}

		private void OnRazor(Object sender, RoutedEventArgs e)
		{
			Launch(Installer.RazorExePath, Installer.RazorArgs);
		}

		private void OnSteam(Object sender, RoutedEventArgs e)
		{
			Launch(Installer.SteamExePath, String.Empty);
		}

		private void OnVerify(Object sender, RoutedEventArgs e)
		{
			PatchClient.ClearLogs();
			PatchClient.Instance.Verify();
		}

		private void OnRelocate(Object sender, RoutedEventArgs e)
		{
			PatchClient.Instance.Relocate();
		}

		private void OnLog(Object sender, RoutedEventArgs e)
		{
			if (LogInterface != null)
			{
				LogInterface.Activate();
				return;
			}

			LogInterface = new LogUI(this);
			LogInterface.Closed += (s, a) => LogInterface = null;
			LogInterface.Replace(String.Join(Environment.NewLine, PatchClient.Logs));
			LogInterface.Show();
		}

		private void OnPathBrowse(Object sender, RoutedEventArgs e)
		{
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = PathText.Text })
			{
				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					PathText.Text = dialog.SelectedPath;
				}
			}
		}

		private void OnPathSelect(Object sender, RoutedEventArgs e)
		{
			PatchClient.Instance.PathSelect(PathText.Text);
		}

		private void OnOptions(Object sender, RoutedEventArgs e)
		{
			UserSettings.Pull();
			OptionsView.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Saves the settings file and rewrites the client and tool files.
		/// </summary>
		private void OnOptionsClose(Object sender, RoutedEventArgs e)
		{
			UserSettings.Push();
			OptionsView.Visibility = Visibility.Collapsed;
		}
	}
}
