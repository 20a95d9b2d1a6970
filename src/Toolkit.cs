using System;
using System.Drawing;
using System.Windows.Forms;

namespace Infamous2Launcher
{
	// The ps3recomp toolkit: the first build's setup step downloads it into external\ps3recomp,
	// and only after the player has agreed to it.
	internal static class Toolkit
	{
		public const string Url = "https://github.com/example-dev/ps3recomp";
		public const string What = "the ps3recomp toolkit from GitHub";

		// True while the setup step's marker (external\ps3recomp\.git) is not in this folder.
		public static bool NeedsDownload(string root)
		{
			return !new Pipeline(root, new GameFiles(root)).MarkerOk(0);
		}
	}

	// Asks before the first build downloads the toolkit: OK allows it, Cancel changes nothing.
	internal class ToolkitAskForm : Form
	{
		public ToolkitAskForm()
		{
			Text = "inFamous 2 -- the first build downloads a toolkit";
			Font = new Font("Segoe UI", 9f);
			ClientSize = new Size(540, 210);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;

			Controls.Add(new Label {
				Text = "The first build downloads " + Toolkit.What + ":\r\n\r\n    " + Toolkit.Url + "\r\n\r\n"
					+ "It is the recompiler that the build steps run to turn the game's code into a Windows program. "
					+ "Nothing else is downloaded, and nothing of yours is sent.",
				Left = 16, Top = 14, Width = 508, Height = 130 });
			var ok = new Button { Text = "Download and build", Left = 272, Top = 164, Width = 150, Height = 32, DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", Left = 430, Top = 164, Width = 94, Height = 32, DialogResult = DialogResult.Cancel };
			Controls.AddRange(new Control[] { ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}
	}
}
