/*
 * Shows log text in a WPF window and keeps it to about 1024 lines. Replace and Log can be called
 * from any thread because they queue the work onto the window's dispatcher. The Internal methods
 * then edit the Text control and keep _Lines in step with it.
 */
#region References
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
#endregion

namespace TordaVan.Patch.Client
{
	public partial class LogUI : Window
	{
		/// <summary>
		/// Counts line breaks plus one. For example, "a\r\nb" gives 2, text with no break gives 1,
		/// and null or empty gives 0.
		/// </summary>
		private static int ComputeLineCount(string text)
		{
			if (String.IsNullOrEmpty(text))
			{
				return 0;
			}

			var index = 0;
			var count = 1;
			var length = Environment.NewLine.Length;

			while ((index = text.IndexOf(Environment.NewLine, index, StringComparison.OrdinalIgnoreCase)) != -1)
			{
				index += length;
				count++;
			}

			return count;
		}

		public UI Interface { get; private set; }

		public LogUI(UI ui)
		{
			Interface = ui;
			Closed += OnClosed;
			InitializeComponent();
		}

		private volatile int _Lines;

		private void OnClosed(object sender, EventArgs e)
		{
			Closed -= OnClosed;
			Interface = null;
		}

		public void Clear()
		{
			Replace(String.Empty);
		}

		public void Replace(string value)
		{
			this.Dispatcher.BeginInvoke((Action<string>)InternalReplace, value);
		}

		private void InternalReplace(string v)
		{
			Text.SelectAll();
			Text.Selection.Text = String.Empty;
			Text.AppendText(v + Environment.NewLine);
			// The extra 1 counts the empty line that the appended newline starts.
			_Lines = ComputeLineCount(v) + 1;
		}

		public void Log(string value)
		{
			this.Dispatcher.BeginInvoke((Action<string>)InternalLog, value);
		}

		private void InternalLog(string v)
		{
			Text.AppendText(v + Environment.NewLine);
			if (++_Lines > 1024)
			{
				// Selects as many lines from the top as _Lines is over 1024, deletes them, and
				// returns the caret to the end.
				EditingCommands.MoveToDocumentStart.Execute(null, Text);

				for (; _Lines > 1024; --_Lines)
				{
					EditingCommands.SelectDownByLine.Execute(null, Text);
				}

				Text.Selection.Text = String.Empty;
				EditingCommands.MoveToDocumentEnd.Execute(null, Text);
			}

			Text.ScrollToEnd();
		}
	}
}
