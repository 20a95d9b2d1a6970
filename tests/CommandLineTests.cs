/*
 * Runs every command-line mode end to end through Launcher.Start, which takes a folder, optional
 * extra environment variables and the arguments, fills in the output text and returns the exit
 * code. Tests chain runs the way a player would: Prepared gives a folder after --prepare, and
 * Built gives one that already has a build. Later assertions read .launcher/state.ini, logs and
 * output files to see what an earlier run left behind. The exit codes checked are 0, 1 for bad
 * arguments, 2 for refused game files, 5 for a toolkit download not yet allowed, 6 for a failed
 * step, 7 for no build and 8 for an unusable folder; --play passes on the game's own code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Infamous2Launcher.Tests
{
	// Each command-line mode, run through stubs/start.sh as the README starts the launcher.
	public class CommandLineTests
	{
		/// <summary>
		/// Takes name/value pairs in turn; a repeated name keeps its last value.
		/// </summary>
		static Dictionary<string, string> Env(params string[] kv)
		{
			var d = new Dictionary<string, string>();
			for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
			return d;
		}

		[Fact]
		public void HelpPrintsTheUsageAndTheExitCodes()
		{
			string o;
			// --help exits 0.
			Assert.Equal(0, Launcher.Start(Launcher.NewDir(), null, out o, "--help"));
			Assert.Contains("--prepare  check your game files and set up game\\", o);
			Assert.Contains("8 the folder cannot be used", o);
		}

		[Fact]
		public void AnUnknownArgumentGivesTheUsageAndExit1()
		{
			string o;
			// A valid --build next to an unknown argument still ends in the usage text and exit 1.
			Assert.Equal(1, Launcher.Start(Launcher.NewDir(), null, out o, "--build", "--bogus"));
			Assert.Contains("Without any of them the launcher opens its window", o);
			Assert.Contains("ERROR unknown argument(s): --bogus", o);
			Assert.Contains("EXIT 1", o);
		}

		[Fact]
		public void PrepareLinksTheDiscAndCopiesTheUpdate()
		{
			string dump;
			var run = Launcher.Prepared(out dump);
			// linked, not copied: a file added to the dump's disc is seen through game\disc\PS3_GAME
			File.WriteAllText(Path.Combine(dump, "disc/PS3_GAME/added.txt"), "x");
			Assert.True(File.Exists(Path.Combine(run, "game/disc/PS3_GAME/added.txt")));
			// The EBOOT is copied byte for byte into the hdd0 layout.
			Assert.Equal(File.ReadAllBytes(Path.Combine(dump, "BCUS98125/USRDIR/EBOOT.elf")),
				File.ReadAllBytes(Path.Combine(run, "game/hdd0/game/BCUS98125/USRDIR/EBOOT.elf")));
			Assert.True(File.Exists(Path.Combine(run, "game/hdd0/game/BCUS98125/USRDIR/patch/psarc/english_text.psarc")));
			// The state records which disc folder was linked.
			Assert.Contains("files.disc=" + Path.Combine(dump, "disc/PS3_GAME"), Launcher.StateOf(run));
		}

		[Fact]
		public void PrepareRefusesAWrongAppVerAndSetsUpNothing()
		{
			var run = Launcher.RunFolder();
			string o;
			// The dump is made with update version 01.03, which is refused with exit 2.
			Assert.Equal(2, Launcher.Start(run, Launcher.AllowUnknown, out o, "--prepare", "--game", Launcher.Dump("--app-ver", "01.03")));
			Assert.Contains("ERROR Update: APP_VER 01.03 -- the port needs update 1.04", o);
			Assert.Contains("EXIT 2", o);
			// The refusal comes before anything is written, so no game folder exists.
			Assert.False(Directory.Exists(Path.Combine(run, "game")));
		}

		[Fact]
		public void BuildAsksBeforeTheToolkitDownloadThenRunsEveryStep()
		{
			string dump, o;
			var run = Launcher.Prepared(out dump);
			var state = Launcher.StateOf(run);
			// Without --yes the first build stops with exit 5, before any step runs.
			Assert.Equal(5, Launcher.Start(run, null, out o, "--build"));
			Assert.Contains("ERROR the first build downloads " + Toolkit.What + ". Run again with --yes", o);
			// No logs folder and an unchanged state show nothing was started.
			Assert.False(Directory.Exists(Path.Combine(run, "logs")));
			Assert.Equal(state, Launcher.StateOf(run));

			Assert.Equal(0, Launcher.Start(run, null, out o, "--build", "--yes"));
			Assert.Contains("INFO toolkit download allowed (--yes): " + Toolkit.Url, o);
			// Progress lines carry a fraction of the whole build followed by the step and its own
			// progress.
			Assert.Contains("progress 0.883 Step 7 of 7: Compile the game (the long step) (3/4)", o);
			Assert.Contains("OK build: finished", o);
			Assert.True(File.Exists(Path.Combine(run, "build/infamous2.exe")));

			// the toolkit is there now: no question, and nothing left to build
			Assert.Equal(0, Launcher.Start(run, null, out o, "--build"));
			Assert.Contains("OK build: up to date", o);
		}

		[Fact]
		public void AFailedStepIsRecordedAndTheNextBuildStartsAtIt()
		{
			string dump, o;
			var run = Launcher.Prepared(out dump);
			// With IF2_STANDIN_FAIL=lift, the build exits 6, and the error names the step and its
			// first compiler error line.
			Assert.Equal(6, Launcher.Start(run, Env("IF2_STANDIN_FAIL", "lift"), out o, "--build", "--yes"));
			Assert.Contains("ERROR step 4 of 7 (lift: Translate the PowerPC and SPU code to C++) failed: src\\stand_in_lift.cpp(12,5): error C2065", o);
			// The state records which step failed.
			Assert.Contains("failed=lift", Launcher.StateOf(run));

			// The next run needs no --yes, skips steps 1 to 3 as up to date and clears the failed
			// key once it succeeds.
			Assert.Equal(0, Launcher.Start(run, null, out o, "--build"));
			Assert.Contains("INFO steps 1-3 are up to date: starting at step 4 (lift)", o);
			Assert.DoesNotContain("failed=", Launcher.StateOf(run));
		}

		[Fact]
		public void PlayPassesRunPs1sExitCodeOn()
		{
			var run = Launcher.Built();
			string o;
			// The game's exit code 3 becomes the launcher's own exit code.
			Assert.Equal(3, Launcher.Start(run, Env("IF2_STANDIN_EXIT", "3", "IF2_STANDIN_PLAY_SECONDS", "0"), out o, "--play"));
			Assert.Contains("OK play: the game is starting", o);
			Assert.Contains("INFO the game closed (exit code 3)", o);
			// Exactly one issues file is written for the play session.
			Assert.Single(Directory.GetFiles(Path.Combine(run, "logs"), "play-*-issues.txt"));
		}

		[Fact]
		public void PlayWithoutABuildExits7()
		{
			string dump, o;
			var run = Launcher.Prepared(out dump);
			// A prepared folder with no build gives exit 7.
			Assert.Equal(7, Launcher.Start(run, null, out o, "--play"));
			Assert.Contains("ERROR there is no build\\infamous2.exe yet: run --build first", o);
		}

		[Fact]
		public void AFolderTheBuildCannotUseExits8()
		{
			string o;
			// A folder name with square brackets gives exit 8.
			Assert.Equal(8, Launcher.Start(Path.Combine(Launcher.NewDir(), "recomp [copy]"), null, out o, "--build"));
			Assert.Contains("square brackets", o);
			Assert.Contains("EXIT 8", o);
		}

		[Fact]
		public void MarkBuiltRecordsEveryStepWhoseOutputIsThere()
		{
			var run = Launcher.Built();
			// With the state file gone, --mark-built has to find each step's output on disk to
			// record it.
			File.Delete(Path.Combine(run, ".launcher/state.ini"));
			string o;
			Assert.Equal(0, Launcher.Start(run, null, out o, "--mark-built"));
			var state = Launcher.StateOf(run);
			foreach (var s in Pipeline.Steps)
			{
				// Every step gets both a done.<id> and a root.<id> entry, and the root is the run
				// folder.
				Assert.Contains("done." + s.Id + "=", state);
				Assert.Contains("root." + s.Id + "=" + run, state);
			}
			// These records alone are enough for the next build to find nothing to do.
			Assert.Equal(0, Launcher.Start(run, null, out o, "--build"));
			Assert.Contains("OK build: up to date", o);
		}

		[Fact]
		public void ReportOutWritesTheTextOrTheZipWithTheNewestLogs()
		{
			var run = Launcher.Built();
			var dir = Launcher.NewDir();
			string o, txt = Path.Combine(dir, "report.txt"), zip = Path.Combine(dir, "report.zip");
			// The extension of the --report-out path picks the format: .txt writes plain text.
			Assert.Equal(0, Launcher.Start(run, null, out o, "--report-out", txt));
			var text = File.ReadAllText(txt);
			Assert.Contains("support report (launcher v0.1.48", text);
			Assert.Contains("step build: up to date", text);

			// .zip writes an archive whose first entry is report.txt, followed by launcher logs.
			Assert.Equal(0, Launcher.Start(run, null, out o, "--report-out", zip));
			using (var z = ZipFile.OpenRead(zip))
			{
				var names = z.Entries.Select(e => e.FullName).ToList();
				Assert.Equal("report.txt", names[0]);
				Assert.Contains(names, n => n.StartsWith("launcher-") && n.EndsWith(".log"));
			}
		}

		[Fact]
		public void DetectOutListsTheFolderTheFilesTheToolsAndTheSteps()
		{
			var run = Launcher.Built();
			var dump = Launcher.Dump();
			var f = Path.Combine(Launcher.NewDir(), "detect.txt");
			string o;
			Assert.Equal(0, Launcher.Start(run, Launcher.AllowUnknown, out o, "--detect-out", f,
				"--disc", Path.Combine(dump, "disc"), "--update", Path.Combine(dump, "BCUS98125")));
			var text = File.ReadAllText(f);
			Assert.Contains("folder check: ok", text);
			Assert.Contains("files [ok] Update: APP_VER 01.04.", text);
			// Exactly seven prereq lines report ok.
			Assert.Equal(7, text.Split('\n').Count(l => l.StartsWith("prereq ") && l.Contains(": ok ")));
			Assert.Contains("step build: up to date", text);
		}

		[Fact]
		public void UpdateCheckOutReportsTheReleaseOfTheStandInApi()
		{
			// Binding to port 0 makes the system pick a free port, which is then released for the
			// server to use.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			var api = Process.Start(new ProcessStartInfo("python3", Launcher.Quote(new[] {
				Path.Combine(Launcher.Stubs, "release-api.py"), "--port", port.ToString(), "--version", "0.1.49",
				"--folder", Path.Combine(Launcher.Stubs, "recomp") })) { UseShellExecute = false, RedirectStandardOutput = true });
			try
			{
				// Waiting for the server's "serving" line means it is listening before the
				// launcher calls it.
				Assert.StartsWith("serving", api.StandardOutput.ReadLine());
				var f = Path.Combine(Launcher.NewDir(), "update.txt");
				string o;
				// INF2L_UPDATE_API points the update check at the local server.
				Assert.Equal(0, Launcher.Start(Launcher.NewDir(), Env("INF2L_UPDATE_API", "http://127.0.0.1:" + port + "/latest"), out o, "--update-check-out", f));
				var text = File.ReadAllText(f);
				Assert.Contains("tag: v0.1.49  (version 0.1.49, valid True)", text);
				Assert.Contains("newer than this launcher: True", text);
				Assert.Contains("asset: inFamous2Recomp-v0.1.49-windows.zip", text);
				Assert.Contains("download allowed True", text);
			}
			finally { api.Kill(); }
		}

		[Fact]
		public void ApplyUpdateWritesThePlanAndRestartsTheLauncherWithUpdated()
		{
			string root = Launcher.NewDir("root"), staged = Launcher.NewDir("stage"), work = Launcher.NewDir("work"), o;
			Directory.CreateDirectory(Path.Combine(root, "tools"));
			File.WriteAllText(Path.Combine(root, "tools/run.ps1"), "old");
			Directory.CreateDirectory(Path.Combine(staged, "tools"));
			File.WriteAllText(Path.Combine(staged, "tools/run.ps1"), "new");
			File.WriteAllText(Path.Combine(staged, "NEWS.txt"), "added");
			// The no-op logger discards the plan's messages.
			var plan = Installer.MakePlan(root, staged, s => { });
			var restart = Path.Combine(work, "restart.sh");
			// The restart script writes its arguments into restarted.txt, so the test can see how
			// the launcher restarted itself.
			File.WriteAllText(restart, "#!/bin/sh\necho \"$@\" > \"" + Path.Combine(work, "restarted.txt") + "\"\n");
			Assert.Equal(0, Launcher.Exec("chmod", "+x \"" + restart + "\"", null, out o));
			// plan.Pid names a process that has already exited.
			var gone = Process.Start("true");
			gone.WaitForExit();
			plan.Backup = Path.Combine(work, "backup");
			plan.Restart = restart;
			plan.FromVersion = "0.1.48";
			plan.ToVersion = "0.1.49";
			plan.Log = Path.Combine(work, "update.log");
			plan.Pid = gone.Id;
			plan.Save(Path.Combine(work, "plan.txt"));

			Assert.Equal(0, Launcher.Start(Launcher.NewDir(), null, out o, "--apply-update", Path.Combine(work, "plan.txt")));
			// Polls for up to 100 × 100 ms = 10 s, because the restart shows up only after Start
			// has returned.
			for (int i = 0; i < 100 && !File.Exists(Path.Combine(work, "restarted.txt")); i++) Thread.Sleep(100);
			Assert.Equal("new", File.ReadAllText(Path.Combine(root, "tools/run.ps1")));
			Assert.Equal("added", File.ReadAllText(Path.Combine(root, "NEWS.txt")));
			// The restart gets --updated with the version it came from and --update-log with the
			// log path.
			Assert.Equal("--updated 0.1.48 --update-log " + plan.Log, File.ReadAllText(Path.Combine(work, "restarted.txt")).Trim());
			Assert.Contains("the update to v0.1.49 is installed", File.ReadAllText(plan.Log));
		}

		[Fact]
		public void OptionsParseValuesFlagsAndUnknownArguments()
		{
			// Covers option names in any case, "--name=value", "--build=0" still turning the flag
			// on, a value in the next argument, a comma list, the short -h, an unknown "--what=1"
			// kept whole and a trailing --update with no value.
			var o = Options.Parse(new[] { "--GAME=D:\\Dumps", "--build=0", "--disc", "X", "--pretend-missing", "cmake, ,Ninja,CMAKE", "-h", "--what=1", "--update" });
			Assert.Equal("D:\\Dumps", o.Game);
			Assert.True(o.Build && o.Help && o.IsHeadless);
			Assert.Equal("X", o.Disc);
			// List items are trimmed, empty ones are dropped, and a repeat in another case is
			// dropped too, keeping the first spelling.
			Assert.Equal(new[] { "cmake", "Ninja" }, o.PretendMissing.ToArray());
			Assert.Equal(new[] { "--what=1" }, o.Unknown.ToArray());
			// --update with nothing after it gives an empty string, not null.
			Assert.Equal("", o.Update);
			Assert.False(o.WingetDryRun);
			// The dry-run flag also comes from the environment; the finally block clears it so
			// later tests do not see it.
			Environment.SetEnvironmentVariable("INF2L_WINGET_DRYRUN", "1");
			try { Assert.True(Options.Parse(new string[0]).WingetDryRun); }
			finally { Environment.SetEnvironmentVariable("INF2L_WINGET_DRYRUN", null); }
		}
	}
}
