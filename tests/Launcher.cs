using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The command-line tests share stubs/.made and the update tests set environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Infamous2Launcher.Tests
{
	// Starts the built launcher the way the README does (stubs/start.sh), each time on a run folder
	// of the test's own, and makes the folders and dumps the tests work on.
	internal static class Launcher
	{
		public static readonly string Repo = FindRepo();
		public static string Stubs { get { return Path.Combine(Repo, "stubs"); } }
		public static readonly Dictionary<string, string> AllowUnknown = new Dictionary<string, string> { { "IF2_ALLOW_UNKNOWN_EBOOT", "1" } };

		static Launcher()
		{
			// cmd.exe and the other stand-ins, for the launcher's code run inside the tests
			Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
		}

		static string FindRepo()
		{
			var d = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
			while (!File.Exists(Path.Combine(d, "stubs", "start.sh"))) d = Path.GetDirectoryName(d);
			return d;
		}

		public static string NewDir(string name = "t")
		{
			var d = Path.Combine(Path.GetTempPath(), "if2l-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(d);
			return d;
		}

		// A program's exit code; its output (stdout and stderr) in output.
		public static int Exec(string file, string args, Dictionary<string, string> env, out string output, int timeoutMs = 120000)
		{
			var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
			if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
			var sb = new StringBuilder();
			DataReceivedEventHandler h = (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
			using (var p = new Process { StartInfo = psi })
			{
				p.OutputDataReceived += h;
				p.ErrorDataReceived += h;
				p.Start();
				p.StandardInput.Close();
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();
				if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(file + " " + args); }
				p.WaitForExit();
				lock (sb) output = sb.ToString();
				return p.ExitCode;
			}
		}

		// stubs/start.sh with these arguments, on the run folder run.
		public static int Start(string run, Dictionary<string, string> env, out string output, params string[] args)
		{
			var all = new Dictionary<string, string>(env ?? new Dictionary<string, string>()) { { "IF2_RUN_DIR", run } };
			return Exec("bash", Quote(new[] { Path.Combine(Stubs, "start.sh") }.Concat(args)), all, out output);
		}

		public static string Quote(IEnumerable<string> args)
		{
			return string.Join(" ", args.Select(a => "\"" + a + "\""));
		}

		// A made-up dump from stubs/make-dump.py.
		public static string Dump(params string[] options)
		{
			var d = NewDir("dump");
			string o;
			Assert.True(Exec("python3", Quote(new[] { Path.Combine(Stubs, "make-dump.py"), d }.Concat(options)), null, out o) == 0, o);
			return d;
		}

		// A run folder with a libsre lifted earlier: a made-up libsre.prx can't pass the firmware check.
		public static string RunFolder()
		{
			var run = NewDir("run");
			Directory.CreateDirectory(Path.Combine(run, "generated/prx"));
			File.WriteAllText(Path.Combine(run, "generated/prx/libsre.linked.bin"), "");
			return run;
		}

		// A run folder whose game files --prepare has set up from dump.
		public static string Prepared(out string dump)
		{
			var run = RunFolder();
			dump = Dump();
			string o;
			Assert.True(Start(run, AllowUnknown, out o, "--prepare", "--game", dump) == 0, o);
			return run;
		}

		// A prepared run folder after --build --yes.
		public static string Built()
		{
			string dump, o;
			var run = Prepared(out dump);
			Assert.True(Start(run, null, out o, "--build", "--yes") == 0, o);
			return run;
		}

		public static string StateOf(string run)
		{
			var f = Path.Combine(run, ".launcher/state.ini");
			return File.Exists(f) ? File.ReadAllText(f) : "";
		}
	}
}
