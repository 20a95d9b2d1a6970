/*
 * Checks and installs the game files a build needs, and probes this machine for what the build
 * requires. GameFiles.Check takes the disc, update, EBOOT and libsre paths a user picked. It reads
 * their PARAM.SFO keys, ELF kind and SHA-1, and returns findings with levels plus the paths it
 * accepted. GameSetup.Import then makes a junction to the disc and copies the update, EBOOT and
 * libsre into the game folder, after which GameFiles' properties resolve the title id, update
 * folder and executable from that layout. Cpu reads Windows' AVX/AVX2 feature flags and the
 * processor name, while Prereqs.Detect looks for Git Bash, Python, the C++ build tools, the
 * Windows SDK, CMake, Ninja and clang-cl, and SetToolEnv and ChildPath pass what Detect found to a
 * child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace Infamous2Launcher {
  // -------- your game files: find what you chose, check that it is what the build supports --------
  internal class GameFiles {
    /// <summary>
    /// Base folder; every other path here is built from it, and Identity strips it back out of its
    /// report.
    /// </summary>
    public readonly string Root;
    public GameFiles(string root) { Root = root; }
    public string Game    { get { return Path.Combine(Root, "game"); } }            // your own copy
    /// <summary>
    /// The disc tree is expected at game\disc\PS3_GAME; Import makes that path a junction to the
    /// chosen disc folder.
    /// </summary>
    public string DiscGame{ get { return Path.Combine(Game, @"disc\PS3_GAME"); } }
    // The game's own ID (PARAM.SFO TITLE_ID on the disc): BCUS98125 for North America,
    // BCES01143 / BCES01144 for Europe / UK. The update folder's name under
    // game\hdd0\game\ follows it.
    public string TitleId {
      get {
        try {
          string id;
          // PARAM.SFO is parsed on every read, so UpdateDir, TargetEboot and Present follow a disc
          // change at once. A missing file, a parse failure or a missing TITLE_ID key all fall
          // back to the North American id.
          return ParseSfo(Path.Combine(DiscGame, "PARAM.SFO")).TryGetValue("TITLE_ID", out id) ? id
                                                                                               : "BCUS98125";
        } catch { return "BCUS98125"; }
      }
    }
    private static Dictionary<string,string> ParseSfo(string p) { return Ps3Files.ParseSfo(p); }
    /// <summary>
    /// Because it depends on TitleId, a European disc puts the update at game\hdd0\game\BCES01143
    /// (or BCES01144) instead.
    /// </summary>
    public string UpdateDir { get { return Path.Combine(Game, @"hdd0\game\" + TitleId); } }
    public string LibsrePath{ get { return Path.Combine(Game, @"firmware\libsre.prx"); } }
    // the update's executable (from its USRDIR), else the disc's
    public string TargetEboot {
      get {
        // The update folder is tried first; when it is absent or FindEboot finds nothing there,
        // the disc's USRDIR is searched, and null comes back only if both fail.
        string e = Directory.Exists(UpdateDir) ? Ps3Files.FindEboot(Path.Combine(UpdateDir, "USRDIR")) : null;
        return e ?? Ps3Files.FindEboot(Path.Combine(DiscGame, "USRDIR"));
      }
    }
    public bool Present {
      get {
        // libsre counts as present either as the copied libsre.prx or as an existing
        // generated\prx\libsre.linked.bin, so a later run can go on without the firmware file.
        return File.Exists(Path.Combine(DiscGame, "PARAM.SFO")) && TargetEboot != null
            && (File.Exists(LibsrePath) || File.Exists(Path.Combine(Root, @"generated\prx\libsre.linked.bin")));
      }
    }
    // What the check ran on: which files, at what size and date.
    public string Identity() {
      // The root is lower-cased and given exactly one trailing backslash; Replace is
      // case-sensitive, so the prefix drops out only where Util.Identity's text spells it in that
      // same form.
      string root = Path.GetFullPath(Root).TrimEnd('\\').ToLowerInvariant() + "\\";
      // One line per file, in a fixed order: disc PARAM.SFO, update PARAM.SFO, target EBOOT,
      // libsre.
      return string.Join("\n", new[] {
        Util.Identity(Path.Combine(DiscGame, "PARAM.SFO")),
        Util.Identity(Path.Combine(UpdateDir, "PARAM.SFO")),
        Util.Identity(TargetEboot),
        Util.Identity(LibsrePath),
      }.Select(x => x.Replace(root, "")));
    }
    // report of what each chosen path holds; fills discGame/ebootPath/libsrePath with the
    // checked versions so the build gets exactly these files
    public static List<Finding> Check(string disc, string update, string eboot, string libsre,
                                      out string discGame, out string ebootPath, out string libsrePath) {
      // The checks below use level 0 for a pass, 1 for a caution (or for an unknown edition or
      // EBOOT when Ps3Files.AllowUnknown is set) and 2 for missing, wrong or unreadable input. The
      // out paths start as null and are copied from the locals ending in 0 only at the end. Disc
      // and EBOOT are recorded once their folder or ELF kind checks out, even if a level-2 finding
      // about edition, encryption or hash was added, so callers must read the levels as well.
      var findings = new List<Finding>();
      string discGame0 = null, ebootPath0 = null, libsrePath0 = null;
      discGame = ebootPath = libsrePath = null;

      // the disc's PS3_GAME
      if (string.IsNullOrEmpty(disc)) {
        findings.Add(new Finding(2, "Disc folder: not chosen."));
      } else {
        // The user may pick either the disc root or its PS3_GAME folder: when disc\PS3_GAME exists
        // it is used, otherwise disc itself is taken as PS3_GAME.
        string dg = Directory.Exists(Path.Combine(disc, "PS3_GAME")) ? Path.Combine(disc, "PS3_GAME") : disc;
        string paramSfo = Path.Combine(dg, "PARAM.SFO");
        if (!File.Exists(paramSfo)) {
          findings.Add(new Finding(2, "Disc folder: no PS3_GAME\\PARAM.SFO under " + disc));
        } else {
          try {
            var sfo = Ps3Files.ParseSfo(paramSfo);
            string title;
            sfo.TryGetValue("TITLE_ID", out title);
            // Three outcomes: the North American id passes, an id accepted by Ps3Files.IsBeta
            // passes with a beta note, and any other edition is a caution or an error depending on
            // AllowUnknown.
            if (title == "BCUS98125")
              findings.Add(new Finding(0, "Disc: inFamous 2, BCUS98125 (North America)."));
            else if (Ps3Files.IsBeta(title))
              findings.Add(new Finding(0, "Disc: inFamous 2, " + title + " (" + Ps3Files.BetaEditions[title]
                      + ") -- BETA: European support is new. If anything goes wrong, press "
                      + "Report a problem and send the .zip it saves."));
            else
              findings.Add(new Finding(Ps3Files.AllowUnknown ? 1 : 2, "Disc: this is " + Ps3Files.EditionOf(title) + ". "
                      + Ps3Files.Support));
            if (!Directory.Exists(Path.Combine(dg, "USRDIR")))
              findings.Add(new Finding(2, "Disc: PS3_GAME has no USRDIR folder."));
            else {
              // The disc is accepted once USRDIR exists, before the encryption test, so an
              // encrypted disc still yields a discGame together with its level-2 finding.
              discGame0 = dg;
              if (Ps3Files.DiscDataEncrypted(dg))
                findings.Add(new Finding(2, "Disc: " + Ps3Files.EncryptedDiscHelp.Replace("\r\n\r\n", " ")));
            }
          } catch (Exception ex) { findings.Add(new Finding(2, "Disc: PARAM.SFO unreadable (" + ex.Message + ").")); }
        }
      }

      // the update's PARAM.SFO + EBOOT + resource files
      string updateEboot = null;
      if (string.IsNullOrEmpty(update)) {
        findings.Add(new Finding(2, "Update 1.04 folder: not chosen (this port runs update 1.04)."));
      } else {
        string paramSfo = Path.Combine(update, "PARAM.SFO");
        if (!File.Exists(paramSfo)) {
          findings.Add(new Finding(2, "Update folder: no PARAM.SFO in " + update
                  + " (choose the update's folder, named after the disc's title id -- BCUS98125, BCES01143, ... -- that holds PARAM.SFO and USRDIR)."));
        } else {
          try {
            var sfo = Ps3Files.ParseSfo(paramSfo);
            string appVer;
            sfo.TryGetValue("APP_VER", out appVer);
            // Exact string comparison: APP_VER must read 01.04, so 01.03 or 01.05 both give a
            // level-2 finding, and a missing key prints as an empty version since concatenating
            // null adds nothing.
            if (appVer == "01.04")
              findings.Add(new Finding(0, "Update: APP_VER 01.04."));
            else
              findings.Add(new Finding(2, "Update: APP_VER " + appVer
                      + " -- the port needs update 1.04 (install every update up to 1.04)."));
            string sfoTitle;
            sfo.TryGetValue("TITLE_ID", out sfoTitle);
            // The patch and language-file completeness test runs only for a BCUS98125 update;
            // other titles get no finding about their update data.
            if (sfoTitle == "BCUS98125") {
              var missing = Ps3Files.MissingUpdateParts(update);
              if (missing.Count == 0)
                findings.Add(new Finding(0, "Update data: patch1, patch3, patch4 and the language texts are there."));
              else
                findings.Add(new Finding(2, "Update data incomplete (missing " + string.Join(", ", missing.ToArray())
                        + "): " + Ps3Files.IncompleteUpdateHelp));
            }
          } catch (Exception ex) { findings.Add(new Finding(2, "Update: PARAM.SFO unreadable (" + ex.Message + ").")); }
          // Outside the try, so USRDIR is still looked for when PARAM.SFO could not be parsed;
          // updateEboot stays null when there is no USRDIR or FindEboot finds nothing.
          if (!Directory.Exists(Path.Combine(update, "USRDIR"))) findings.Add(new Finding(2, "Update folder has no USRDIR."));
          else updateEboot = Ps3Files.FindEboot(Path.Combine(update, "USRDIR"));
        }
      }

      // An EBOOT the user chose explicitly wins over the one found in the update's USRDIR.
      string chosenEboot = !string.IsNullOrEmpty(eboot) ? eboot : updateEboot;
      if (chosenEboot == null) findings.Add(new Finding(2, "Decrypted EBOOT.elf: not found in the update's USRDIR -- choose the EBOOT.elf you decrypted with RPCS3."));
      else if (!File.Exists(chosenEboot)) findings.Add(new Finding(2, "Decrypted EBOOT.elf: " + chosenEboot + " does not exist."));
      else {
        // ElfKind returns "ok" for an acceptable file; any other value means kind holds the
        // description shown in the finding.
        string kind; string ek = Ps3Files.ElfKind(chosenEboot, out kind);
        if (ek != "ok") findings.Add(new Finding(2, "EBOOT: " + kind + "."));
        else {
          // size feeds the displayed byte count and the disc-size warning below; for example
          // 10605256 prints as 10,605,256 with the invariant culture's N0 format.
          string sha = Util.Sha1File(chosenEboot); var size = new FileInfo(chosenEboot).Length;
          string discTitle = null;
          // The disc's title is read again only to decide how an unknown hash is judged; if the
          // disc was not accepted or its SFO fails to parse, discTitle stays null.
          try { if (discGame0 != null) Ps3Files.ParseSfo(Path.Combine(discGame0, "PARAM.SFO")).TryGetValue("TITLE_ID", out discTitle); } catch { }
          string known;
          // A known hash is judged by its entry: the US update's SHA-1 passes, an entry whose name
          // contains "beta" passes, and any other known entry is a disc EBOOT, rejected with the
          // exact path to decrypt instead. An unknown hash is a caution when the disc is a beta
          // edition, and otherwise follows AllowUnknown.
          if (Ps3Files.KnownEboots.TryGetValue(sha, out known)) {
            if (sha == Ps3Files.UsUpdateSha1)
              findings.Add(new Finding(0, "EBOOT: " + known + " (SHA-1 matches)."));
            else if (known.Contains("beta"))
              findings.Add(new Finding(0, "EBOOT: " + known + " (SHA-1 matches); the build finds its "
                                          + "addresses by pattern and logs what it found."));
            else findings.Add(new Finding(2, "EBOOT: this is the " + known + ", decrypted from the DISC's EBOOT.BIN -- even with update 1.04 installed, the port "
                                             + "needs the UPDATE's EBOOT. In RPCS3: Utilities > Decrypt PS3 Binaries, and pick "
                                             + (!string.IsNullOrEmpty(update) ? Path.Combine(update, @"USRDIR\EBOOT.BIN") : @"dev_hdd0\game\BCUS98125\USRDIR\EBOOT.BIN")
                                             + " (the update's, not the disc's PS3_GAME\\USRDIR\\EBOOT.BIN); it writes EBOOT.elf next to it. Choose that one here."));
          }
          else if (Ps3Files.IsBeta(discTitle))
            findings.Add(new Finding(1, "EBOOT: SHA-1 " + sha.Substring(0, 12) + "... (" + size.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                + " bytes) is not one this launcher knows: step 2 (check) tests whether the game's structure "
                + "resolves in it, and stops if it does not (beta)."));
          else
            findings.Add(new Finding(Ps3Files.AllowUnknown ? 1 : 2, "EBOOT: SHA-1 " + sha.Substring(0, 12)
                + "... is not the BCUS98125 update 1.04 EBOOT (another edition, or a damaged or "
                + "wrongly decrypted dump): the build's title hooks would not match it. " + Ps3Files.Support));
          // Only a caution: a dump with this exact size whose SHA-1 differs from the listed one
          // gets a hint that it may be the disc's EBOOT rather than the update's.
          if (size == 10159776 && sha != "f1c20717d6532dfb27e292a5db6cdf5a3218760b")
            findings.Add(new Finding(1, "EBOOT: it is exactly the size of the US disc EBOOT (1.00), not of update 1.04 "
                + "(10,605,256 bytes): if you meant the update's, decrypt the EBOOT.BIN of the update folder's "
                + "USRDIR (step 2 says which layout its code has)."));
          // Recorded whenever the ELF kind is ok, whatever the hash findings said.
          ebootPath0 = chosenEboot;
        }
      }

      // libsre.prx (decrypted copy of the game's libsre.sprx)
      string lp = libsre;
      // A folder may be given instead of the file: it is treated as a dumped firmware root and
      // resolved to dev_flash\sys\external\libsre.prx. When only the encrypted .sprx is there, or
      // neither file, lp becomes null after an error finding so the file checks below are skipped.
      if (!string.IsNullOrEmpty(lp) && Directory.Exists(lp)) {
        string inner = Path.Combine(lp, @"dev_flash\sys\external\libsre.prx");
        string enc = Path.Combine(lp, @"dev_flash\sys\external\libsre.sprx");
        if (File.Exists(inner)) lp = inner;
        else if (File.Exists(enc)) { findings.Add(new Finding(2, "libsre: " + lp + " has only the encrypted libsre.sprx -- decrypt it in RPCS3 (Utilities > Decrypt PS3 Binaries) first.")); lp = null; }
        else { findings.Add(new Finding(2, "libsre: no dev_flash\\sys\\external\\libsre.prx under " + lp + ".")); lp = null; }
      }
      // A null libsre reaches none of these checks and adds no finding, leaving libsrePath null;
      // an empty string reports "not chosen".
      if (lp != null) {
        if (string.IsNullOrEmpty(lp)) findings.Add(new Finding(2, "Decrypted libsre.prx: not chosen."));
        else if (!File.Exists(lp)) findings.Add(new Finding(2, "libsre: " + lp + " does not exist."));
        else {
          string lt;
          if (!Ps3Files.IsLibsre(lp, out lt)) findings.Add(new Finding(2, "libsre: " + lt + "."));
          else {
            string sha = Util.Sha1File(lp);
            // An unlisted hash is still accepted when LibsreModulesMatch reports the SPURS modules
            // equal; only then, or on a known hash, is libsrePath set.
            if (Ps3Files.KnownLibsre.ContainsKey(sha)) {
              findings.Add(new Finding(0, "libsre.prx: decrypted, the known version."));
              libsrePath0 = lp;
            } else if (Ps3Files.LibsreModulesMatch(lp)) {
              findings.Add(new Finding(0, "libsre.prx: decrypted, from another firmware than the tested 4.92; its SPURS modules match (fine)."));
              libsrePath0 = lp;
            } else findings.Add(new Finding(2, "libsre: " + Ps3Files.OldLibsreHelp));
          }
        }
      }

      // Assigned last, so the caller sees only the values that reached the accepting branches
      // above.
      discGame = discGame0; ebootPath = ebootPath0; libsrePath = libsrePath0;
      return findings;
    }

    /// <summary>
    /// One check result: Level as set in Check (0, 1 or 2), Text the sentence for the user.
    /// </summary>
    public class Finding {
      public int Level; public string Text;
      public Finding(int l, string t) { Level = l; Text = t; }
    }
  }

  // -------- setting up game\: the disc linked, the update, the EBOOT and libsre copied --------
  internal static class GameSetup {
    // discGame, eboot and libsre as GameFiles.Check accepted them; libsre null keeps the one lifted earlier
    public static void Import(GameFiles files, State state, string discGame, string updDir, string eboot, string libsre) {
      // cmd.exe is taken from the system folder by full path; rmdir and mklink are cmd built-ins,
      // not programs, so they are run through it.
      string cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe"), o;
      string link = files.DiscGame;
      // When the chosen disc already is the junction's path, the link is left as it is.
      if (!SamePath(discGame, link)) {
        Directory.CreateDirectory(Path.GetDirectoryName(link));
        // An earlier setup's junction is removed as a link: rmdir never deletes what it points to,
        // and it refuses a real folder that still holds files.
        if (Directory.Exists(link) && Util.Run(cmd, "/c rmdir \"" + link + "\"", out o) != 0)
          throw new IOException("could not remove the earlier link " + link + ": " + o.Trim());
        // A directory junction (/J) points at the full path of the disc folder, so the game sees
        // game\disc\PS3_GAME without a copy of the disc data.
        if (Util.Run(cmd, "/c mklink /J \"" + link + "\" \"" + Path.GetFullPath(discGame) + "\"", out o) != 0)
          throw new IOException("could not link " + link + " to " + discGame + ": " + o.Trim());
      }
      // The title id, and so the update's folder name, is read from the disc just linked.
      string upd = files.UpdateDir;
      // The whole existing update folder is deleted before the copy, so no file of an earlier
      // update remains; this is skipped when the chosen folder already is that folder, since
      // deleting it would remove the source.
      if (!SamePath(updDir, upd)) {
        if (Directory.Exists(upd)) Directory.Delete(upd, true);
        CopyDir(updDir, upd);
      }
      // The EBOOT always lands as USRDIR\EBOOT.elf in the installed update; this runs after the
      // update copy, so an EBOOT.elf that came with the copied folder is overwritten by the
      // checked file.
      string target = Path.Combine(upd, @"USRDIR\EBOOT.elf");
      if (eboot != null && !SamePath(eboot, target)) File.Copy(eboot, target, true);
      if (libsre != null && !SamePath(libsre, files.LibsrePath)) {
        Directory.CreateDirectory(Path.GetDirectoryName(files.LibsrePath));
        File.Copy(libsre, files.LibsrePath, true);
      }
      // Recorded only after every step above succeeded; a failed link, copy or delete throws and
      // leaves the previous value.
      state.Set("files.disc", discGame);
    }
    /// <summary>
    /// Full paths compared without trailing backslashes and ignoring case, so C:\G\game\ and
    /// c:\g\GAME count as the same.
    /// </summary>
    static bool SamePath(string a, string b) {
      return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Recursive, depth-first copy that overwrites files; it never removes files at the
    /// destination, which is why Import deletes the update folder first.
    /// </summary>
    static void CopyDir(string from, string to) {
      Directory.CreateDirectory(to);
      foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
      foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }
  }

  // -------- this computer's processor --------
  // The build's code needs AVX2. Windows' own "is this feature present" answer is the one that matters.
  internal static class Cpu {
    [DllImport("kernel32.dll")] private static extern bool IsProcessorFeaturePresent(uint feature);
    private const uint PF_AVX = 39, PF_AVX2 = 40;
    // the lifted SPU code's own marker: in a log it means the code in this build cannot run
    // on this processor
    public const string FatalMarker = "[spu] FATAL: this build's lifted SPU code was compiled for";
    /// <summary>
    /// Any failure of the call counts as not present. A processor reporting neither flag therefore
    /// shows as "unknown" in Avx2Text rather than as a known lack: only AVX present with AVX2
    /// absent makes KnownNoAvx2 true.
    /// </summary>
    private static bool Pf(uint f) { try { return IsProcessorFeaturePresent(f); } catch { return false; } }
    // true only when Windows itself reports AVX without AVX2 (the combination that cannot run this build)
    public static bool KnownNoAvx2 { get { return Pf(PF_AVX) && !Pf(PF_AVX2); } }
    // "yes" / "NO" / "unknown"
    public static string Avx2Text { get { return Pf(PF_AVX2) ? "yes" : (KnownNoAvx2 ? "NO (the game cannot run)" : "unknown (Windows does not say)"); } }
    // the CentralProcessor marketing name ("this processor" if the registry does not say)
    public static string Name {
      get {
        try {
          // The first CentralProcessor key (0) is read; a missing key, a missing or empty value,
          // or any registry error gives the fallback text.
          using (var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) {
            var n = k != null ? k.GetValue("ProcessorNameString") as string : null;
            if (!string.IsNullOrEmpty(n)) return n.Trim();
          }
        } catch { }
        return "this processor";
      }
    }
    // the honest sentence for a window or a report, built around THIS machine's name
    public static string Help {
      // Built on each read, so it names the processor Name reports at that moment; paragraphs are
      // separated by blank CRLF lines.
      get { return "Your processor (" + Name + ") does not have AVX2, and the game needs it.\r\n\r\n"
               + "AVX2 is in every Intel Core / Xeon from Haswell on (4th-generation Core, Xeon E5 v3, 2013 and later) and in every AMD "
               + "Ryzen. Older processors, such as 2nd/3rd-generation Core (Sandy Bridge, Ivy Bridge) and Xeon E5 v1/v2, cannot run this "
               + "build: the game stops right away, before the first picture.\r\n\r\nThis is not something wrong with your files or the "
               + "build; there is no build for older processors at the moment."; }
    }
  }

  // -------- prerequisites (this machine) --------
  internal class Prereq {
    /// <summary>
    /// One detected requirement. Id is the key that --pretend-missing, FoundFile and ChildPath
    /// match on; Ok means usable, and Outdated means found but too old, which makes WingetCommand
    /// add --force.
    /// </summary>
    public string Id, Name, Why;
    public string WingetId, WingetArgs;   // for the install button: id@winget; WingetArgs appended verbatim (VS's --override ...)
    public string Found, Note;            // a path the detector found (may be shown in full), and a human note
    public string Url;                    // a direct download page
    public bool Ok, Outdated;
  }

  internal static class Prereqs {
    // the oldest clang-cl major version the build accepts
    public const int MinClangMajor = 19;

    /// <summary>
    /// Every lookup uses the one PATH string FreshPath returns at the start. Order matters: the
    /// Visual Studio step sets vsInst, which the CMake and Ninja steps use as their last fallback.
    /// Each prerequisite is appended once, in a fixed order, even when not found.
    /// </summary>
    public static List<Prereq> Detect(Options o) {
      string p = Util.FreshPath();
      var list = new List<Prereq>();
      string found;

      var git = new Prereq { Id = "git", Name = "Git for Windows (with Git Bash)",
                             Why = "fetches the toolkit, runs the lift scripts",
                             WingetId = "Git.Git", Url = "https://git-scm.com/download/win" };
      string gitBash = FindGitBash(p);
      if (gitBash != null) { git.Ok = true; git.Found = gitBash; }
      else git.Note = "Git Bash not found: install Git for Windows, or put its cmd folder on PATH, " +
                      "or set IF2_BASH to its bin\\bash.exe.";
      list.Add(git);

      var py = new Prereq { Id = "python", Name = "Python 3.10 or newer", Why = "runs the recompiler (ps3recomp)",
                            WingetId = "Python.Python.3.12", Url = "https://www.python.org/downloads/windows/" };
      // Candidates are tried in order (py with -3, then python, then python3) and the first
      // printing 3.10 or higher wins. Version compares numerically, so 3.9 is below 3.10 while
      // 3.12 passes. A failing or short run is skipped, and a too-old one leaves a Note that a
      // later candidate may overwrite.
      foreach (var cand in new[] { new[] { "py", "-3" }, new[] { "python", "" }, new[] { "python3", "" } }) {
        string exe = Util.FindOnPath(cand[0] + ".exe", p);
        if (exe == null) continue;
        string output;
        // Trim drops the leading space when the candidate has no extra argument; the child prints
        // its executable on one line and major.minor on the next, e.g. C:\Python312\python.exe and
        // 3.12, giving Found "C:\Python312\python.exe (3.12)".
        if (Util.Run(exe, (cand[1] + " -c \"import sys;print(sys.executable);print('%d.%d'%sys.version_info[:2])\"").Trim(), out output, 15000) != 0) continue;
        string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2) continue;
        Version v;
        if (Version.TryParse(lines[1].Trim(), out v) && v >= new Version(3, 10)) {
          py.Ok = true; py.Found = lines[0].Trim() + " (" + v + ")"; break;
        }
        py.Note = "found Python " + lines[1].Trim() + "; 3.10 or newer is needed";
      }
      list.Add(py);

      // vswhere: finds the install with the C++ tools; its folder may also hold a bundled CMake and Ninja
      var vs = new Prereq { Id = "vs", Name = "Visual Studio 2022 Build Tools (C++)", Why = "the C++ libraries and linker",
                            WingetId = "Microsoft.VisualStudio.2022.BuildTools", Url = "https://visualstudio.microsoft.com/visual-cpp-build-tools/",
                            WingetArgs = "--override \"--wait --passive --add Microsoft.VisualStudio.Workload.VCTools --includeRecommended\"" };
      string vswhere = Path.Combine(Util.Pf86, @"Microsoft Visual Studio\Installer\vswhere.exe");
      string vsInst = null;
      // vswhere asks for the newest install that has the x86/x64 C++ tools, and only the first
      // line of its output is used. When vswhere exists but returns nothing, the install lacks
      // those tools; when vswhere itself is missing, no note is set.
      if (File.Exists(vswhere) &&
          Util.Run(vswhere, "-latest -products * -requires Microsoft.VisualStudio.Component.VC.Tools.x86.x64 -property installationPath", out found, 20000) == 0 &&
          found.Trim().Length > 0) {
        vsInst = found.Trim().Split(new[] { '\n' })[0].Trim();
        vs.Ok = true; vs.Found = vsInst;
      } else if (File.Exists(vswhere)) {
        vs.Note = "Visual Studio is installed without the C++ tools: open Visual Studio Installer, Modify, and add \"Desktop development with C++\".";
      }
      list.Add(vs);

      var sdk = new Prereq { Id = "sdk", Name = "Windows SDK 10.0.22621 or newer", Why = "the Direct3D 12 headers",
                             WingetId = "Microsoft.WindowsSDK.10.0.26100", Url = "https://developer.microsoft.com/windows/downloads/windows-sdk/" };
      string ver;
      // kit is the d3d12.h path of the highest-versioned SDK and ver its folder name; Found shows
      // the Include\<ver> folder two levels above the header.
      string kit = NewestSdkD3d12(out ver);
      if (kit == null) {
        sdk.Note = "Windows SDK not found: the build needs its Direct3D 12 headers and its libraries (kernel32.lib, ...). Install it here, or in Visual Studio Installer: Modify, Individual components, \"Windows 11 SDK\".";
      } else if (!File.Exists(SdkKernel32(kit, ver))) {
        // a kit can be PARTLY removed: Include\ left behind with no Lib folder maps as "found", then breaks CMake with a path to nothing
        sdk.Found = Path.GetDirectoryName(Path.GetDirectoryName(kit)) + " (" + ver + ")";
        sdk.Outdated = true;
        sdk.Note = "found Windows SDK " + ver + " without its x64 libraries (Lib\\" + ver + "\\um\\x64\\kernel32.lib is missing): install the SDK again";
      } else {
        string hdr = "";
        // A header that cannot be read leaves hdr empty, which SdkD3d12HeaderOk treats as passing.
        try { hdr = File.ReadAllText(kit); } catch {}
        sdk.Found = Path.GetDirectoryName(Path.GetDirectoryName(kit)) + " (" + ver + ")";
        if (SdkD3d12HeaderOk(hdr)) sdk.Ok = true;
        else {
          sdk.Outdated = true;
          sdk.Note = "found Windows SDK " + ver + "; its Direct3D 12 header is too old for the game's renderer " +
                     "(10.0.22621 or newer is needed). Install the newer SDK here (it can stay next to the old one; the build uses the newest).";
        }
      }
      list.Add(sdk);

      var cmake = new Prereq { Id = "cmake", Name = "CMake 3.20 or newer", Why = "configures the build",
                               WingetId = "Kitware.CMake", Url = "https://cmake.org/download/" };
      // Lookup order: PATH, the default Program Files install, then the CMake bundled with Visual
      // Studio.
      cmake.Found = Util.FindOnPath("cmake.exe", p);
      // a fresh install's PATH change is not inherited by this (already running) launcher: the
      // well-known spot covers that gap
      if (cmake.Found == null && File.Exists(Path.Combine(Util.Pf, @"CMake\bin\cmake.exe")))
        cmake.Found = Path.Combine(Util.Pf, @"CMake\bin\cmake.exe");
      if (cmake.Found == null && vsInst != null) {
        string bundled = Path.Combine(vsInst, @"Common7\IDE\CommonExtensions\Microsoft\CMake\CMake\bin\cmake.exe");
        if (File.Exists(bundled)) cmake.Found = bundled;
      }
      cmake.Ok = cmake.Found != null;
      list.Add(cmake);

      var ninja = new Prereq { Id = "ninja", Name = "Ninja", Why = "runs the compiler on every core",
                               WingetId = "Ninja-build.Ninja", Url = "https://github.com/ninja-build/ninja/releases/latest" };
      // Lookup order: PATH, the WinGet Links folder under local app data, then Visual Studio's
      // bundled Ninja.
      ninja.Found = Util.FindOnPath("ninja.exe", p);
      if (ninja.Found == null) {
        string link = Path.Combine(Util.LocalAppData, @"Microsoft\WinGet\Links\ninja.exe");
        if (File.Exists(link)) ninja.Found = link;
      }
      if (ninja.Found == null && vsInst != null) {
        string bundled = Path.Combine(vsInst, @"Common7\IDE\CommonExtensions\Microsoft\CMake\Ninja\ninja.exe");
        if (File.Exists(bundled)) ninja.Found = bundled;
      }
      ninja.Ok = ninja.Found != null;
      list.Add(ninja);

      var llvm = new Prereq { Id = "llvm", Name = "LLVM 19 or newer (clang-cl)", Why = "the compiler",
                              WingetId = "LLVM.LLVM", Url = "https://github.com/llvm/llvm-project/releases/latest" };
      string clang = FindClangCl(p);
      if (clang != null) {
        // When the version cannot be read, cv is null and the tool is accepted without one.
        // Example: "clang version 18.1.8" gives 18.1.8, below MinClangMajor 19, so it is marked
        // Outdated rather than missing.
        Version cv = ClangVersion(clang);
        if (cv != null && cv.Major < MinClangMajor) {
          llvm.Outdated = true; llvm.Found = clang + " (" + cv + ")";
          llvm.Note = "found LLVM " + cv + "; " + MinClangMajor + " or newer is needed (older clang-cl cannot compile the game's AVX2 / AVX-512 code)";
        } else { llvm.Ok = true; llvm.Found = clang + (cv != null ? " (" + cv + ")" : ""); }
      } else llvm.Note = "clang-cl not found: install LLVM, or put its bin folder on PATH, or set IF2_CLANG_CL to its clang-cl.exe.";
      list.Add(llvm);

      // --pretend-missing: show the chosen prerequisites as not installed
      foreach (var it in list) if (o.PretendMissing.Contains(it.Id)) {
        // Applied after detection, by Id, so it overrides whatever was found; clearing Found also
        // makes FoundFile and ChildPath ignore that tool.
        it.Ok = false; it.Found = null; it.Note = "(shown as missing: --pretend-missing)";
      }
      return list;
    }

    // IF2_BASH / IF2_CLANG_CL: a path given in the environment always wins (setup order,
    // CI runners, a tool missing from PATH), for both the check and the build run
    private static string EnvFile(string name) {
      // Surrounding spaces and quotes are stripped, so a quoted path works; a value naming no
      // existing file, or an invalid path, returns null and the normal search goes on.
      string v = Environment.GetEnvironmentVariable(name);
      if (string.IsNullOrEmpty(v)) return null;
      v = v.Trim().Trim('"');
      try { return File.Exists(v) ? Path.GetFullPath(v) : null; } catch { return null; }
    }
    public static string FindGitBash(string path) {
      string e;
      if ((e = EnvFile("IF2_BASH")) != null) return e;
      // never System32\bash.exe (the inbox WSL launcher: no Windows LLVM inside its Linux)
      string[] roots = { Path.Combine(Util.Pf, @"Git\bin\bash.exe"),
                         Path.Combine(Util.Pf86, @"Git\bin\bash.exe") };
      // The two default Git for Windows install spots come first, then git.exe on PATH.
      foreach (var r in roots) if (File.Exists(r)) return r;
      string gitExe = Util.FindOnPath("git.exe", path);
      if (gitExe != null) {
        string dir = Path.GetDirectoryName(gitExe);
        // Walks from git.exe's folder up at most three levels; a level counts only if it holds
        // both bin\bash.exe and usr\bin\sh.exe. Example: C:\Git\cmd\git.exe checks C:\Git\cmd,
        // then C:\Git, where C:\Git\bin\bash.exe is returned.
        for (int up = 0; up < 3 && dir != null; up++, dir = Path.GetDirectoryName(dir)) {
          string bash = Path.Combine(dir, @"bin\bash.exe");
          if (File.Exists(bash) && File.Exists(Path.Combine(dir, @"usr\bin\sh.exe"))) return bash;
        }
      }
      return null;
    }
    public static string FindClangCl(string path) {
      string e;
      if ((e = EnvFile("IF2_CLANG_CL")) != null) return e;
      // Lookup order: IF2_CLANG_CL, the default LLVM install under Program Files, then PATH.
      string c = Path.Combine(Util.Pf, @"LLVM\bin\clang-cl.exe");
      if (File.Exists(c)) return c;
      return Util.FindOnPath("clang-cl.exe", path);
    }
    // a tool's path as the check found it, without a version suffix: SetToolEnv gives a child
    // job IF2_BASH / IF2_CLANG_CL, and ChildPath puts the found tools' directories at the
    // FRONT of PATH, so the build reads exactly what the check read.
    private static string FoundFile(List<Prereq> list, string id) {
      // Only the first Ok entry with that Id and a Found value counts; an outdated or missing tool
      // gives null.
      foreach (var it in list) if (it.Id == id && it.Ok && it.Found != null) {
        string path = it.Found;
        // A trailing " (...)" is cut off. That removes the " (19.1.5)" that Detect appends to
        // llvm's Found, and keeps a folder such as "Program Files (x86)".
        int sep = path.EndsWith(")") ? path.LastIndexOf(" (", StringComparison.Ordinal) : -1;     // llvm's Found carries a version suffix
        return sep > 0 ? path.Substring(0, sep) : path;
      }
      return null;
    }
    /// <summary>
    /// Sets the variables only for tools FoundFile returns; otherwise the child keeps whatever
    /// value it inherits from this process's environment.
    /// </summary>
    public static void SetToolEnv(ProcessStartInfo psi, List<Prereq> list) {
      string bash = FoundFile(list, "git"), clang = FoundFile(list, "llvm");
      if (bash != null) psi.EnvironmentVariables["IF2_BASH"] = bash;
      if (clang != null) psi.EnvironmentVariables["IF2_CLANG_CL"] = clang;
    }
    public static string ChildPath(List<Prereq> list) {
      var dirs = new List<string>();
      foreach (var it in list)
        if (it.Ok && it.Found != null) {
          string path = it.Found;
          int sep = path.EndsWith(")") ? path.LastIndexOf(" (", StringComparison.Ordinal) : -1;
          if (sep > 0) path = path.Substring(0, sep);
          // CMake, Ninja and Python contribute their executable's folder; Git contributes the cmd
          // folder beside the bin folder its bash.exe sits in, e.g. C:\Program
          // Files\Git\bin\bash.exe gives C:\Program Files\Git\cmd. The vs, sdk and llvm entries
          // add nothing here.
          if (it.Id == "cmake" || it.Id == "ninja" || it.Id == "python") dirs.Add(Path.GetDirectoryName(path));
          if (it.Id == "git") dirs.Add(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(path)), "cmd"));
        }
      // The fresh PATH comes last, so the found tools are searched first; Distinct keeps the first
      // of any entries equal ignoring case, and empty entries are dropped.
      dirs.Add(Util.FreshPath());
      return string.Join(";", dirs.Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    public static string WingetExe() {
      // The per-user app execution alias is tried first, then winget.exe on a fresh PATH; null if
      // neither exists.
      string link = Path.Combine(Util.LocalAppData, @"Microsoft\WindowsApps\winget.exe");
      if (File.Exists(link)) return link;
      return Util.FindOnPath("winget.exe", Util.FreshPath());
    }
    public static string WingetCommand(Prereq p) {
      // Example: an outdated LLVM gives "winget install --id LLVM.LLVM --exact --source winget
      // --force"; for the Build Tools the --override argument is appended unchanged.
      return "winget install --id " + p.WingetId + " --exact --source winget" + (p.Outdated ? " --force" : "") +
             (p.WingetArgs != null ? " " + p.WingetArgs : "");
    }

    // d3d12.h path -> Windows Kits\10\Lib\<ver>\um\x64\kernel32.lib next to Include\<ver>\um\*.h
    public static string SdkKernel32(string d3d12h, string version) {
      string kit = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(d3d12h))));
      return Path.Combine(kit, "Lib", version, @"um\x64\kernel32.lib");
    }
    // the Direct3D 12 header declarations the renderer relies on; an older header lacks them
    public static bool SdkD3d12HeaderOk(string h) {
      if (string.IsNullOrEmpty(h)) return true;          // unreadable header: don't second-guess, the file exists
      // All three must be present: the C-style GetCPUDescriptorHandleForHeapStart declaration
      // returning the handle through a RetVal pointer (any whitespace allowed), and the
      // identifiers D3D12_FEATURE_D3D12_OPTIONS13 and D3D12_BLEND_ALPHA_FACTOR.
      return System.Text.RegularExpressions.Regex.IsMatch(
               h, @"GetCPUDescriptorHandleForHeapStart\s*\)\s*\(\s*ID3D12DescriptorHeap\s*\*\s*This\s*,\s*D3D12_CPU_DESCRIPTOR_HANDLE\s*\*\s*RetVal")
             && h.Contains("D3D12_FEATURE_D3D12_OPTIONS13") && h.Contains("D3D12_BLEND_ALPHA_FACTOR");
    }
    private static string NewestSdkD3d12(out string version) {
      version = null;
      var roots = new List<string>();
      try {
        // The installed kits root is read from the 32-bit registry view, ignoring a missing key or
        // value; the default Program Files (x86) location is always searched as well, so the same
        // root may be scanned twice.
        using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                                  .OpenSubKey(@"SOFTWARE\Microsoft\Windows Kits\Installed Roots")) {
          string v = k != null ? k.GetValue("KitsRoot10") as string : null;
          if (!string.IsNullOrEmpty(v)) roots.Add(v);
        }
      } catch {}
      roots.Add(Path.Combine(Util.Pf86, @"Windows Kits\10"));
      Version best = null; string bestPath = null;
      foreach (var r in roots) {
        string inc = Path.Combine(r, "Include");
        if (!Directory.Exists(inc)) continue;
        // Only Include subfolders whose name parses as a Version and that hold um\d3d12.h are
        // candidates; the strictly greatest version wins, so on a tie the first root scanned keeps
        // it. E.g. 10.0.26100.0 beats 10.0.22621.0.
        foreach (var d in Directory.GetDirectories(inc)) {
          Version v; string hdr = Path.Combine(d, @"um\d3d12.h");
          if (Version.TryParse(Path.GetFileName(d), out v) && File.Exists(hdr))
            if (best == null || v > best) { best = v; bestPath = hdr; }
        }
      }
      // Both version and the returned path stay null when no candidate was found.
      if (best != null) version = best.ToString();
      return bestPath;
    }
    public static Version ClangVersion(string clangCl) {
      string o;
      try { if (Util.Run(clangCl, "--version", out o, 15000) != 0) return null; } catch { return null; }
      // Minor is required and patch optional, defaulting to 0; a failed or throwing run gives
      // null, as does output without the pattern.
      var m = Regex.Match(o ?? "", @"clang version (\d+)\.(\d+)(?:\.(\d+))?");
      if (!m.Success) return null;
      return new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                         m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
    }
  }

  /// <summary>
  /// One step's Id, Title, Weight and Marker as passed; params lets callers list the inputs inline,
  /// and with none given Inputs is an empty array.
  /// </summary>
  internal class StepDef {
    public string Id, Title, Marker;
    public int Weight;
    public string[] Inputs;
    public StepDef(string id, string title, int weight, string marker, params string[] inputs) {
      Id = id; Title = title; Weight = weight; Marker = marker; Inputs = inputs;
    }
  }
}
