/*
 * Keeps a fixed, ordered list of build steps and gives each one a fingerprint: a hash of its own
 * input files, chained onto the previous step's fingerprint. It also tells when an earlier run's
 * check or build was made in another folder. State keeps key=value pairs in .launcher\state.ini
 * and rewrites the whole file on each Set. GameFilesForm collects the four game paths and runs
 * GameFiles.Check on them. It closes with OK only when a fresh check has no [x] finding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Infamous2Launcher
{
	internal class Pipeline
	{
		public Pipeline (string root, GameFiles files)
		{
			this.root = root;
			this.files = files;
		}

		/// <summary>
		/// Each step's text starts with the previous fingerprint, so fps[i] depends on steps 0..i.
		/// For example, editing tools\analyze.sh changes fps[2] and every later one, while fps[0]
		/// and fps[1] stay the same. An absent input hashes as "missing", so deleting a file also
		/// changes the result.
		/// </summary>
		public string[] Fingerprints ()
		{
			var fps = new string[Steps.Length];
			var prev = "";
			for (var i = 0; i < Steps.Length; i++) {
				var sb = new StringBuilder (prev).Append ('\n').Append (Steps [i].Id);
				foreach (var pattern in Steps [i].Inputs) {
					foreach (var f in Expand (pattern)) {
						// Expand returns root-prefixed paths, so cutting root.Length characters
						// leaves the relative path. The fingerprint therefore does not change when
						// the folder moves.
						sb.Append ('\n').Append (f.Substring (root.Length)).Append ('=').Append (File.Exists (f) ? Util.Sha1File (f) : "missing");
					}
				}
				// (and the disc you use: its files do not live in the program folder)
				if (Steps [i].Id == "check")
					sb.Append ('\n').Append (files.Identity ());
				prev = fps [i] = Util.Sha1 (sb.ToString ());
			}
			return fps;
		}

		public bool MarkerOk (int i)
		{
			// A marker may be a file (build\infamous2.exe) or a folder (generated\ppu), so both
			// kinds count.
			var m = Path.Combine (root, Steps [i].Marker);
			return File.Exists (m) || Directory.Exists (m);
		}

		// A folder that moved: what ran there still does. Compiling again takes hours and produces the same game, so the build is accepted instead, without touching a file of it. Returns whether it was.
		public bool SkipMovedBuild (int i, string movedFrom, Action<string> say)
		{
			// Only the build step qualifies, and only when a previous folder is known and the
			// compiled executable is already here.
			if (Steps [i].Id != "build" || movedFrom == null || !File.Exists (Path.Combine (root, "build\\infamous2.exe")))
				return false;
			say ("the folder moved (the game was built in " + movedFrom + "): it does not depend on its folder, so it is not compiled again");
			// The compiler's record names the folder that configured it: compiling again must configure it again, and only empties its cache. The build is what is kept.
			try {
				File.Delete (Path.Combine (root, "build\\CMakeCache.txt"));
				var files = Path.Combine (root, "build\\CMakeFiles");
				if (Directory.Exists (files))
					Directory.Delete (files, true);
			} catch (Exception e) {
				say ("(could not clear the old build configuration: " + e.Message + "; the next compile does it)");
			}
			return true;
		}

		// Where the files of an earlier run actually are, when that is not here.
		public string MovedFrom (int i, string recorded)
		{
			// Only these two steps record absolute paths: the check in inputs.json and the build
			// in CMakeCache.txt.
			var id = Steps [i].Id;
			if (id != "check" && id != "build")
				return null;
			var here = Path.GetFullPath (root).TrimEnd ('\\');
			if (recorded != null)
				return string.Equals (recorded.TrimEnd ('\\'), here, StringComparison.OrdinalIgnoreCase) ? null : recorded;
			// The state file is missing or was made before it: what the installation writes says where it is.
			try {
				if (id == "check") {
					var inputs = Path.Combine (root, "analysis\\inputs.json");
					if (!File.Exists (inputs))
						return null;
					// Captures the JSON string value of "eboot", allowing escaped characters
					// inside it. Regex.Unescape then turns its doubled backslashes into single
					// ones.
					var m = Regex.Match (File.ReadAllText (inputs), "\"eboot\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
					if (!m.Success)
						return null;
					var path = Regex.Unescape (m.Groups [1].Value);
					var at = path.IndexOf ("\\game\\", StringComparison.OrdinalIgnoreCase);
					// The old root is the text before the first \game\. "D:\old\game\EBOOT.elf"
					// gives "D:\old". A path starting with \game\ or lacking it is ignored.
					if (at > 0 && !string.Equals (path.Substring (0, at), here, StringComparison.OrdinalIgnoreCase))
						return path.Substring (0, at);
				} else {
					var cache = Path.Combine (root, "build\\CMakeCache.txt");
					if (!File.Exists (cache))
						return null;
					foreach (var line in File.ReadLines (cache)) {
						if (!line.StartsWith ("CMAKE_HOME_DIRECTORY:", StringComparison.Ordinal))
							continue;
						// CMake writes entries as KEY:TYPE=VALUE with forward slashes, so the
						// value after '=' is converted to backslashes before comparing.
						var src = line.Substring (line.IndexOf ('=') + 1).Replace ('/', '\\').TrimEnd ('\\');
						if (!string.Equals (src, here, StringComparison.OrdinalIgnoreCase))
							return src;
					}
				}
			} catch {
			}
			// Read or match failures land here too: an unreadable record counts as not moved.
			return null;
		}

		readonly string root;
		readonly GameFiles files;
		/// <summary>
		/// The order matters, because fingerprints chain in this order. The ids "check" and "build"
		/// are matched by string in this class. Each marker is relative to root, and an input
		/// ending in \* means every file below that folder.
		/// </summary>
		public static readonly StepDef[] Steps = new [] {
			new StepDef ("setup", "Fetch and patch the ps3recomp toolkit", 5, "external\\ps3recomp\\.git",
				new [] {"ps3recomp.pin", "patches\\ps3recomp\\*", "tools\\setup.ps1", "tools\\python.ps1"}),
			new StepDef ("check", "Check your game files", 2, "analysis\\inputs.json",
				new [] {"tools\\check_inputs.py"}),
			new StepDef ("analyze", "Analyze the game's executable", 5, "analysis\\EBOOT.functions.json",
				new [] {"tools\\analyze.sh", "tools\\import_coverage.py", "tools\\code_end.py"}),
			new StepDef ("lift", "Translate the PowerPC and SPU code to C++", 18, "generated\\ppu",
				new [] {"tools\\relift.sh", "tools\\ppu_postlift.py", "config\\ss_cont_list.txt",
				        "config\\ss_cont_list.104.txt", "tools\\if2_resolve.py", "tools\\if2_items.py",
				        "config\\if2_sigs.json", "config\\if2_contdb.json"}),
			new StepDef ("libsre", "Translate the SPURS library (libsre)", 5, "generated\\prx\\libsre.linked.bin",
				new [] {"tools\\lift_libsre.sh", "config\\ss_cont_list_libsre.txt"}),
			new StepDef ("jobs", "Translate the SPURS jobs", 18, "generated\\spu_jobs",
				new [] {"tools\\lift_jobs.sh", "tools\\spu_postlift.py", "tools\\extract_eboot_jobs.py",
				        "tools\\lift_policy.py", "tools\\lift_jobchain.py", "tools\\extract_policy_modules.py"}),
			new StepDef ("build", "Compile the game (the long step)", 47, "build\\infamous2.exe",
				new [] {"CMakeLists.txt", "src\\*", "tools\\build.ps1"}),
		};

		/// <summary>
		/// Only a trailing \* is a wildcard. It expands recursively and sorts the files
		/// case-insensitively, so the hash does not depend on enumeration order. A missing folder
		/// contributes nothing. Any other pattern comes back as one path even if absent, which
		/// Fingerprints then records as "missing".
		/// </summary>
		IEnumerable<string> Expand (string pattern)
		{
			if (pattern.EndsWith ("\\*")) {
				var dir = Path.Combine (root, pattern.Substring (0, pattern.Length - 2));
				if (!Directory.Exists (dir))
					return new string[0];
				return Directory.GetFiles (dir, "*", SearchOption.AllDirectories).OrderBy (x => x, StringComparer.OrdinalIgnoreCase);
			}
			return new [] {Path.Combine (root, pattern)};
		}
	}

	internal class State
	{
		readonly string path;
		public Dictionary<string, string> V = new Dictionary<string, string> ();

		/// <summary>
		/// Lines without '=' or with an empty key are skipped, and a repeated key keeps its last
		/// value. A read error leaves V empty.
		/// </summary>
		public State (string root)
		{
			path = Path.Combine (root, ".launcher\\state.ini");
			try {
				if (File.Exists (path)) {
					foreach (var line in File.ReadAllLines (path)) {
						var i = line.IndexOf ('=');
						if (i > 0)
							V [line.Substring (0, i)] = line.Substring (i + 1);
					}
				}
			} catch {
			}
		}

		public string Get (string k)
		{
			string v;
			return V.TryGetValue (k, out v) ? v : null;
		}

		public void Set (string k, string v)
		{
			// A null value deletes the key rather than storing an empty one.
			if (v == null)
				V.Remove (k);
			else
				V [k] = v;
			Save ();
		}

		public void Save ()
		{
			try {
				Directory.CreateDirectory (Path.GetDirectoryName (path));
				// Keys are written sorted, so the file stays stable between saves. A write failure
				// is swallowed, and the values remain only in memory.
				File.WriteAllLines (path, V.OrderBy (kv => kv.Key).Select (kv => kv.Key + "=" + kv.Value));
			} catch {
			}
		}
	}

	internal class GameFilesForm : Form
	{
		readonly TextBox tDisc = new TextBox (), tUpd = new TextBox (), tEboot = new TextBox (), tLib = new TextBox (), tResult = new TextBox ();
		readonly Button bUse = new Button (), bCheck = new Button (), bCancel = new Button ();
		readonly GameFiles files;
		public string DiscGame, UpdateDir, EbootPath, LibsrePath;
		/// <summary>
		/// Cleared by any edit or browse, and set again by DoCheck.
		/// </summary>
		bool lastOk;

		public GameFilesForm (GameFiles files, Options o)
		{
			this.files = files;
			Text = "inFamous 2 -- your game files";
			Font = new Font ("Segoe UI", 9);
			ClientSize = new Size (820, 560);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;

			var intro = new Label {
				Left = 16, Top = 12, Width = 790, Height = 92,
				Text = "This port runs YOUR copy of inFamous 2 (BCUS98125; the European BCES01143 / BCES01144 as a beta) with title update 1.04. Nothing from the game is included.\r\n" +
				       "From your own console and dumps you need: the disc's files (the folder that holds PS3_GAME), the 1.04 update folder (named after the title id, holding PARAM.SFO and USRDIR), the update's EBOOT.BIN decrypted with RPCS3 (Utilities > Decrypt PS3 Binaries) as EBOOT.elf, and libsre.prx decrypted from your PS3 firmware in RPCS3 (dev_flash\\sys\\external\\libsre.sprx).\r\n" +
				       "The disc folder is linked, not copied; the update (about 230 MB), the EBOOT and libsre are copied into this folder's game\\. Your originals are never changed. See game\\README.md for details."};
			Controls.Add (intro);

			// Each Row call moves y down by 54: 18 for the label plus the box and button below it.
			var y = 112;
			Row ("Disc folder (holds PS3_GAME):", tDisc, true, ref y, o.Disc);
			Row ("Update 1.04 folder (BCUS98125 / BCES01143 ... with PARAM.SFO + USRDIR):", tUpd, true, ref y, o.Update);
			Row ("Decrypted update EBOOT.elf (leave empty if it is in the update's USRDIR):", tEboot, false, ref y, o.Eboot);
			Row ("Decrypted libsre.prx (or type the path of your RPCS3 folder, which holds dev_flash):", tLib, false, ref y, o.Libsre);

			tResult.Multiline = true;
			tResult.ReadOnly = true;
			tResult.ScrollBars = ScrollBars.Vertical;
			// After four rows y is 328, so the result box runs from 334 to 506, just above the
			// buttons at 518.
			tResult.SetBounds (16, y + 6, 788, 560 - y - 60);
			tResult.Font = new Font ("Consolas", 9);
			Controls.Add (tResult);

			bCheck.Text = "Check";
			bCheck.SetBounds (16, 518, 110, 30);
			bCheck.Click += (s, e) => DoCheck ();
			bUse.Text = "Use these files";
			bUse.SetBounds (574, 518, 130, 30);
			bUse.Click += (s, e) => DoUse ();
			bCancel.Text = "Cancel";
			bCancel.SetBounds (714, 518, 90, 30);
			bCancel.DialogResult = DialogResult.Cancel;
			Controls.AddRange (new Control[] {bCheck, bUse, bCancel});
			CancelButton = bCancel;
			AcceptButton = bUse;
			// A prefilled disc path is checked as soon as the dialog appears.
			Shown += (s, e) => { if (tDisc.Text.Length > 0) DoCheck (); };
		}

		void Row (string label, TextBox t, bool folder, ref int y, string init)
		{
			Controls.Add (new Label { Text = label, Left = 16, Top = y, Width = 700, Height = 18 });
			t.SetBounds (16, y + 20, 690, 24);
			if (!string.IsNullOrEmpty (init))
				t.Text = init;
			t.TextChanged += (s, e) => lastOk = false;
			Controls.Add (t);
			var b = new Button { Text = "Browse...", Left = 714, Top = y + 19, Width = 90, Height = 26 };
			b.Click += (s, e) => {
				if (folder) {
					using (var d = new FolderBrowserDialog { Description = label, ShowNewFolderButton = false }) {
						if (d.ShowDialog (this) == DialogResult.OK)
							t.Text = d.SelectedPath;
					}
				} else {
					// The filter depends on which box the button belongs to: libsre for tLib,
					// EBOOT for the other file row.
					using (var d = new OpenFileDialog { Title = label, Filter = t == tLib ? "libsre.prx|libsre.prx|PRX (*.prx)|*.prx|All files|*.*" : "EBOOT.elf|EBOOT.elf;*.elf|All files|*.*" }) {
						if (d.ShowDialog (this) == DialogResult.OK)
							t.Text = d.FileName;
					}
				}
				lastOk = false;
			};
			Controls.Add (b);
			y += 54;
		}

		bool DoCheck ()
		{
			Cursor = Cursors.WaitCursor;
			string d, eb, lib;
			// Check also hands back the paths it resolved. d can differ from the typed disc
			// folder, and eb and lib can come from the update folder or the RPCS3 folder.
			var findings = GameFiles.Check (tDisc.Text.Trim (), tUpd.Text.Trim (), tEboot.Text.Trim (), tLib.Text.Trim (), out d, out eb, out lib);
			Cursor = Cursors.Default;
			var sb = new StringBuilder ();
			foreach (var g in findings)
				sb.Append (g.Level == 0 ? "[ok] " : g.Level == 1 ? "[!]  " : "[x]  ").Append (g.Text).Append ("\r\n");
			lastOk = !findings.Any (x => x.Level == 2);
			sb.Append (lastOk ? "\r\nReady: press \"Use these files\"." : "\r\nFix the [x] lines, then Check again.");
			tResult.Text = sb.ToString ();
			// These public fields are refreshed on every check, so after OK they hold what the
			// last check resolved. UpdateDir is the typed text itself.
			DiscGame = d;
			UpdateDir = tUpd.Text.Trim ();
			EbootPath = eb;
			LibsrePath = lib;
			return lastOk;
		}

		void DoUse ()
		{
			// The check runs again because the fields may have changed since the last one, and the
			// public paths come from this final check.
			if (!DoCheck ()) {
				MessageBox.Show (this, "Some files are missing or wrong: see the [x] lines.", Text);
				return;
			}
			DialogResult = DialogResult.OK;
			Close ();
		}
	}
}
