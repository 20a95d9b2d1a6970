/*
 * Checks the game-file side: the readers in Ps3Files on hand-made bytes, the verdicts of
 * GameFiles.Check on dumps made with chosen title, update version or libsre, and GameSetup.Import
 * linking and copying into a root. Each finding carries a level: 0 passes, 1 passes with a
 * warning, and 2 refuses, which the IF2_ALLOW_UNKNOWN_EBOOT setting lowers to 1 for unknown discs
 * and EBOOTs. Import takes the disc and EBOOT paths that Check hands back through its out
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Infamous2Launcher.Tests
{
	// Your game files: what Ps3Files reads, GameFiles.Check's verdicts and GameSetup.Import.
	public class GameFilesTests
	{
		/// <summary>
		/// A dump holds a disc folder and an update folder named after the title; the out values
		/// are thrown away.
		/// </summary>
		static List<GameFiles.Finding> Check(string dump, string title = "BCUS98125", string eboot = null, string libsre = null)
		{
			string d, e, l;
			return GameFiles.Check(Path.Combine(dump, "disc"), Path.Combine(dump, title), eboot, libsre, out d, out e, out l);
		}

		static int LevelOf(List<GameFiles.Finding> findings, string start)
		{
			// Single fails the test when no finding, or more than one, starts with the prefix.
			return findings.Single(f => f.Text.StartsWith(start)).Level;
		}

		/// <summary>
		/// The finally block clears the setting even when the call throws, so it never leaks into
		/// other tests.
		/// </summary>
		static T WithAllowUnknown<T>(Func<T> f)
		{
			Environment.SetEnvironmentVariable("IF2_ALLOW_UNKNOWN_EBOOT", "1");
			try { return f(); }
			finally { Environment.SetEnvironmentVariable("IF2_ALLOW_UNKNOWN_EBOOT", null); }
		}

		static string Write(string name, byte[] data)
		{
			var f = Path.Combine(Launcher.NewDir(), name);
			File.WriteAllBytes(f, data);
			return f;
		}

		/// <summary>
		/// A 64-byte ELF header: the magic, class byte cls (1 is 32-bit, 2 is 64-bit), data byte 2
		/// for big-endian, and the file type at offsets 16 and 17 in big-endian order. The text is
		/// appended after the header so readers that search the file can find it.
		/// </summary>
		static byte[] Elf(int cls, int kind, string text)
		{
			var b = new byte[64];
			new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', (byte)cls, 2 }.CopyTo(b, 0);
			b[16] = (byte)(kind >> 8);
			b[17] = (byte)kind;
			return b.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
		}

		[Fact]
		public void CheckThenImportSetsUpGameAndRelinksAnotherDisc()
		{
			string first = Launcher.Dump(), second = Launcher.Dump(), d, e, l;
			var root = Launcher.NewDir("root");
			var files = new GameFiles(root);
			var state = new State(root);
			List<GameFiles.Finding> findings;
			Environment.SetEnvironmentVariable("IF2_ALLOW_UNKNOWN_EBOOT", "1");
			try { findings = GameFiles.Check(Path.Combine(first, "disc"), Path.Combine(first, "BCUS98125"), "", null, out d, out e, out l); }
			finally { Environment.SetEnvironmentVariable("IF2_ALLOW_UNKNOWN_EBOOT", null); }
			// Under the setting, nothing in this dump is refused.
			Assert.DoesNotContain(findings, f => f.Level == 2);
			GameSetup.Import(files, state, d, Path.Combine(first, "BCUS98125"), e, null);
			Assert.False(files.Present);   // neither a libsre nor one lifted earlier
			// Keeps the check step's fingerprint (index 1) to compare after a second import.
			var check = new Pipeline(root, files).Fingerprints()[1];

			// the window's way: an EBOOT and a libsre chosen apart from the update
			var eboot = Write("EBOOT.elf", Elf(2, 2, "chosen apart"));
			var libsre = Write("libsre.prx", Elf(2, 0xFFA4, "cellSre_Library"));
			GameSetup.Import(files, state, Path.Combine(second, "disc/PS3_GAME"), Path.Combine(second, "BCUS98125"), eboot, libsre);
			Assert.True(files.Present);
			Assert.Equal(File.ReadAllBytes(eboot), File.ReadAllBytes(files.TargetEboot));
			Assert.Equal(File.ReadAllBytes(libsre), File.ReadAllBytes(files.LibsrePath));
			Assert.Equal(Path.Combine(second, "disc/PS3_GAME"), state.Get("files.disc"));
			// New EBOOT, libsre and disc make the check step's fingerprint differ.
			Assert.NotEqual(check, new Pipeline(root, files).Fingerprints()[1]);
			// relinked: the second disc is seen through game\disc\PS3_GAME, the first one's files stay
			File.WriteAllText(Path.Combine(second, "disc/PS3_GAME/added.txt"), "x");
			Assert.True(File.Exists(Path.Combine(files.DiscGame, "added.txt")));
			// Relinking replaces only the link, so the first dump's files are left where they
			// were.
			Assert.True(File.Exists(Path.Combine(first, "disc/PS3_GAME/USRDIR/cache/psarc/core.psarc")));
		}

		[Fact]
		public void ImportRefusesToReplaceARealFolderWithALink()
		{
			var root = Launcher.NewDir("root");
			var files = new GameFiles(root);
			// A real folder with a file in it sits where the disc link goes.
			Directory.CreateDirectory(files.DiscGame);
			File.WriteAllText(Path.Combine(files.DiscGame, "mine.txt"), "x");
			var dump = Launcher.Dump();
			// Import throws rather than delete a real folder, and the player's file survives.
			var e = Assert.Throws<IOException>(() => GameSetup.Import(files, new State(root), Path.Combine(dump, "disc/PS3_GAME"), Path.Combine(dump, "BCUS98125"), null, null));
			Assert.Contains("could not remove the earlier link", e.Message);
			Assert.True(File.Exists(Path.Combine(files.DiscGame, "mine.txt")));
		}

		[Fact]
		public void ParseSfoReadsStringsAndNumbersAndRefusesOtherFiles()
		{
			// header, two index entries, the key table, the data table
			var keys = Encoding.ASCII.GetBytes("TITLE_ID\0PARENTAL_LEVEL\0\0\0");
			// Data table: TITLE_ID as 9 letters plus a NUL, padded to 12, then PARENTAL_LEVEL as a
			// 4-byte integer (5) at offset 12.
			var data = Encoding.ASCII.GetBytes("BCUS98125\0\0\0").Concat(BitConverter.GetBytes(5)).ToArray();
			var b = new List<byte>(Encoding.ASCII.GetBytes("\0PSF"));
			// Header after "\0PSF": version 0x101, key table at 20 + 32 (20-byte header plus two
			// 16-byte entries), data table right after the keys, and 2 entries.
			foreach (var n in new[] { 0x101, 20 + 32, 20 + 32 + keys.Length, 2 }) b.AddRange(BitConverter.GetBytes(n));
			// Each entry is key offset, format (0x0204 a NUL-terminated string, 0x0404 a 32-bit
			// integer), length used, length reserved and data offset.
			foreach (var entry in new[] { new[] { 0, 0x0204, 10, 12, 0 }, new[] { 9, 0x0404, 4, 4, 12 } })
			{
				b.AddRange(BitConverter.GetBytes((ushort)entry[0]));
				b.AddRange(BitConverter.GetBytes((ushort)entry[1]));
				foreach (var n in entry.Skip(2)) b.AddRange(BitConverter.GetBytes(n));
			}
			var sfo = Ps3Files.ParseSfo(Write("PARAM.SFO", b.Concat(keys).Concat(data).ToArray()));
			Assert.Equal("BCUS98125", sfo["TITLE_ID"]);
			Assert.Equal("5", sfo["PARENTAL_LEVEL"]);
			// A file without the PSF header throws InvalidDataException.
			Assert.Throws<InvalidDataException>(() => Ps3Files.ParseSfo(Write("PARAM.SFO", Encoding.ASCII.GetBytes("not a PARAM.SFO file"))));
		}

		[Fact]
		public void ElfKindAndIsLibsreTellWhatAnExecutableIs()
		{
			string why;
			// A file starting with "SCE\0" is a self, a 32-bit ELF is bad, and a 64-bit executable
			// is ok.
			Assert.Equal("self", Ps3Files.ElfKind(Write("EBOOT.BIN", Encoding.ASCII.GetBytes("SCE\0 encrypted")), out why));
			Assert.Equal("bad", Ps3Files.ElfKind(Write("EBOOT.elf", Elf(1, 2, "32-bit")), out why));
			Assert.Equal("ok", Ps3Files.ElfKind(Write("EBOOT.elf", Elf(2, 2, "")), out why));
			Assert.False(Ps3Files.IsLibsre(Write("a.prx", Elf(2, 2, "cellSre_Library")), out why));
			Assert.Equal("an ELF, but not a PRX module", why);
			// Type 0xFFA4 passes as a PRX, so only the library name decides here.
			Assert.False(Ps3Files.IsLibsre(Write("a.prx", Elf(2, 0xFFA4, "cellOther_Library")), out why));
			Assert.Equal("a PRX, but not libsre (cellSre_Library)", why);
			Assert.True(Ps3Files.IsLibsre(Write("a.prx", Elf(2, 0xFFA4, "cellSre_Library")), out why));
		}

		[Fact]
		public void EncryptedArchivesAreTheReadableOnesWithoutPsar()
		{
			var dir = Launcher.NewDir();
			// IsPsar gives null for a missing file, false for one shorter than "PSAR" and true
			// when the file starts with it.
			Assert.Null(Ps3Files.IsPsar(Path.Combine(dir, "missing.psarc")));
			Assert.False(Ps3Files.IsPsar(Write("short.psarc", Encoding.ASCII.GetBytes("PSA"))));
			Assert.True(Ps3Files.IsPsar(Write("core.psarc", Encoding.ASCII.GetBytes("PSAR..."))));

			var dump = Launcher.Dump();
			var disc = Path.Combine(dump, "disc/PS3_GAME");
			Assert.False(Ps3Files.DiscDataEncrypted(disc));
			File.WriteAllText(Path.Combine(disc, "USRDIR/cache/psarc/core.psarc"), "encrypted bytes");
			// Overwriting core.psarc with bytes that lack the PSAR start turns the disc data into
			// encrypted data.
			Assert.True(Ps3Files.DiscDataEncrypted(disc));

			Assert.False(Ps3Files.InstallEncrypted(dir));
			Directory.CreateDirectory(Path.Combine(dir, "USRDIR/cache/psarc/install2"));
			File.WriteAllText(Path.Combine(dir, "USRDIR/cache/psarc/install2/infamous2.psarc_s"), "encrypted bytes");
			// Only install2's infamous2.psarc_s is looked at, and an empty folder counts as not
			// encrypted.
			Assert.True(Ps3Files.InstallEncrypted(dir));
		}

		[Fact]
		public void CheckJudgesTheDiscTitle()
		{
			Assert.Equal(0, LevelOf(Check(Launcher.Dump()), "Disc: inFamous 2, BCUS98125 (North America)."));
			var beta = Check(Launcher.Dump("--title", "BCES01143"), "BCES01143");
			// The European BCES01143 disc passes at level 0 but is marked BETA.
			Assert.Contains(beta, f => f.Level == 0 && f.Text.StartsWith("Disc: inFamous 2, BCES01143 (Europe) -- BETA"));
			var japan = Launcher.Dump("--title", "BCJS30075");
			Assert.Equal(2, LevelOf(Check(japan, "BCJS30075"), "Disc: this is BCJS30075 (Japan)."));
			// The Japanese disc is refused (level 2) unless the setting lowers it to 1.
			Assert.Equal(1, WithAllowUnknown(() => LevelOf(Check(japan, "BCJS30075"), "Disc: this is BCJS30075 (Japan).")));
		}

		[Fact]
		public void CheckWantsUpdate104WithAllItsParts()
		{
			Assert.Equal(2, LevelOf(Check(Launcher.Dump("--app-ver", "01.03")), "Update: APP_VER 01.03 -- the port needs update 1.04"));
			var dump = Launcher.Dump();
			File.Delete(Path.Combine(dump, "BCUS98125/USRDIR/patch/psarc/patch3.psarc_s"));
			// Update 1.04 with one patch archive missing is refused just like a wrong version.
			Assert.Equal(2, LevelOf(Check(dump), "Update data incomplete (missing patch3.psarc_s)"));
		}

		[Fact]
		public void AnUnknownEbootPassesOnlyWithTheSettingOrAsABeta()
		{
			var dump = Launcher.Dump();
			string d, e, l;
			var findings = GameFiles.Check(Path.Combine(dump, "disc"), Path.Combine(dump, "BCUS98125"), null, null, out d, out e, out l);
			// The dump's EBOOT hash is unknown, so it is refused, and e still points to the
			// update's EBOOT.elf.
			Assert.Equal(2, LevelOf(findings, "EBOOT: SHA-1 "));
			Assert.Equal(Path.Combine(dump, "BCUS98125/USRDIR/EBOOT.elf"), e);
			Assert.Equal(1, WithAllowUnknown(() => LevelOf(Check(dump), "EBOOT: SHA-1 ")));
			// On the BCES01144 beta title, an unknown EBOOT passes at level 1 without the setting.
			Assert.Equal(1, LevelOf(Check(Launcher.Dump("--title", "BCES01144"), "BCES01144"), "EBOOT: SHA-1 "));
		}

		[Fact]
		public void ALibsreFolderWithOnlyTheEncryptedSprxIsRefused()
		{
			var rpcs3 = Launcher.NewDir("rpcs3");
			Directory.CreateDirectory(Path.Combine(rpcs3, "dev_flash/sys/external"));
			File.WriteAllText(Path.Combine(rpcs3, "dev_flash/sys/external/libsre.sprx"), "SCE");
			string d, e, l;
			// Only the libsre folder is given, and an encrypted libsre.sprx alone is refused, with
			// no libsre path handed back.
			var findings = GameFiles.Check("", "", null, rpcs3, out d, out e, out l);
			Assert.Equal(2, LevelOf(findings, "libsre: " + rpcs3 + " has only the encrypted libsre.sprx"));
			Assert.Null(l);
			var made = Launcher.Dump("--libsre");
			Assert.Equal(2, LevelOf(Check(made, libsre: Path.Combine(made, "firmware/libsre.prx")), "libsre: this libsre.prx is from an older PS3 firmware"));
		}
	}
}
