/*
 * Checks the pieces that Build and play, Continue build and Rebuild depend on, each test on a
 * fresh folder of its own. Most tests build a root with three tool scripts, point a Pipeline or a
 * State at it, edit or add files, and read back what the code derives from them. The rest call
 * static helpers directly with hand-made lines, paths and tool lists, so no test depends on
 * another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Infamous2Launcher.Tests
{
	// What Build and play, Continue build and Rebuild rest on: the steps' fingerprints and state,
	// the toolkit question, a failed step's error lines, the folder check and the tools handed on.
	public class BuildTests
	{
		/// <summary>
		/// Each script's content is its own name, so the three differ and an append to any one of
		/// them is a real change of its content.
		/// </summary>
		static string Root()
		{
			var root = Launcher.NewDir("root");
			Directory.CreateDirectory(Path.Combine(root, "tools"));
			foreach (var f in new[] { "setup.ps1", "analyze.sh", "build.ps1" }) File.WriteAllText(Path.Combine(root, "tools", f), f);
			return root;
		}

		[Fact]
		public void AnEditedInputMakesItsStepAndEveryLaterOneStale()
		{
			var root = Root();
			var pipe = new Pipeline(root, new GameFiles(root));
			var before = pipe.Fingerprints();
			File.AppendAllText(Path.Combine(root, "tools/analyze.sh"), "edited");
			var after = pipe.Fingerprints();
			// Fingerprints has at least seven entries (indexes 0 to 6); editing analyze.sh leaves
			// the first two untouched.
			Assert.Equal(before.Take(2), after.Take(2));
			// Range(2, 5) yields indexes 2 to 6, so the edit makes step index 2 and every later
			// fingerprint differ.
			Assert.All(Enumerable.Range(2, 5), i => Assert.NotEqual(before[i], after[i]));
			File.AppendAllText(Path.Combine(root, "tools/setup.ps1"), "edited");
			// setup.ps1 feeds the very first fingerprint, so after this edit all of them change,
			// index 0 included.
			Assert.All(pipe.Fingerprints().Zip(after, (a, b) => a != b), Assert.True);
			// what a step's run recorded stays readable by the next launcher
			var state = new State(root);
			// The value keeps its own '=', so the file line is split only at the first one.
			state.Set("done.check", "a=b");
			state.Set("failed", "lift");
			// Setting null removes the key, which is why the file ends up holding only the
			// done.check line.
			state.Set("failed", null);
			Assert.Equal(new[] { "done.check=a=b" }, File.ReadAllLines(Path.Combine(root, ".launcher/state.ini")));
			// A fresh State on the same root reads the value back from the file.
			Assert.Equal("a=b", new State(root).Get("done.check"));
		}

		[Fact]
		public void MovedFromNamesTheFolderAnEarlierRunWasIn()
		{
			var root = Root();
			var pipe = new Pipeline(root, new GameFiles(root));
			// Step indexes start at 0: check is 1, lift is 3 (step 4 of 7) and build is 6.
			int check = 1, lift = 3, build = 6;
			// The recorded folder is compared ignoring case and a trailing backslash, so this
			// counts as the same folder and gives null.
			Assert.Null(pipe.MovedFrom(check, root.ToUpperInvariant() + "\\"));
			Assert.Equal("D:\\old", pipe.MovedFrom(build, "D:\\old"));
			// For lift, a different recorded folder does not count as a move.
			Assert.Null(pipe.MovedFrom(lift, "D:\\old"));
			// no state: the step's own output says where it ran
			Assert.Null(pipe.MovedFrom(check, null));
			Directory.CreateDirectory(Path.Combine(root, "analysis"));
			// The folder is the part of the recorded EBOOT path before "\game\", here D:\old.
			File.WriteAllText(Path.Combine(root, "analysis/inputs.json"), "{\"eboot\": \"D:\\\\old\\\\game\\\\hdd0\\\\game\\\\BCUS98125\\\\USRDIR\\\\EBOOT.elf\"}");
			Assert.Equal("D:\\old", pipe.MovedFrom(check, null));
			File.WriteAllText(Path.Combine(root, "analysis/inputs.json"), "{\"eboot\": \"" + root + "\\\\game\\\\EBOOT.elf\"}");
			Assert.Null(pipe.MovedFrom(check, null));
			Directory.CreateDirectory(Path.Combine(root, "build"));
			// CMAKE_HOME_DIRECTORY D:/old/recomp/ comes back with backslashes and without the
			// trailing slash.
			File.WriteAllText(Path.Combine(root, "build/CMakeCache.txt"), "CMAKE_BUILD_TYPE:STRING=Release\nCMAKE_HOME_DIRECTORY:INTERNAL=D:/old/recomp/\n");
			Assert.Equal("D:\\old\\recomp", pipe.MovedFrom(build, null));
		}

		[Fact]
		public void TheToolkitIsDownloadedOnlyWhileItIsNotInTheFolder()
		{
			var root = Root();
			Assert.True(Toolkit.NeedsDownload(root));
			// Only the .git folder has to be there; its contents are never looked at.
			Directory.CreateDirectory(Path.Combine(root, "external/ps3recomp/.git"));
			Assert.False(Toolkit.NeedsDownload(root));
		}

		[Fact]
		public void ErrorLinesOfKeepsDiagnosticsOnly()
		{
			var lines = new List<string> {
				"[12/40] Building CXX object src/error_handler.cpp.obj",
				"src\\a.cpp(12,5): error C2065: 'x': undeclared identifier",
				"   12 | int y = x;",
				"b.cpp:3:1: fatal error: 'd3d12.h' file not found",
				"LINK : fatal error LNK1181: cannot open input file 'kernel32.lib'",
				"FAILED: Step 3",
				"FAILED: src/a.cpp.obj",
				"c.cpp:9:2: error: " + new string('x', 500),
			};
			// With a limit of 20, five lines are kept: the C2065 line, both fatal errors, "FAILED:
			// src/a.cpp.obj" and the long one. The progress line that only names error_handler,
			// the code excerpt and "FAILED: Step 3" are left out.
			var errs = MainForm.ErrorLinesOf(lines, 20);
			Assert.Equal(5, errs.Count);
			Assert.Equal("src\\a.cpp(12,5): error C2065: 'x': undeclared identifier", errs[0]);
			Assert.Equal("FAILED: src/a.cpp.obj", errs[3]);
			// The 518-character line comes back shortened to 403 characters.
			Assert.Equal(403, errs[4].Length);
			// The limit caps how many lines are returned.
			Assert.Equal(2, MainForm.ErrorLinesOf(lines, 2).Count);
		}

		[Fact]
		public void FirstErrorOfFallsBackToAnErrorLookingLineThenTheLastLine()
		{
			// A compiler-style diagnostic wins over a line that only starts with ERROR, even when
			// it comes later.
			Assert.Equal("b.cpp:3:1: error: no", MainForm.FirstErrorOf(new List<string> { "ERROR: x", "b.cpp:3:1: error: no" }));
			// "no error here", "error_count" and "0 errors" do not count, and neither does the
			// Traceback header, so the exception line is picked.
			Assert.Equal("ValueError: bad EBOOT", MainForm.FirstErrorOf(new List<string> {
				"[ok] no error here", "warning: error_count", "0 errors", "Traceback (most recent call last):", "ValueError: bad EBOOT", "done" }));
			// With nothing error-like, the last line that is not blank is returned ("  " is
			// skipped).
			Assert.Equal("the end", MainForm.FirstErrorOf(new List<string> { "step started", "the end", "  " }));
			// Only blank lines gives null.
			Assert.Null(MainForm.FirstErrorOf(new List<string> { "", " " }));
		}

		[Fact]
		public void FolderProblemRefusesBracketsAndLongPaths()
		{
			Assert.Null(MainForm.FolderProblem("/games/inFamous2Recomp"));
			// The path has brackets and is over 150 characters, and both problems are reported in
			// one message.
			var both = MainForm.FolderProblem("/games/recomp [copy]/" + new string('a', 150));
			Assert.Contains("square brackets [ ]", both);
			Assert.Contains("characters long; above 150", both);
			Assert.Contains("Move the whole folder somewhere short with plain letters", both);
		}

		[Fact]
		public void TheStepsGetTheToolsTheCheckFoundUnderProgramFilesX86()
		{
			var list = new List<Prereq> {
				new Prereq { Id = "git", Ok = true, Found = @"C:\Program Files (x86)\Git\bin\bash.exe" },
				new Prereq { Id = "llvm", Ok = true, Found = @"C:\Program Files (x86)\LLVM\bin\clang-cl.exe (19.1.5)" } };
			var psi = new System.Diagnostics.ProcessStartInfo();
			Prereqs.SetToolEnv(psi, list);
			Assert.Equal(@"C:\Program Files (x86)\Git\bin\bash.exe", psi.EnvironmentVariables["IF2_BASH"]);
			Assert.Equal(@"C:\Program Files (x86)\LLVM\bin\clang-cl.exe", psi.EnvironmentVariables["IF2_CLANG_CL"]);
		}

		[Fact]
		public void AToolThatHangsIsStoppedAtItsTimeout()
		{
			string o;
			var t = System.Diagnostics.Stopwatch.StartNew();
			// Run returns -1 when it stops the process at the 500 ms timeout; finishing under 5 s
			// shows it did not wait the full 10 s.
			Assert.Equal(-1, Util.Run("sleep", "10", out o, 500));
			Assert.True(t.ElapsedMilliseconds < 5000);
		}
	}
}
