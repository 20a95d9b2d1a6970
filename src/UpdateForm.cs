/*
 * Two dialogs for the update flow. UpdateForm offers a release and closes through its buttons'
 * DialogResult values: Yes to update, Ignore to skip this version, Cancel for later. DownloadForm
 * streams the asset to dest on a background thread, hashing each chunk as it is written. It posts
 * progress and the final result back to the UI thread with BeginInvoke. After ShowDialog, the
 * caller reads Sha256, Bytes and Error.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Infamous2Launcher
{
	// The offer of a new release: update now, read its release notes, skip this version, or later.
	internal class UpdateForm : Form
	{
		public UpdateForm(ReleaseInfo r, bool gitClone)
		{
			Text = "inFamous 2 -- update available";
			Font = new Font("Segoe UI", 9f);
			ClientSize = new Size(620, 430);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;

			Controls.Add(new Label {
				Text = "A new version is available: " + r.Tag + "   (you have v" + AppInfo.Version + ")",
				Font = new Font("Segoe UI", 11.5f, FontStyle.Bold), Left = 16, Top = 12, Width = 590, Height = 26 });
			Controls.Add(new Label { Text = r.Name ?? r.Tag, Left = 16, Top = 40, Width = 590, Height = 20,
				Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
			var notes = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
				Text = Updates.Excerpt(r.Body, 900) };
			notes.SetBounds(16, 64, 588, 196);
			Controls.Add(notes);

			// The Update now button is disabled for a git clone or a release without a Windows
			// zip. For example, a Size of 52428800 bytes shows as "(50.0 MB)"; InvariantCulture
			// keeps the decimal point a dot.
			var asset = r.WindowsZip;
			string note;
			if (gitClone) note = "This folder is a git clone: update it with git pull, then build the launcher with "
				+ "tools\\build_launcher.cmd. Your game files, build, saves and settings are not part of the "
				+ "repository and stay as they are.";
			else if (asset == null) note = "This release has no Windows zip to install: see its release notes.";
			else note = "Update now downloads " + asset.Name + (asset.Size > 0 ? " (" + (asset.Size / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB)" : "") +
				" from GitHub, checks it, closes the launcher, replaces the port's files and the launcher, and starts it again."
				+"\r\n\r\nYour game files, build, saves, settings and logs are kept. The game then needs a rebuild of a few minutes.";
			Controls.Add(new Label { Text = note, Left = 16, Top = 270, Width = 590, Height = 100 });

			var up = new Button { Text = "Update now", Left = 16, Top = 384, Width = 120, Height = 32,
				DialogResult = DialogResult.Yes, Enabled = (asset != null && !gitClone) };
			var notesBtn = new Button { Text = "Release notes", Left = 144, Top = 384, Width = 120, Height = 32 };
			// This button has no DialogResult, so clicking it opens the page without closing the
			// dialog.
			notesBtn.Click += (s, e) => MainForm.OpenUrl(Updates.ReleasePage(r));
			var skip = new Button { Text = "Skip this version", Left = 364, Top = 384, Width = 130, Height = 32, DialogResult = DialogResult.Ignore };
			var later = new Button { Text = "Later", Left = 502, Top = 384, Width = 102, Height = 32, DialogResult = DialogResult.Cancel };
			Controls.AddRange(new Control[] { up, notesBtn, skip, later });
			// When Update now is disabled, Enter and the first focus go to Later instead.
			AcceptButton = up.Enabled ? (IButtonControl)up : later;
			CancelButton = later;
			notes.TabStop = false;
			ActiveControl = up.Enabled ? (Control)up : later;
		}
	}

	// Downloads one release asset on a background thread while the form shows how far it has
	// got; closing the window or pressing Cancel aborts it. DialogResult is Yes on success,
	// No on a failed or cancelled download; the SHA-256 of the file is then in Sha256.
	internal class DownloadForm : Form
	{
		readonly ReleaseAsset asset;
		readonly string dest;
		readonly ProgressBar bar = new ProgressBar();
		readonly Label lbl = new Label();
		readonly Button btn = new Button();
		/// <summary>
		/// The worker reads cancelled while the UI thread writes it. running is set on Shown and
		/// cleared only by the worker's final post.
		/// </summary>
		volatile bool cancelled, running;
		/// <summary>
		/// The worker sets req and DoCancel reads it on the UI thread, which is why DoCancel copies
		/// it into a local before calling Abort.
		/// </summary>
		System.Net.HttpWebRequest req;
		/// <summary>
		/// This is the last per-mille value posted. Starting at -1 makes the first chunk post, and
		/// later chunks post only when the value changes, so there are at most about 1001 posts for
		/// any file size.
		/// </summary>
		int shown = -1;

		public string Error, Sha256;
		public long Bytes;

		public DownloadForm(ReleaseAsset asset, string dest)
		{
			this.asset = asset; this.dest = dest;
			Text = "inFamous 2 -- downloading the update";
			Font = new Font("Segoe UI", 9f);
			ClientSize = new Size(500, 120);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false; MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			lbl.SetBounds(16, 14, 468, 20);
			lbl.Text = "Downloading " + asset.Name + " ...";
			bar.SetBounds(16, 40, 468, 22);
			bar.Maximum = 1000;
			btn.Text = "Cancel"; btn.SetBounds(394, 78, 90, 30);
			btn.Click += (s, e) => DoCancel();
			Controls.AddRange(new Control[] { lbl, bar, btn });
			// While the worker runs, a close is refused and turned into a cancel. The worker's
			// final post then closes the form.
			FormClosing += (s, e) => { if (running) { e.Cancel = true; DoCancel(); } };
			Shown += (s, e) => { running = true;
				new Thread(Work) { IsBackground = true, Name = "update download" }.Start(); };
		}

		void DoCancel()
		{
			if (!running || cancelled) return;
			cancelled = true;
			btn.Enabled = false;
			lbl.Text = "Cancelling...";
			// Aborting makes a blocked GetResponse or Read throw at once rather than waiting for
			// more data.
			try { var r = req; if (r != null) r.Abort(); } catch { }
		}

		void Work()
		{
			try
			{
				req = Updates.Request(asset.Url, 30000);
				using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
				using (var src = resp.GetResponseStream())
				using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
				using (var sha = SHA256.Create())
				{
					// The size listed in the release wins. Otherwise ContentLength is used, which
					// is -1 when it is unknown, and then the bar stays at 0.
					long total = asset.Size > 0 ? asset.Size : resp.ContentLength, got = 0;
					var buf = new byte[80 * 1024];
					for (;;)
					{
						int n = src.Read(buf, 0, buf.Length);
						if (n <= 0) break;
						// A chunk that arrives after a cancel is never written.
						if (cancelled) throw new OperationCanceledException();
						fs.Write(buf, 0, n);
						sha.TransformBlock(buf, 0, n, null, 0);
						got += n;
						// For example, 5242880 of 52428800 bytes gives 100, a tenth of the bar's
						// Maximum of 1000. The product is computed as a long.
						int pct = total > 0 ? (int)Math.Min(1000, got * 1000 / total) : 0;
						if (pct != shown) { shown = pct;
							// The values are copied so the queued lambda sees this moment, not
							// variables that keep changing.
							var g = got; var t = total;
							BeginInvoke(new Action(() => Progress(g, t))); }
					}
					if (cancelled) throw new OperationCanceledException();
					// sha.Hash is only available after the final block.
					sha.TransformFinalBlock(new byte[0], 0, 0);
					// A short or long download fails here, and Sha256 stays null.
					if (asset.Size > 0 && got != asset.Size)
						throw new IOException("downloaded " + got + " bytes; the release lists " + asset.Size);
					Bytes = got;
					Sha256 = Util.Hex(sha.Hash);
				}
			}
			catch (OperationCanceledException) { }
			catch (Exception e) { if (!cancelled) Error = Updates.Describe(e); }
			// The result is Yes only with a hash, no error and no cancel. running is cleared first
			// so FormClosing lets Close through.
			BeginInvoke(new Action(() => { running = false;
				DialogResult = (Sha256 != null && Error == null && !cancelled) ? DialogResult.Yes : DialogResult.No;
				Close(); }));
		}

		void Progress(long got, long total)
		{
			// This runs on the UI thread and uses the same per-mille formula as the worker.
			bar.Value = total > 0 ? (int)Math.Min(1000, got * 1000 / total) : 0;
			if (!cancelled) lbl.Text = "Downloading " + asset.Name + ": " + (got / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture)
				+ (total > 0 ? " of " + (total / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) : "") + " MB";
		}
	}
}
