using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Infamous2Launcher
{
	// The staged update, saved and loaded as key=value rows.
	internal class UpdatePlan
	{
		public string Root;			// the install being updated
		public string Stage;		// the verified release, extracted
		public string Backup;		// the old files the update is about to change
		public string Restart;		// the launcher to start again when it is all done
		public string FromVersion, ToVersion;
		public string Log;			// the update's log
		public int Pid;				// the launcher to close first
		public List<string> Write = new List<string>();		// relative paths to copy over
		public List<string> Delete = new List<string>();	// files the release no longer has
		public List<string> Skipped = new List<string>();	// player data, which nothing touches

		public void Save(string path)
		{
			var rows = new List<string> {
				"root=" + Root, "stage=" + Stage, "backup=" + Backup, "restart=" + Restart,
				"from=" + FromVersion, "to=" + ToVersion, "log=" + Log, "pid=" + Pid,
			};
			rows.AddRange(Write.Select(f => "write=" + f));
			rows.AddRange(Delete.Select(f => "delete=" + f));
			rows.AddRange(Skipped.Select(f => "skipped=" + f));
			File.WriteAllLines(path, rows, new System.Text.UTF8Encoding(false));
		}

		public static UpdatePlan Load(string path)
		{
			var p = new UpdatePlan();
			foreach (var row in File.ReadAllLines(path))
			{
				// The row splits at the first =, so a value may itself hold =. A row with no key
				// or no = is skipped.
				var i = row.IndexOf('=');
				if (i <= 0) continue;
				var key = row.Substring(0, i);
				var val = row.Substring(i + 1);
				switch (key)
				{
					case "root": p.Root = val; break;
					case "stage": p.Stage = val; break;
					case "backup": p.Backup = val; break;
					case "restart": p.Restart = val; break;
					case "from": p.FromVersion = val; break;
					case "to": p.ToVersion = val; break;
					case "log": p.Log = val; break;
					// An unreadable pid leaves 0.
					case "pid": int.TryParse(val, out p.Pid); break;
					// Paths from the file go through Normalize again. Skipped rows are only
					// logged, and Apply never reads them.
					case "write": p.Write.Add(Installer.Normalize(val)); break;
					case "delete": p.Delete.Add(Installer.Normalize(val)); break;
					case "skipped": p.Skipped.Add(val); break;
				}
			}
			// Only these three are required; the other fields may stay null.
			if (p.Root == null || p.Stage == null || p.Backup == null)
				throw new InvalidDataException("incomplete update plan " + path);
			return p;
		}
	}

	// A failure while files were being changed. "Clean" means every file was put back the way it
	// was, so the app can say so: a file that could not be put back is worded differently.
	internal class UpdateFailed : Exception
	{
		public readonly bool Clean;
		public UpdateFailed(string m, bool clean) : base(m) { Clean = clean; }
	}

	internal static class Installer
	{
		// The play-data folders inside a release folder. They never leave an install, so an update
		// can never touch a player's saves, settings, checkpoints or recordings.
		private static readonly string[] PlayerDirs = {
			"game", "build", "generated", "analysis", "external", "logs", "savestates",
			"checkpoints", "gamedata", ".launcher", "pgo", "screenshots", "textures",
			"texdump", "texpacks", "out", ".git", ".vs"
		};
		// Player files outside the player data folders.
		private static readonly string[] PlayerFiles = { "config\\options.ini", "config\\options.ini.tmp", "options.ini" };

		public const string Manifest = "release-files.txt";

		// A zip path from the release, relative to its top folder (a forward slash becomes \).
		// It must end inside the folder it starts in: no rooted path, no drive, no empty, . or ..
		// part, and no character Windows refuses in a name.
		public static string Normalize(string rel)
		{
			// Leading and trailing spaces go, and "bin/a.dll" becomes "bin\a.dll".
			var p = (rel ?? "").Trim().Replace('/', '\\');
			if (p.Length == 0 || p.StartsWith("\\") || p.IndexOf(':') >= 0)
				throw new InvalidDataException("bad path in the release: \"" + rel + "\"");
			foreach (var part in p.Split('\\'))
				if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
					throw new InvalidDataException("bad path in the release: \"" + rel + "\"");
			return p;
		}

		public static bool IsPlayerData(string rel)
		{
			var first = rel.Split('\\')[0];
			if (PlayerDirs.Contains(first, StringComparer.OrdinalIgnoreCase)) return true;
			// Any top folder that begins with build- counts, such as build-old.
			if (first.StartsWith("build-", StringComparison.OrdinalIgnoreCase)) return true;   // build-old, ...
			// Player files match the whole relative path: config\options.ini is kept,
			// config\other.ini is not.
			return PlayerFiles.Contains(rel, StringComparer.OrdinalIgnoreCase);
		}

		// The update writes through no link: never into a junction somebody pointed at part of
		// their own game. An ordinary folder along the way is fine.
		public static void CheckNoLinks(string root, string rel)
		{
			var cur = root;
			foreach (var part in rel.Split('\\'))
			{
				cur = Path.Combine(cur, part);
				FileAttributes a;
				// The first part that does not exist ends the walk, since nothing beneath it can
				// be a link yet.
				try { a = File.GetAttributes(cur); }
				catch (FileNotFoundException) { return; }
				catch (DirectoryNotFoundException) { return; }
				if ((a & FileAttributes.ReparsePoint) != 0)
					throw new IOException(cur + " is a link (junction or symbolic link). The update never writes "
						+ "through links: move it away and try again.");
			}
		}

		// A release zip copied into the stage folder: opened like any archive, then written by
		// hand. The destination of every entry must stay inside the stage folder, or an entry
		// named ..\..\somewhere would reach outside it. Every entry must be under one top folder,
		// inFamous2Recomp-v0.1.38-windows: the folder an install already is, named the same, so
		// the update can replace its files exactly.
		public static string Extract(string zip, string stageDir)
		{
			// Files left from an earlier extraction would otherwise be staged too and end up in
			// the plan.
			if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true);
			Directory.CreateDirectory(stageDir);
			// The trailing \ keeps a sibling folder such as stage2 from passing the prefix test
			// for stage.
			var root = Path.GetFullPath(stageDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string top = null;
			using (var fs = File.OpenRead(zip))
			using (var arc = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
			{
				foreach (var e in arc.Entries)
				{
					if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) continue;
					var p = Normalize(e.FullName);
					var i = p.IndexOf('\\');
					// A file at the root of the zip has no top folder.
					if (i < 0) throw new InvalidDataException("the zip holds " + p + " outside its top folder");
					var t = p.Substring(0, i);
					// The first file's top folder is the one every other entry must share.
					if (top == null) top = t;
					else if (!string.Equals(top, t, StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException("the zip has more than one top folder");
					var dest = Path.GetFullPath(Path.Combine(stageDir, p));
					if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
						throw new InvalidDataException("bad path in the zip: " + e.FullName);
					Directory.CreateDirectory(Path.GetDirectoryName(dest));
					using (var src = e.Open())
					using (var dst = File.Create(dest)) src.CopyTo(dst);
				}
			}
			// A zip that holds only folder entries counts as empty.
			if (top == null) throw new InvalidDataException("the zip is empty");
			var folder = Path.Combine(stageDir, top);
			foreach (var must in new[] { "inFamous2Launcher.exe", "tools\\build.ps1", "ps3recomp.pin" })
				if (!File.Exists(Path.Combine(folder, must)))
					throw new InvalidDataException("the zip has no " + top + "\\" + must + ": not an inFamous2Recomp release");
			return folder;
		}

		static List<string> ReadManifest(string path)
		{
			// Blank lines and rows starting with # are skipped. Every path goes through Normalize,
			// so a bad one throws.
			return File.ReadAllLines(path).Select(l => l.Trim())
				.Where(l => l.Length > 0 && !l.StartsWith("#")).Select(Normalize).ToList();
		}

		// The staged folder against this install. What the release does not list among the
		// files the install already had is deleted; player data is never written or deleted.
		public static UpdatePlan MakePlan(string root, string staged, Action<string> log)
		{
			var files = Directory.GetFiles(staged, "*", SearchOption.AllDirectories)
				.Select(f => f.Substring(staged.Length + 1).Replace(Path.DirectorySeparatorChar, '\\')).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
			var have = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
			// the release's own list of what it puts in the folder: what the install's list holds
			// beyond it is what this update removes. The new list must match the staged files
			// exactly before anything is deleted; a release without release-files.txt is
			// answered with nothing to delete.
			HashSet<string> listed = null;
			var manifest = Path.Combine(staged, Manifest);
			if (File.Exists(manifest))
			{
				listed = new HashSet<string>(ReadManifest(manifest), StringComparer.OrdinalIgnoreCase);
				// release-files.txt is itself one of the staged files, so it has to list itself.
				foreach (var f in files)
					if (!listed.Contains(f))
						throw new InvalidDataException("the release zip holds " + f + ", which its release-files.txt does not list");
				foreach (var f in listed)
					if (!have.Contains(f))
						throw new InvalidDataException("the release's release-files.txt lists " + f + ", which its zip does not hold");
			}
			else log("the new release has no release-files.txt: files it no longer has are left in place");
			var plan = new UpdatePlan { Root = root, Stage = staged };
			int same = 0;
			foreach (var f in files)
			{
				// A release file inside player data is recorded as skipped and never written.
				if (IsPlayerData(f)) { plan.Skipped.Add(f); continue; }
				CheckNoLinks(root, f);
				var current = Path.Combine(root, f);
				// Lengths are compared first, so only files of equal size get hashed.
				if (File.Exists(current) && new FileInfo(current).Length == new FileInfo(Path.Combine(staged, f)).Length
					&& Util.Sha1File(current) == Util.Sha1File(Path.Combine(staged, f))) { same++; continue; }
				plan.Write.Add(f);
			}
			log(plan.Write.Count + " files new or changed, " + same + " already up to date");
			var installManifest = Path.Combine(root, Manifest);
			if (!File.Exists(installManifest))
				log("this folder has no release-files.txt (an install from before v0.1.2): nothing is deleted");
			else if (listed != null)
			{
				// A file is deleted only if the old list has it, the new one lacks it, and it
				// still exists. With no new list, nothing is deleted.
				foreach (var f in ReadManifest(installManifest))
					if (!listed.Contains(f) && !IsPlayerData(f))
					{
						CheckNoLinks(root, f);
						if (File.Exists(Path.Combine(root, f))) plan.Delete.Add(f);
					}
			}
			foreach (var f in plan.Skipped) log("left alone (player data folder): " + f);
			foreach (var f in plan.Delete) log("to delete (no longer in the release): " + f);
			return plan;
		}

		// A file that is in use or cannot be written: fail now, before anything is changed.
		static void EnsureFree(string path, string rel)
		{
			try
			{
				var ro = (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
				// FileShare.None fails while any other handle is open. A read-only file is opened
				// for reading only, because asking for write access would be refused even though
				// Apply clears the flag later.
				using (new FileStream(path, FileMode.Open, ro ? FileAccess.Read : (FileAccess.Read | FileAccess.Write), FileShare.None)) { }
			}
			catch (Exception e)
			{
				if (!(e is IOException || e is UnauthorizedAccessException)) throw;
				throw new IOException(rel + " is in use or cannot be written (" + e.Message.Trim()
					+ ")\r\nClose what holds it (another launcher window, an editor, the game) and try the update again.");
			}
		}

		// Writes the plan's files into its folder: before overwriting a file, its old bytes are
		// kept under the plan's backup folder (deleted files included); when a file cannot be
		// replaced, the files already changed go back before this returns. progress(done, total).
		public static void Apply(UpdatePlan p, Action<string> log, Action<int,int> progress)
		{
			try
			{
				foreach (var f in p.Write.Concat(p.Delete))			// the plan came from a file: check it again
				{
					if (IsPlayerData(f)) throw new IOException("the plan touches player data: " + f);
					CheckNoLinks(p.Root, f);
				}
				foreach (var f in p.Write)
					if (!File.Exists(Path.Combine(p.Stage, f))) throw new IOException("the staged file " + f + " is missing");
				foreach (var f in p.Write.Concat(p.Delete))
				{
					var path = Path.Combine(p.Root, f);
					if (File.Exists(path)) EnsureFree(path, f);
					else if (Directory.Exists(path)) throw new IOException(f + " is a folder in this install, but a file in the release");
				}
			}
			catch (Exception e) { throw new UpdateFailed(e.Message, true); }
			log("checks passed: " + p.Write.Count + " files to write, " + p.Delete.Count + " to delete; nothing is in use");

			int done = 0, total = p.Write.Count + p.Delete.Count;
			// This names one relative path. After that file is written the update fails on
			// purpose, which runs the undo.
			var testFail = Environment.GetEnvironmentVariable("INF2L_UPDATE_TEST_FAIL");
			var undo = new List<KeyValuePair<string, bool>>();		// rel path, whether there was an old file
			var made = new List<string>();							// folders created, outermost first
			string current = null;
			try
			{
				foreach (var f in p.Write)
				{
					current = f;
					var target = Path.Combine(p.Root, f);
					bool existed = File.Exists(target);
					if (existed) BackUp(p, f);
					// The undo entry goes in before the folders are made and the copy runs, so a
					// failure in either still gets this file put back or removed. A failed backup
					// leaves no entry, because nothing has changed yet.
					undo.Add(new KeyValuePair<string, bool>(f, existed));
					MakeDirs(p.Root, Path.GetDirectoryName(f), made);
					// File.Copy cannot overwrite a read-only file.
					if (existed) File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
					File.Copy(Path.Combine(p.Stage, f), target, true);
					if (testFail != null && string.Equals(Normalize(testFail), f, StringComparison.OrdinalIgnoreCase))
						throw new IOException("test failure after writing " + f + " (INF2L_UPDATE_TEST_FAIL)");
					progress(++done, total);
				}
				foreach (var f in p.Delete)
				{
					current = f;
					var target = Path.Combine(p.Root, f);
					// The backup comes before the delete, and the undo entry says there is an old
					// file to restore.
					BackUp(p, f);
					undo.Add(new KeyValuePair<string, bool>(f, true));
					// Normal also clears read-only, which would block the delete.
					File.SetAttributes(target, FileAttributes.Normal);
					File.Delete(target);
					log("deleted " + f);
					progress(++done, total);
				}
			}
			catch (Exception e)
			{
				log("FAILED at " + current + ": " + e.Message);
				log("undoing the " + undo.Count + " file(s) already changed");
				var failed = new List<string>();
				// Walking backwards undoes the last change first.
				for (int i = undo.Count - 1; i >= 0; i--)
				{
					var f = undo[i].Key;
					var target = Path.Combine(p.Root, f);
					try
					{
						if (undo[i].Value)			// there was an old file: put it back
						{
							Directory.CreateDirectory(Path.GetDirectoryName(target));
							if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
							File.Copy(Path.Combine(p.Backup, f), target, true);
						}
						else if (File.Exists(target))
						{
							File.SetAttributes(target, FileAttributes.Normal);
							File.Delete(target);
						}
					}
					catch (Exception u) { failed.Add(f + " (" + u.Message + ")"); }
				}
				// made lists folders outermost first, so going backwards removes the deepest
				// first. A non-recursive delete fails on a folder that still holds files, and that
				// folder stays.
				for (int i = made.Count - 1; i >= 0; i--)		// deepest first
					try { Directory.Delete(made[i], false); }
					catch { }
				if (failed.Count > 0)
				{
					foreach (var f in failed) log("UNDO FAILED: " + f);
					throw new UpdateFailed(current + ": " + e.Message + "\r\n\r\nThe undo failed for " + failed.Count
						+ " file(s): " + string.Join(", ", failed), false);
				}
				log("undo complete: the folder is as it was before the update");
				throw new UpdateFailed(current + ": " + e.Message, true);
			}
		}

		static void BackUp(UpdatePlan p, string f)
		{
			var dest = Path.Combine(p.Backup, f);
			Directory.CreateDirectory(Path.GetDirectoryName(dest));
			File.Copy(Path.Combine(p.Root, f), dest, true);
		}

		static void MakeDirs(string root, string relDir, List<string> made)
		{
			// A file at the top level has no folder: GetDirectoryName gives "" and nothing is
			// made.
			if (string.IsNullOrEmpty(relDir)) return;
			var cur = root;
			foreach (var part in relDir.Split('\\'))
			{
				cur = Path.Combine(cur, part);
				// Only folders created here are recorded, so the undo never removes a folder the
				// install already had.
				if (!Directory.Exists(cur)) { Directory.CreateDirectory(cur); made.Add(cur); }
			}
		}
	}
}
