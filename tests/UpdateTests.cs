/*
 * Checks the update path in order: reading the release the API returns, deciding whether it is
 * offered and may be downloaded, unpacking it to a stage folder, planning which files to write or
 * delete, and applying that plan with undo. The helpers build release JSON, file trees and zips in
 * fresh folders, and WithEnv sets a variable only for one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Infamous2Launcher.Tests
{
	// Check for updates and Update now: the release the API answers, what may be downloaded, and
	// how the staged release is planned and applied.
	public class UpdateTests
	{
		/// <summary>
		/// The release download prefix that DownloadAllowed accepts.
		/// </summary>
		const string Page = "https://github.com/branera/infamous2-recomp/releases/download/";

		/// <summary>
		/// The Windows zip is the second asset, after notes.txt, which has no address. Keys in
		/// `more` come after draft and prerelease, so a repeated key overrides the earlier value.
		/// </summary>
		static string Release(string tag, string more = "")
		{
			return "{\"tag_name\": \"" + tag + "\", \"name\": \"Fixes\", \"body\": \"## Notes\", \"draft\": false, \"prerelease\": false" + more
				+ ", \"assets\": [{\"name\": \"notes.txt\"}, {\"name\": \"inFamous2Recomp-" + tag + "-windows.zip\", \"browser_download_url\": \""
				+ Page + tag + "/a.zip\", \"size\": 12345, \"digest\": \"sha256:" + new string('A', 64) + "\"}]}";
		}

		static T WithEnv<T>(string name, string value, Func<T> f)
		{
			Environment.SetEnvironmentVariable(name, value);
			try { return f(); }
			finally { Environment.SetEnvironmentVariable(name, null); }
		}

		/// <summary>
		/// "path=content" writes that content; a bare path is written with its own path as content.
		/// </summary>
		static string Tree(params string[] files)
		{
			var d = Launcher.NewDir();
			foreach (var f in files)
			{
				var p = Path.Combine(d, f.Split('=')[0]);
				Directory.CreateDirectory(Path.GetDirectoryName(p));
				File.WriteAllText(p, f.Contains("=") ? f.Split('=')[1] : f);
			}
			return d;
		}

		/// <summary>
		/// Each entry's content is its own name.
		/// </summary>
		static string Zip(params string[] entries)
		{
			var zip = Path.Combine(Launcher.NewDir(), "release.zip");
			using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
				foreach (var e in entries)
					using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(e);
			return zip;
		}

		[Fact]
		public void SemVerComparesNumbersThenPreReleaseLabels()
		{
			// A leading v is ignored, and numbers compare as numbers, so 10 beats 9.
			Assert.Equal(-1, SemVer.Compare("0.1.48", "v0.1.49"));
			Assert.Equal(1, SemVer.Compare("0.1.10", "0.1.9"));
			// A release beats its pre-release, and labels compare as text, so rc10 sorts before
			// rc9.
			Assert.Equal(1, SemVer.Compare("1.0", "1.0-rc"));
			Assert.Equal(-1, SemVer.Compare("1.0-rc10", "1.0-rc9"));
			// Build metadata after + and a trailing .0 make no difference, and an invalid version
			// compares equal to anything.
			Assert.Equal(0, SemVer.Compare("V1.2.3+build.7", "1.2.3.0"));
			Assert.Equal(0, SemVer.Compare("1.2.x", "9.9"));
			Assert.False(SemVer.Valid("1.2.3.4.5"));
			Assert.False(SemVer.Valid("1..2"));
		}

		[Fact]
		public void ParseReadsTheReleaseAndOnlyANewerFinalOneIsOffered()
		{
			var r = ReleaseInfo.Parse(Release("v0.1.49"));
			Assert.Equal("0.1.49", r.Version);
			Assert.Equal("inFamous2Recomp-v0.1.49-windows.zip", r.WindowsZip.Name);
			Assert.Equal(12345, r.WindowsZip.Size);
			Assert.Equal("v0.1.49 -- Fixes", Updates.Title(r));
			// Offered only when newer than this launcher, not a draft or a prerelease, and tagged
			// with a valid version.
			Assert.True(Updates.IsNewer(r));
			Assert.False(Updates.IsNewer(ReleaseInfo.Parse(Release("v0.1.48"))));
			Assert.False(Updates.IsNewer(ReleaseInfo.Parse(Release("v0.1.49", ", \"draft\": true"))));
			Assert.False(Updates.IsNewer(ReleaseInfo.Parse(Release("v0.1.49", ", \"prerelease\": true"))));
			Assert.False(Updates.IsNewer(ReleaseInfo.Parse(Release("nightly"))));
		}

		[Fact]
		public void ParseRefusesAnswersThatAreNoRelease()
		{
			Assert.Equal("the answer is not a release", Assert.Throws<InvalidDataException>(() => ReleaseInfo.Parse("[1, 2]")).Message);
			// GitHub's own message is quoted when the answer has no tag_name.
			Assert.Equal("the answer has no tag_name (GitHub: Not Found)",
				Assert.Throws<InvalidDataException>(() => ReleaseInfo.Parse("{\"message\": \"Not Found\"}")).Message);
		}

		[Fact]
		public void OnlyAListedSha256AndTheReleasesOwnAddressesCount()
		{
			// The prefix is matched in any case and the hex comes back in lower case; any other
			// algorithm or a length other than 64 gives null.
			Assert.Equal(new string('a', 64), Updates.DigestSha256("SHA256:" + new string('A', 64)));
			Assert.Null(Updates.DigestSha256("sha512:" + new string('a', 64)));
			Assert.Null(Updates.DigestSha256("sha256:" + new string('a', 63)));
			Assert.Null(Updates.DigestSha256(null));
			Assert.True(Updates.DownloadAllowed(Page + "v0.1.49/a.zip"));
			Assert.False(Updates.DownloadAllowed("https://example.com/releases/download/a.zip"));
			// With INF2L_UPDATE_API set, http on that host is allowed too, but not another scheme.
			Assert.True(WithEnv("INF2L_UPDATE_API", "http://127.0.0.1:1/latest", () => Updates.DownloadAllowed("http://127.0.0.1:1/download/a.zip")));
			Assert.False(WithEnv("INF2L_UPDATE_API", "http://127.0.0.1:1/latest", () => Updates.DownloadAllowed("ftp://127.0.0.1/a.zip")));
		}

		[Fact]
		public void ExcerptDropsMarkdownMarksAndCutsAtTheLimit()
		{
			Assert.Equal("(no release notes)", Updates.Excerpt("", 100));
			// Heading, bold and code marks are removed, runs of blank lines shrink to one, and
			// line ends become CRLF.
			Assert.Equal("Title\r\n\r\nbold and code\r\nlast", Updates.Excerpt("## Title\n\n\n\n**bold** and `code`\nlast", 1000));
			// At 57 the text is "short\r\n" plus 50 x's (57 characters), then "..." is added; at
			// 40 the unfinished line is dropped entirely.
			Assert.Equal("short\r\n" + new string('x', 50) + "...", Updates.Excerpt("short\n" + new string('x', 100), 57));
			Assert.Equal("short\r\n...", Updates.Excerpt("short\n" + new string('x', 100), 40));
		}

		[Fact]
		public void NormalizeKeepsPathsInsideAndPlayerDataIsNeverTheReleases()
		{
			// Trims the path and turns forward slashes into backslashes.
			Assert.Equal("bin\\a.dll", Installer.Normalize(" bin/a.dll "));
			// Refuses an empty path, a rooted one, a drive-relative one, a ".." segment and an
			// empty segment.
			foreach (var bad in new[] { "", "\\abs", "C:x", "a\\..\\b", "a//b" })
				Assert.Throws<InvalidDataException>(() => Installer.Normalize(bad));
			Assert.True(Installer.IsPlayerData("game\\disc\\PS3_GAME"));
			Assert.True(Installer.IsPlayerData("BUILD-old\\x.exe"));
			Assert.True(Installer.IsPlayerData("config\\options.ini"));
			// Under config, only options.ini is player data.
			Assert.False(Installer.IsPlayerData("config\\other.ini"));
			Assert.False(Installer.IsPlayerData("tools\\build.ps1"));
		}

		[Fact]
		public void ExtractStagesOneReleaseFolderAndRefusesAnyOtherZip()
		{
			var release = new[] { "top/inFamous2Launcher.exe", "top/tools/build.ps1", "top/ps3recomp.pin" };
			var stage = Path.Combine(Launcher.NewDir(), "stage");
			// Returns the one top folder inside the stage folder.
			var top = Installer.Extract(Zip(release), stage);
			Assert.Equal(Path.Combine(stage, "top"), top);
			Assert.Equal("top/tools/build.ps1", File.ReadAllText(Path.Combine(top, "tools/build.ps1")));
			Func<string[], string> refusal = e => Assert.Throws<InvalidDataException>(() => Installer.Extract(Zip(e), stage)).Message;
			Assert.Equal("the zip holds loose.txt outside its top folder", refusal(release.Concat(new[] { "loose.txt" }).ToArray()));
			Assert.Equal("the zip has more than one top folder", refusal(release.Concat(new[] { "other/a.txt" }).ToArray()));
			Assert.StartsWith("bad path in the release", refusal(new[] { "top/../../evil.txt" }));
			Assert.Equal("the zip has no top\\inFamous2Launcher.exe: not an inFamous2Recomp release", refusal(release.Skip(1).ToArray()));
			Assert.Equal("the zip is empty", refusal(new[] { "top/" }));
		}

		[Fact]
		public void MakePlanWritesWhatChangedAndDeletesWhatTheReleaseNoLongerLists()
		{
			// The old list names old.txt, same.txt and game\save.dat.
			var root = Tree("release-files.txt=old.txt\r\nsame.txt\r\ngame\\save.dat\r\n", "old.txt", "same.txt", "game/save.dat", "tools/build.ps1=old");
			var staged = Tree("release-files.txt=# the release\r\ntools/build.ps1\r\nsame.txt\r\ngame\\new.dat\r\nrelease-files.txt\r\n",
				"tools/build.ps1=new", "same.txt", "game/new.dat");
			var log = new List<string>();
			var plan = Installer.MakePlan(root, staged, log.Add);
			// Only files whose contents changed are written, and the release's own list is one of
			// them.
			Assert.Equal(new[] { "release-files.txt", "tools\\build.ps1" }, plan.Write);
			// game\new.dat is player data, so it is skipped rather than written.
			Assert.Equal(new[] { "game\\new.dat" }, plan.Skipped);
			// old.txt is deleted because the new list no longer names it; game\save.dat is kept as
			// player data.
			Assert.Equal(new[] { "old.txt" }, plan.Delete);
			Assert.Contains("2 files new or changed, 1 already up to date", log);

			File.WriteAllText(Path.Combine(staged, "extra.txt"), "x");
			// A staged file missing from the list is refused.
			Assert.Contains("which its release-files.txt does not list", Assert.Throws<InvalidDataException>(() => Installer.MakePlan(root, staged, log.Add)).Message);
			File.Delete(Path.Combine(staged, "extra.txt"));
			File.Delete(Path.Combine(staged, "same.txt"));
			// A listed file missing from the zip is refused.
			Assert.Contains("which its zip does not hold", Assert.Throws<InvalidDataException>(() => Installer.MakePlan(root, staged, log.Add)).Message);
			File.Delete(Path.Combine(staged, "release-files.txt"));
			// With no list, nothing is marked for deletion.
			Assert.Empty(Installer.MakePlan(root, staged, log.Add).Delete);
		}

		[Fact]
		public void ApplyPutsEveryFileBackWhenOneCannotBeWritten()
		{
			var root = Tree("a.txt=old");
			var plan = new UpdatePlan { Root = root, Stage = Tree("a.txt=new", "sub/b.txt=new"), Backup = Path.Combine(Launcher.NewDir(), "backup") };
			plan.Write.AddRange(new[] { "a.txt", "sub\\b.txt" });
			var log = new List<string>();
			// INF2L_UPDATE_TEST_FAIL makes the write of sub/b.txt fail, which must undo the whole
			// plan.
			var e = WithEnv("INF2L_UPDATE_TEST_FAIL", "sub/b.txt", () => Assert.Throws<UpdateFailed>(() => Installer.Apply(plan, log.Add, (d, t) => { })));
			Assert.True(e.Clean);
			// a.txt is put back, and the sub folder made during the update is removed.
			Assert.Equal("old", File.ReadAllText(Path.Combine(root, "a.txt")));
			Assert.False(Directory.Exists(Path.Combine(root, "sub")));
			Assert.Contains("undo complete: the folder is as it was before the update", log);

			int done = 0;
			// The progress callback's last done count equals the number of files written.
			Installer.Apply(plan, log.Add, (d, t) => done = d);
			Assert.Equal(2, done);
			Assert.Equal("new", File.ReadAllText(Path.Combine(root, "sub/b.txt")));
			// The backup holds the old a.txt from before the write.
			Assert.Equal("old", File.ReadAllText(Path.Combine(plan.Backup, "a.txt")));
		}
	}
}
