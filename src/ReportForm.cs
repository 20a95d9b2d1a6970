/*
 * Builds the modal dialog where the player says what went wrong and picks what goes into the
 * report besides the logs. The caller passes in the counts and sizes it found, and each box is
 * enabled only when there is something to include. After the dialog closes with OK, the caller
 * reads the player's choices back through the read-only properties, which read the controls
 * directly.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Infamous2Launcher
{
	// "Report a problem": what happened in the player's words, and what goes into the report
	// besides the logs.
	internal class ReportForm : Form
	{
		readonly TextBox txtWhat = new TextBox();
		readonly CheckBox chkShots = new CheckBox(), chkSaves = new CheckBox(), chkState = new CheckBox(), chkIssue = new CheckBox();

		/// <summary>
		/// Trimmed, so text made only of spaces or new lines reads back as empty.
		/// </summary>
		public string What { get { return txtWhat.Text.Trim(); } }
		public bool Shots { get { return chkShots.Checked; } }
		public bool Saves { get { return chkSaves.Checked; } }
		public bool State { get { return chkState.Checked; } }
		public bool OpenIssue { get { return chkIssue.Checked; } }

		public ReportForm(int shots, int saves, long saveBytes, string stateName, long stateBytes)
		{
			Text = "inFamous 2 -- report a problem";
			Font = new Font("Segoe UI", 9f);
			ClientSize = new Size(620, 420);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;

			Controls.Add(new Label {
				Text = "The report is saved as logs\\report-<date>.zip: your EBOOT and libsre identity, the build state and your "
					+ "newest logs, with your user folder and names replaced.",
				Left = 16, Top = 12, Width = 588, Height = 36 });
			Controls.Add(new Label { Text = "What happened, and where in the game?", Left = 16, Top = 54, Width = 588, Height = 18 });
			txtWhat.Multiline = true;
			txtWhat.AcceptsReturn = true;
			txtWhat.ScrollBars = ScrollBars.Vertical;
			txtWhat.SetBounds(16, 74, 588, 150);
			Controls.Add(txtWhat);

			// Turns bytes into megabytes (1024 × 1024) with one decimal and a dot in every
			// culture; for example, 5767168 bytes becomes 5767168 / 1048576 = "5.5 MB".
			Func<long, string> mb = n => (n / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
			chkShots.Text = "Your F8 screenshots of the newest play session (" + shots + ")";
			// The chained assignment sets Checked and then Enabled to the same value, so
			// screenshots start ticked when there are any, and with zero the box is both unticked
			// and greyed out.
			chkShots.Enabled = chkShots.Checked = shots > 0;
			chkSaves.Text = "Your game saves (" + saves + " save folder(s), " + mb(saveBytes) + ")";
			// Saves start unticked, so the player has to opt in, and the box stays disabled when
			// there are no save folders.
			chkSaves.Enabled = saves > 0;
			// A null stateName means there is no save state; stateBytes is then not shown at all.
			chkState.Text = stateName != null
				? "Your newest save state (" + stateName + ", " + mb(stateBytes) + "; saved as a zip of its own)"
				: "Your newest save state (there is none)";
			chkState.Enabled = stateName != null;
			chkIssue.Text = "Then open a new GitHub issue filled in with what you wrote";
			chkIssue.Checked = true;
			// The rows start 10 pixels below the text box (74 + 150 = 224) and are 28 apart, so
			// the fourth row ends at 234 + 3 × 28 + 22 = 340, above the buttons at 374.
			int y = 234;
			foreach (var c in new[] { chkShots, chkSaves, chkState, chkIssue })
			{
				c.SetBounds(16, y, 588, 22);
				Controls.Add(c);
				y += 28;
			}

			// Setting DialogResult on the buttons closes the dialog with that result without any
			// click handler. Because the text box accepts Return, Enter there adds a new line, and
			// Escape still cancels.
			var save = new Button { Text = "Save report", Left = 402, Top = 374, Width = 110, Height = 32, DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", Left = 520, Top = 374, Width = 84, Height = 32, DialogResult = DialogResult.Cancel };
			Controls.AddRange(new Control[] { save, cancel });
			AcceptButton = save;
			CancelButton = cancel;
		}
	}
}
