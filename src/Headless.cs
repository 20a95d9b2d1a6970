/*
 * Runs the launcher's prepare, build and play work from the command line and prints each result as
 * a prefixed line (INFO, WARN, ERROR, OK, PROGRESS/progress, EXIT). Run sets up the console and a
 * Ctrl+C handler, rejects unknown arguments and unusable folders, then calls Prepare, Build and
 * Play in that order, stopping at the first nonzero code. Prepare locates and checks the disc,
 * update, EBOOT and libsre, then imports them into game\. Build compares per-step fingerprints
 * stored in State with the Pipeline to find the first stale step, then runs each remaining step
 * through tools\build.ps1. The static log writer and the running child process are shared by Say,
 * the step runners and the Ctrl+C handler, so all output goes through one lock and a cancel can
 * kill the current child's process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Infamous2Launcher {
// --prepare / --build / --play: the same work as the window, without drawing it.
//
// Exit codes (also in the usage text):
//   0 done   1 bad command line   2 game files missing or wrong
//   3 setting up game\ failed     4 build tools missing
//   5 first build would download the toolkit; run again with --yes to allow it
//   6 a build step failed (the complete output is in logs\)
//   7 cannot play   8 the folder cannot be used
//  once --play actually starts the game, its exit code is tools\run.ps1's
// Lines printed:
//   INFO <text> / WARN <text> / ERROR <text> / OK <step> <text>
//   PROGRESS <step> <k>/<n>  followed by  progress <0.0-1.0> <text>
//   EXIT <n>
internal static class Headless {

	// exit codes (see also the usage text)
	public const int Ok       = 0;
	/// <summary>
	/// Fail prints the chosen code as an EXIT line and returns it, so these values reach Run's
	/// caller unchanged.
	/// </summary>
	public const int EUsage   = 1;
	public const int EFiles   = 2;
	public const int EImport  = 3;
	public const int ETools   = 4;
	public const int EConsent = 5;
	public const int EStep    = 6;
	public const int EPlay    = 7;
	public const int EFolder  = 8;   // the folder itself can't be used

	/// <summary>
	/// Run prints this ahead of the error when the command line has unknown arguments.
	/// </summary>
	public const string Usage = 
		"inFamous2Launcher.exe [--prepare] [--build] [--yes] [--play] [--game <folder>] [--disc <folder>] [--update <folder>]\r\n"+
		"                      [--eboot <EBOOT.elf>] [--libsre <libsre.prx | RPCS3 folder>]\r\n"+
		"  --prepare  check your game files and set up game\\ (as the window's \"Use these files\")\r\n"+
		"  --build    run the build steps that are not up to date (--yes allows the first build's toolkit download)\r\n"+
		"  --play     start the game once the build is up to date, and wait for it\r\n"+
		"Without any of them the launcher opens its window. Exit codes: 0 done, 1 bad command line, 2 game files missing or\r\n"+
		"wrong, 3 setting up game\\ failed, 4 build tools missing, 5 the toolkit download needs --yes, 6 a build step failed,\r\n"+
		"7 cannot play, 8 the folder cannot be used; once --play started the game, tools\\run.ps1's exit code.";
	/// <summary>
	/// Prepare adds this as an error finding when no libsre.prx was given, none was found near the
	/// update, none is in game\firmware and none was lifted earlier into generated\prx.
	/// </summary>
	public const string LibsreManual =
		"Decrypted libsre.prx: not found. It comes from your own PS3 firmware (game\\README.md: RPCS3 > Utilities > Decrypt PS3 Binaries on dev_flash\\sys\\external\\libsre.sprx). Other launchers cannot ask for firmware files, so put it at game\\firmware\\libsre.prx in this folder (or give --libsre <file | RPCS3 folder>) and run the setup again.";

	/// <summary>
	/// Non-null only while Build runs. Build opens it and disposes it in its finally under outLock,
	/// so Say never writes to a closed writer.
	/// </summary>
	static StreamWriter log;   // copy of everything printed during a build (under logs\)
	/// <summary>
	/// Say runs from thread-pool threads in RunStep's output and error handlers while the main
	/// thread also prints, so every write takes this lock.
	/// </summary>
	static readonly object outLock = new object();
	/// <summary>
	/// Play also sets this, so Ctrl+C stops the game's script tree as well.
	/// </summary>
	static Process proc;       // the running build step, so Ctrl+C can stop its tree
	/// <summary>
	/// Volatile because the Ctrl+C handler sets it on another thread and Build reads it after each
	/// step.
	/// </summary>
	static volatile bool cancelled;

	// stdout of a GUI-subsystem exe is detached: attach the parent's console.
	// Also sets a UTF-8 console stream.
	[DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
	[DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int n);
	[DllImport("kernel32.dll")] static extern uint GetFileType(IntPtr h);
	/// <summary>
	/// -11 is the standard output handle. Only a missing, invalid or unknown-type handle leads to
	/// attaching the parent's console, so output redirected to a file or pipe keeps its own handle.
	/// </summary>
	public static void InitConsole() {
		IntPtr h = GetStdHandle(-11);
		if (h == IntPtr.Zero || h == new IntPtr(-1) || GetFileType(h) == 0) AttachConsole(-1);
		// A BOM-less UTF-8 writer with AutoFlush sends each line out at once. If this fails, the
		// default writer stays.
		try { Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true }); } catch { }
	}

	/// <summary>
	/// Writes one line to the console and to the build log under one lock, so lines from concurrent
	/// callers never interleave. Write errors are swallowed, so a closed console cannot stop a
	/// build.
	/// </summary>
	public static void Say(string line) {
		lock (outLock) {
			try { Console.Out.WriteLine(line); } catch { }
			if (log != null) { try { log.WriteLine(line); log.Flush(); } catch { } }
		}
	}

	/// <summary>
	/// Every failure ends with an ERROR line and then an EXIT line carrying the same code it
	/// returns.
	/// </summary>
	static int Fail(int code, string msg) { Say("ERROR " + msg); Say("EXIT " + code); return code; }

	/// <summary>
	/// frac is clamped to 0..1 and printed with invariant culture and at most three decimals, e.g.
	/// 0.123456 prints as 0.123 and 1.2 prints as 1.
	/// </summary>
	static void Progress(string step, int n, int total, double frac, string text) {
		Say("PROGRESS " + step + " " + n + "/" + total);
		Say("progress " + Math.Max(0.0, Math.Min(1.0, frac)).ToString("0.###", CultureInfo.InvariantCulture) + " " + text);
	}

	// Looks under the given folder for a disc folder (with PS3_GAME\PARAM.SFO),
	// an update folder (PARAM.SFO and USRDIR, named after the disc's TITLE_ID),
	// a loose EBOOT.elf and a libsre.prx; only values not given are filled in.
	static string FileIn(string dir, string rel) { string f = Path.Combine(dir, rel); return File.Exists(f) ? f : null; }
	static bool IsDir(string d) { try { return !string.IsNullOrEmpty(d) && Directory.Exists(d); } catch { return false; } }
	/// <summary>
	/// Unreadable folders count as missing or empty instead of throwing.
	/// </summary>
	static IEnumerable<string> SubDirs(string d) { try { return Directory.GetDirectories(d); } catch { return new string[0]; } }
	/// <summary>
	/// Disc candidates are tried in order: g itself, g\disc, then each direct subfolder. The first
	/// holding PS3_GAME\PARAM.SFO wins. If none does and g is itself named PS3_GAME with a
	/// PARAM.SFO inside, g is the disc.
	/// </summary>
	static void Search(string g, ref string disc, ref string upd, ref string eboot, ref string libsre) {
		if (string.IsNullOrEmpty(disc)) {
			foreach (string c in new string[] { g, Path.Combine(g, "disc") }.Concat(SubDirs(g)))
				if (FileIn(c, "PS3_GAME\\PARAM.SFO") != null) { disc = c; break; }
			if (disc == null && string.Equals(Path.GetFileName(g.TrimEnd('\\')), "PS3_GAME", StringComparison.OrdinalIgnoreCase)
				&& FileIn(g, "PARAM.SFO") != null) disc = g;
		}
		// The update lookups use the disc's TITLE_ID when its PARAM.SFO parses. Otherwise they use
		// this fixed default, and parse errors are ignored.
		string title = "BCUS98125";
		if (disc != null) {
			// A disc given as its PS3_GAME folder has PARAM.SFO directly inside, so both layouts
			// work here.
			string gd = IsDir(Path.Combine(disc, "PS3_GAME")) ? Path.Combine(disc, "PS3_GAME") : disc;
			string tid; try { if (Ps3Files.ParseSfo(Path.Combine(gd, "PARAM.SFO")).TryGetValue("TITLE_ID", out tid) && !string.IsNullOrEmpty(tid)) title = tid; } catch { }
		}
		// Each candidate must hold both PARAM.SFO and a USRDIR folder, and the first match in this
		// order is taken.
		if (string.IsNullOrEmpty(upd))
			foreach (string c in new string[] { Path.Combine(g, title), Path.Combine(g, "update"), Path.Combine(g, "update\\" + title),
				Path.Combine(g, "hdd0\\game\\" + title), Path.Combine(g, "dev_hdd0\\game\\" + title), Path.Combine(g, "game\\" + title) }) {
				if (FileIn(c, "PARAM.SFO") != null && IsDir(Path.Combine(c, "USRDIR"))) { upd = c; break; }
			}
		// As a last resort, g itself is the update when its folder name equals the title ID and it
		// holds PARAM.SFO.
		if (upd == null && string.Equals(Path.GetFileName(g.TrimEnd('\\')), title, StringComparison.OrdinalIgnoreCase) && FileIn(g, "PARAM.SFO") != null) upd = g;
		// A loose EBOOT.elf in g is used only when no update was found or FindEboot finds nothing
		// in the update's USRDIR.
		if (string.IsNullOrEmpty(eboot) && (upd == null || Ps3Files.FindEboot(Path.Combine(upd, "USRDIR")) == null)) eboot = FileIn(g, "EBOOT.elf");
		// Three layouts are tried in order. The result stays null if none exists.
		if (string.IsNullOrEmpty(libsre)) libsre = FileIn(g, "libsre.prx") ?? FileIn(g, "firmware\\libsre.prx") ?? FileIn(g, "dev_flash\\sys\\external\\libsre.prx");
	}

	// RPCS3's dev_flash folder found above the update folder (RPCS3 tree:
	// dev_flash\sys\external\libsre.prx from "Decrypt PS3 Binaries")
	static string LibsreNear(string upd) {
		try {
			string d = IsDir(upd) ? Path.GetFullPath(upd) : null;
			for (int i = 0; i < 4 && d != null; d = Path.GetDirectoryName(d), i++) {
				string f = FileIn(d, "dev_flash\\sys\\external\\libsre.prx");
				if (f != null) return f;
			}
		} catch { }
		return null;
	}

	// --prepare: find, check and set up the game files
	static int Prepare(Options o, string root) {
		GameFiles files = new GameFiles(root);
		if (GameRunning(root)) return Fail(EPlay, "the game is running from this folder: close it first");
		Progress("prepare", 1, 3, 0.05, "Finding your game files");
		// Explicit --disc/--update/--eboot/--libsre values win, and --game only fills the ones
		// left empty.
		string disc = o.Disc, upd = o.Update, eboot = o.Eboot, libsre = o.Libsre;
		if (!string.IsNullOrEmpty(o.Game)) {
			if (!IsDir(o.Game)) return Fail(EUsage, "--game: there is no folder " + o.Game);
			Search(o.Game, ref disc, ref upd, ref eboot, ref libsre);
		}
		// An empty --eboot is treated as not given.
		if (string.IsNullOrEmpty(eboot)) eboot = null;
		// libsre source priority: given, then found beside the update, then already in
		// game\firmware. Failing all three, a previously lifted generated\prx\libsre.linked.bin is
		// kept and libsre stays null.
		string libsreSrc = string.IsNullOrEmpty(libsre) ? null : "given";
		if (libsreSrc == null && (libsre = LibsreNear(upd)) != null) libsreSrc = "found beside the update (RPCS3 dev_flash)";
		bool keepLifted = false;
		if (libsreSrc == null && File.Exists(files.LibsrePath)) { libsre = files.LibsrePath; libsreSrc = "the one already in game\\firmware"; }
		if (libsreSrc == null && File.Exists(Path.Combine(root, "generated\\prx\\libsre.linked.bin"))) { libsre = null; keepLifted = true; }

		Say("INFO disc: " + (disc ?? "(not found)"));
		Say("INFO update: " + (upd ?? "(not found)"));
		Say("INFO EBOOT.elf: " + (eboot ?? "(the update's USRDIR\\EBOOT.elf)"));
		Say("INFO libsre.prx: " + (keepLifted ? "none given: keeping the libsre lifted earlier (generated\\prx)" : libsreSrc == null ? "(not found)" : libsre + " (" + libsreSrc + ")"));

		Progress("prepare", 2, 3, 0.15, "Checking your game files");
		string discGame, ebootPath, libsrePath;
		List<GameFiles.Finding> findings = GameFiles.Check(disc ?? "", upd ?? "", eboot, libsre, out discGame, out ebootPath, out libsrePath);
		// With no libsre and nothing lifted earlier, the manual-instructions error is added, which
		// stops the setup below with EFiles.
		if (libsre == null && !keepLifted) findings.Add(new GameFiles.Finding(2, LibsreManual));
		foreach (GameFiles.Finding f in findings) Say((f.Level == 0 ? "INFO [ok] " : f.Level == 1 ? "WARN " : "ERROR ") + f.Text);
		// Any level-2 finding stops before game\ is touched; warnings alone do not. The errors
		// were already printed, so only EXIT is added.
		if (findings.Any(fd => fd.Level == 2)) { Say("EXIT " + EFiles); return EFiles; }

		Progress("prepare", 3, 3, 0.30, "Setting up game\\: linking the disc, copying the update (about 230 MB)");
		// Any exception from Import becomes EImport with its message.
		try { GameSetup.Import(files, new State(root), discGame, upd, ebootPath, keepLifted ? null : libsrePath); }
		catch (Exception e) { return Fail(EImport, "could not set up game\\: " + e.Message); }
		Say("progress 1 Your game files are set up");
		Say("OK prepare: game files set up in game\\ (disc linked from " + discGame + ")");
		return Ok;
	}

	// first incomplete build step (== Pipeline.Steps.Length when all are done)
	static int FirstStale(Pipeline pipe, State st, out string[] fps) {
		// A step is stale when its stored done.<id> differs from its current fingerprint, its
		// marker check fails, or it last ran under another root. For example, if steps 0 and 1
		// match and step 2's fingerprint changed, this returns 2.
		fps = pipe.Fingerprints();
		for (int i = 0; i < Pipeline.Steps.Length; i++)
			if (st.Get("done." + Pipeline.Steps[i].Id) != fps[i] || !pipe.MarkerOk(i) || pipe.MovedFrom(i, st.Get("root." + Pipeline.Steps[i].Id)) != null) return i;
		return Pipeline.Steps.Length;
	}
	/// <summary>
	/// Sum of the weights before step upTo. Divided by TotalWeight, this gives the fraction where
	/// that step starts; e.g. weights 1, 3, 6 put step 2 at 0.4.
	/// </summary>
	static double Weight(int upTo) { double w = 0; for (int i = 0; i < upTo; i++) w += Pipeline.Steps[i].Weight; return w; }
	static double TotalWeight() { return Weight(Pipeline.Steps.Length); }

	static int Build(Options o, string root) {
		GameFiles files = new GameFiles(root);
		int n = Pipeline.Steps.Length;
		// Build needs the files Prepare sets up, and checks for them before anything else.
		if (!files.Present) return Fail(EFiles, "your game files are not set up in game\\ yet: run --prepare first (with --game, or --disc, --update, --eboot and --libsre)");
		if (GameRunning(root)) return Fail(EPlay, "the game is running from this folder: close it first");
		Pipeline pipe = new Pipeline(root, files);
		State st = new State(root);
		string[] fp;
		int first = FirstStale(pipe, st, out fp);
		if (first >= n && File.Exists(ExePath(root))) { Progress("build", n, n, 1, "The build is up to date"); Say("OK build: up to date"); return Ok; }

		List<Prereq> pq = Prereqs.Detect(o);
		foreach (Prereq p in pq) Say("INFO prerequisite " + p.Id + ": " + (p.Ok ? "ok (" + p.Found + ")" : "MISSING"));
		List<Prereq> missing = pq.Where(p => !p.Ok).ToList();
		// Every missing prerequisite is named, with its winget command when it has a winget id,
		// before any file is written.
		if (missing.Count > 0) return Fail(ETools, "build tools missing: " + string.Join("; ", missing.Select(p => p.Name + (p.WingetId != null ? " (" + Prereqs.WingetCommand(p) + ")" : ""))) + ". Install them (the launcher's window offers each with winget) and run again.");
		// The consent check comes before the log or state is written, so a refused run leaves the
		// folder as it was.
		if (Toolkit.NeedsDownload(root) && !o.Yes) return Fail(EConsent, "the first build downloads " + Toolkit.What + ". Run again with --yes to allow it. Nothing was changed.");

		Directory.CreateDirectory(Path.Combine(root, "logs"));
		// The log name carries the start time to the second.
		string mainLog = Path.Combine(root, "logs", "launcher-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
		log = new StreamWriter(mainLog, false, new UTF8Encoding(false));
		Say("INFO log file: " + mainLog);
		if (Toolkit.NeedsDownload(root)) Say("INFO toolkit download allowed (--yes): " + Toolkit.Url);
		// Clears an earlier run's failure marker; it is set again below if a step fails.
		st.Set("failed", null);
		if (first > 0) Say("INFO steps 1-" + first + " are up to date: starting at step " + (first + 1) + " (" + Pipeline.Steps[first].Id + ")");

		DateTime runStart = DateTime.Now;
		// The finally closes the log under outLock however the loop ends, so a concurrent Say sees
		// either the open writer or null.
		try {
		while (first < n) {
			StepDef s = Pipeline.Steps[first];
			string moved = pipe.MovedFrom(first, st.Get("root." + s.Id));
			// wasDone means the fingerprint and marker still match and only the root differs, i.e.
			// the step completed in another folder.
			bool wasDone = st.Get("done." + s.Id) == fp[first] && pipe.MarkerOk(first) && moved != null;
			if (wasDone) {
				// the step finished in another folder: the pipeline decides whether
				// its results can stay after the move
				if (pipe.SkipMovedBuild(first, moved, msg => Say("INFO " + msg))) {
					// Records this root for the step so FirstStale no longer sees it as moved. If
					// the same step still comes first, the run stops instead of looping.
					st.V["root." + s.Id] = Path.GetFullPath(root).TrimEnd('\\'); st.Save();
					int nf = FirstStale(pipe, st, out fp);
					if (nf == first) return Fail(EStep, "the build step stays out of date after a folder move: press Rebuild");
					first = nf;
					continue;
				}
			}
			if (wasDone) Say("INFO the folder moved (step " + s.Id + " ran in " + moved + "): running it again here; the steps after it keep their results");
			// the marker is removed only now, so that a step that doesn't start never invalidates a completed build
			st.Set("done." + s.Id, null);
			// A step that really changed invalidates every later step's done marker, since those
			// steps used its old output. A step rerun only because of a move keeps them.
			if (!wasDone) for (int i = first + 1; i < n; i++) st.V.Remove("done." + Pipeline.Steps[i].Id);
			st.Save();
			// For example, with weights 1, 3, 6, step 3 starts at 4/10 = 0.4.
			Progress(s.Id, first + 1, n, Weight(first) / TotalWeight(), "Step " + (first + 1) + " of " + n + ": " + s.Title);
			Say("===== step " + (first + 1) + "/" + n + ": " + s.Id + " -- " + s.Title + " =====");
			DateTime t0 = DateTime.Now;
			List<string> got; int code = RunStep(root, s, first, pq, o.Yes, out got);
			Say("INFO step " + s.Id + " ended with exit code " + code + " after " + Util.Elapsed(DateTime.Now - t0));
			// Checked before the exit code, so a step killed by Ctrl+C is reported as stopped
			// rather than as failed, and its done marker stays cleared.
			if (cancelled) return Fail(EStep, "stopped (Ctrl+C) in step " + (first + 1) + " (" + s.Id + "); finished steps are kept");
			if (code != 0) {
				st.Set("failed", s.Id);
				// The error summary is drawn from the step's captured output lines.
				string reason = MainForm.FirstErrorOf(got);
				return Fail(EStep, "step " + (first + 1) + " of " + n + " (" + s.Id + ": " + s.Title + ") failed" + (reason != null ? ": " + reason : "") + "  (full log: " + mainLog + ")");
			}
			// Fingerprints are taken again after the step, and the stored value is this post-run
			// one.
			fp = pipe.Fingerprints();
			st.V["root." + s.Id] = Path.GetFullPath(root).TrimEnd('\\');
			st.Set("done." + s.Id, fp[first]);
			// After a rerun caused by a move, later steps may already be done, so FirstStale finds
			// the next one. Otherwise the next step is simply first + 1.
			first = wasDone ? FirstStale(pipe, st, out fp) : first + 1;
		}
		Progress("build", n, n, 1, "Built");
		Say("OK build: finished in " + Util.Elapsed(DateTime.Now - runStart));
		return Ok;
		} finally { lock (outLock) { if (log != null) { log.Dispose(); log = null; } } }
	}

	// One step through tools\build.ps1: stdout and stderr are printed, kept
	// for the error summary and turned into progress lines from ninja's
	// "[k/n]" status.
	static int RunStep(string root, StepDef s, int index, List<Prereq> prereqs, bool yes, out List<string> lines) {
		// lines is assigned before the start, so the caller gets the captured output even when the
		// step fails.
		List<string> got = new List<string>(); lines = got;
		ProcessStartInfo psi = new ProcessStartInfo(
			Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
			"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(root, "tools\\build.ps1") + "\" -Step " + s.Id) {
				UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root,
				RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
				// the pipes are read in the console's OEM code page
				StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
				StandardErrorEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage) };
		// PATH and the tool variables come from the detected prerequisites. Unbuffered Python and
		// this NINJA_STATUS make lines arrive promptly and in the [k/n] form the handler parses.
		psi.EnvironmentVariables["PATH"] = Prereqs.ChildPath(prereqs);
		Prereqs.SetToolEnv(psi, prereqs);
		psi.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
		// A user's own PYTHONIOENCODING is kept. Otherwise only the error handler is set, leaving
		// Python's encoding choice alone.
		if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PYTHONIOENCODING"))) psi.EnvironmentVariables["PYTHONIOENCODING"] = ":replace";
		psi.EnvironmentVariables["NINJA_STATUS"] = "[%f/%t] ";
		// Only the setup step, and only with --yes, gets permission for the toolkit download.
		if (yes && s.Id == "setup") psi.EnvironmentVariables["IF2_TOOLKIT_DOWNLOAD"] = "yes";
		// w0..w1 is this step's slice of overall progress.
		double w0 = Weight(index) / TotalWeight(), w1 = Weight(index + 1) / TotalWeight();
		int lastPct = -1;
		DataReceivedEventHandler h = delegate(object sender, DataReceivedEventArgs ev) {
			if (ev.Data == null) return;
			lock (got) got.Add(ev.Data);
			Say(ev.Data);
			// For example, "[37/200] cc foo" gives k=37 and total=200, so pct is 18 and the
			// fraction is w0 + (w1 - w0) * 0.185.
			Match m = Regex.Match(ev.Data, @"^\[(\d+)/(\d+)\]");
			int k, total;
			if (!m.Success || !int.TryParse(m.Groups[1].Value, out k) || !int.TryParse(m.Groups[2].Value, out total) || total <= 0) return;
			// 100L keeps the product from overflowing int for large k.
			int pct = (int)(100L * k / total);
			// A progress line is printed only when the whole percent changes, which limits the
			// flood from long ninja runs.
			if (pct == lastPct) return;
			lastPct = pct;
			Say("progress " + (w0 + (w1 - w0) * k / total).ToString("0.###", CultureInfo.InvariantCulture) + " Step " + (index + 1) + " of " + Pipeline.Steps.Length + ": " + s.Title + " (" + k + "/" + total + ")");
		};
		try {
			proc = new Process() { StartInfo = psi };
			proc.OutputDataReceived += h;
			proc.ErrorDataReceived += h;
			proc.Start();
			proc.StandardInput.Close();   // so a failure can never wait for an answer
			proc.BeginOutputReadLine();
			proc.BeginErrorReadLine();
			// The parameterless WaitForExit also waits for the redirected streams to reach their
			// end, so every output line is handled before the exit code is read.
			proc.WaitForExit();
			int c = proc.ExitCode;
			proc.Dispose(); proc = null;
			return c;
		} catch (Exception e) { Say("ERROR could not start powershell: " + e.Message); proc = null; return -1; }
	}

	// --play: checks the build and the game files, then starts tools\run.ps1
	// and waits for the game to close
	static int Play(string root) {
		GameFiles files = new GameFiles(root);
		if (!File.Exists(ExePath(root))) return Fail(EPlay, "there is no build\\infamous2.exe yet: run --build first");
		// The staleness check runs only when game files are present.
		if (files.Present) { string[] fp; int s = FirstStale(new Pipeline(root, files), new State(root), out fp); if (s < Pipeline.Steps.Length) return Fail(EPlay, "the build is not up to date (next: step " + (s + 1) + ", " + Pipeline.Steps[s].Id + "): run --build first"); }
		if (GameRunning(root)) return Fail(EPlay, "the game is already running");
		if (Ps3Files.DiscDataEncrypted(files.DiscGame)) return Fail(EPlay, Ps3Files.EncryptedDiscHelp.Replace("\r\n\r\n", " "));
		// an install folder made from encrypted game files has to be moved aside first
		if (Ps3Files.InstallEncrypted(Ps3Files.InstallDir(files.Game, files.TitleId))) return Fail(EPlay, "game\\hdd0\\game\\" + files.TitleId + "_INSTALL was made from encrypted disc files: press Play in the launcher's window once (it offers to move the folder aside), or move it aside yourself");
		// The same stamp names the issues file. run.ps1 picks its own run log name, hence the
		// "next second's" in the message.
		string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
		ProcessStartInfo psi = new ProcessStartInfo(
			Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
			"-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(root, "tools\\run.ps1") + "\"") {
				UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root };
		// Values the user already set are passed through, and only unset ones get these defaults.
		if (Environment.GetEnvironmentVariable("PS3_VERBOSE") == null) psi.EnvironmentVariables["PS3_VERBOSE"] = "0";
		if (Environment.GetEnvironmentVariable("PLAY_ISSUES") == null) psi.EnvironmentVariables["PLAY_ISSUES"] = Path.Combine(root, "logs\\play-" + stamp + "-issues.txt");
		Directory.CreateDirectory(Path.Combine(root, "logs"));
		try {
			// run.ps1's exit code becomes Play's return value, and so the launcher's.
			using (Process p = proc = Process.Start(psi)) {
				Say("OK play: the game is starting (log: logs\\run-" + stamp + ".log or the next second's); waiting for it to close");
				proc.WaitForExit();
				int code = proc.ExitCode;
				proc = null;
				Say("INFO the game closed (exit code " + code + ")");
				Say("EXIT " + code);
				return code;
			}
		} catch (Exception e) { proc = null; return Fail(EPlay, "could not start the game: " + e.Message); }
	}

	static string ExePath(string root) { return Path.Combine(root, "build\\infamous2.exe"); }
	/// <summary>
	/// Matches by full exe path, so an infamous2 started from another folder does not count.
	/// Processes whose module cannot be read are skipped.
	/// </summary>
	static bool GameRunning(string root) {
		string exe = ExePath(root);
		foreach (Process p in Process.GetProcessesByName("infamous2"))
			try { if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
		return false;
	}

	// Runs the requested parts in order: prepare, build, play
	public static int Run(Options o, string root) {
		InitConsole();
		// The handler cancels the default termination so the launcher can still report an EXIT
		// line, and kills the current child's process tree.
		Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) {
			e.Cancel = true;
			cancelled = true;
			try { if (proc != null) Util.KillTree(proc.Id); } catch { }
		};
		Say("inFamous2Launcher v" + AppInfo.Version + " (no window): " + root);
		if (o.Unknown.Count > 0) { Say(Usage); return Fail(EUsage, "unknown argument(s): " + string.Join(" ", o.Unknown)); }
		string where = MainForm.FolderProblem(root);
		// Line breaks are flattened so the message stays on one ERROR line.
		if (where != null) return Fail(EFolder, where.Replace("\r\n", " "));
		int code;
		// Each part runs only if requested and only if the previous one returned Ok.
		if (o.Prepare && (code = Prepare(o, root)) != Ok) return code;
		if (o.Build && (code = Build(o, root)) != Ok) return code;
		if (o.Play) return Play(root);
		// Reached only without --play, since Play prints its own EXIT.
		Say("EXIT " + Ok);
		return Ok;
	}
}
}
