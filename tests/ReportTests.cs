using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Infamous2Launcher.Tests
{
	// Report a problem: the support report, the zip it is packed in, and what is scrubbed from both.
	public class ReportTests
	{
		/// <summary>
		/// Sets the write time, so "newest" is decided by these days, not by the file names.
		/// </summary>
		static void Log(string logs, string name, string text, int day)
		{
			File.WriteAllText(Path.Combine(logs, name), text);
			File.SetLastWriteTimeUtc(Path.Combine(logs, name), new DateTime(2026, 1, day));
		}

		[Fact]
		public void TheReportZipHoldsTheReportTheNewestLogsAndTheChosenFiles()
		{
			var root = Launcher.NewDir("root");
			var logs = Path.Combine(root, "logs");
			Directory.CreateDirectory(logs);
			Log(logs, "launcher-20260101-000000.log", "old", 1);
			Log(logs, "launcher-20260102-000000.log", "run by " + Environment.UserName + "\nsrc\\a.cpp(1,1): error C2065: 'x'\n", 2);
			Log(logs, "run-20260102-000000.log", "game", 2);
			Log(logs, "play-20260102-000000-issues.txt", "cpu x", 2);
			Log(logs, "play-20260102-000000-mark1.png", "png", 2);
			// The error section comes from the newest launcher log only; the root has no game
			// files, so the report says they are not set up.
			var report = MainForm.SupportReport(root);
			Assert.Contains("== error lines in the newest launcher log (logs\\launcher-20260102-000000.log)\r\nsrc\\a.cpp(1,1): error C2065: 'x'", report);
			Assert.Contains("game files not set up", report);

			var zip = Path.Combine(logs, "report-x.zip");
			var names = MainForm.WriteReportZip(root, zip, "report-x.txt", report, new List<KeyValuePair<string, string>> {
				new KeyValuePair<string, string>("screenshots/mark1.png", Path.Combine(logs, "play-20260102-000000-mark1.png")) });
			// The report comes first, then the newest launcher, run and issues logs, then the
			// chosen extras under their given names; the older launcher log and the loose png are
			// left out.
			Assert.Equal(new[] { "report-x.txt", "launcher-20260102-000000.log", "run-20260102-000000.log", "play-20260102-000000-issues.txt", "screenshots/mark1.png" }, names);
			// The user name written into the log comes out of the zip as %USERNAME%.
			using (var z = ZipFile.OpenRead(zip))
			using (var r = new StreamReader(z.GetEntry("launcher-20260102-000000.log").Open()))
				Assert.StartsWith("run by %USERNAME%", r.ReadToEnd());
		}

		[Fact]
		public void ScrubReplacesTheUserFolderThenTheUserNameAsAWord()
		{
			string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), user = Environment.UserName;
			// The profile folder is replaced first, then the user name in any case, but only as a
			// whole word, so user_x stays as it is.
			Assert.Equal("%USERPROFILE%/logs/a.log; %USERNAME%; " + user + "_x",
				MainForm.Scrub(profile + "/logs/a.log; " + user.ToUpperInvariant() + "; " + user + "_x"));
			// Null gives an empty string.
			Assert.Equal("", MainForm.Scrub(null));
		}
	}
}
