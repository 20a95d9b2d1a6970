/*
 * Support code for a launcher that checks user-supplied PS3 game files before a build: release
 * constants, command-line parsing, small process and hashing helpers, and file inspectors.
 * Options.Parse turns the argument array into flags and values, including a PretendMissing set and
 * a list of unrecognised arguments. Util supplies lowercase SHA-1 hex, a size-and-timestamp
 * identity token for caching hashes, child-process runs with a timeout, and a PATH rebuilt from
 * the registry. Ps3Files reads raw headers (ELF, PARAM.SFO, archive magic) and walks ELF program
 * headers to hash module ranges. It also holds lookup tables keyed by lowercase SHA-1 hex or title
 * ID and the user-facing help messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Infamous2Launcher
{
    internal static class AppInfo
    {
        public const string Version = "0.1.48";
        public const string Repo = "example-dev/infamous2-recomp";
        public const string ApiLatest = "https://api.github.com/repos/example-dev/infamous2-recomp/releases/latest";
        public const string ReleasesPage = "https://github.com/example-dev/infamous2-recomp/releases";
        /// <summary>
        /// Built from Version, so changing Version also changes the agent string, e.g.
        /// "inFamous2Recomp-launcher/0.1.48".
        /// </summary>
        public static string UserAgent { get { return "inFamous2Recomp-launcher/" + Version; } }
    }
    // ------------------------------------------------------------- options

    internal class Options
    {
        /// <summary>
        /// Value-taking flags stay null when absent, and become "" when the flag is the last
        /// argument and has no inline value.
        /// </summary>
        public string Disc, Update, Eboot, Libsre, DetectOut, ReportOut;
        public string UpdateCheckOut, ApplyUpdate, Updated, UpdateLog;
        public bool WingetDryRun, UpdateFailed, MarkBuilt;
        public string Game;                             // optional preselected install folder
        public bool Prepare, Build, Play, Yes, Help;
        /// <summary>
        /// Only the three action flags make a run headless; Yes and Help alone do not.
        /// </summary>
        public bool IsHeadless { get { return Prepare || Build || Play; } }
        /// <summary>
        /// Case-insensitive, so "Git" and "git" collapse into one entry.
        /// </summary>
        public HashSet<string> PretendMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds each unrecognised argument exactly as typed, including its case and any "=value"
        /// part.
        /// </summary>
        public List<string> Unknown = new List<string>();

        /// <summary>
        /// Single pass over the arguments with case-insensitive flag names. A value comes from
        /// "--flag=value" or from the following argument. Example: {"--Disc=D:\g", "--play"} sets
        /// Disc to "D:\g" and Play to true.
        /// </summary>
        public static Options Parse(string[] a)
        {
            var o = new Options();
            for (int i = 0; i < a.Length; i++)
            {
                string k = a[i];
                string inline = null;
                // The '=' split applies only to "--" arguments. Requiring eq > 2 needs at least
                // one name character, so "--=x" is kept whole and lands in Unknown.
                int eq = k.StartsWith("--") ? k.IndexOf('=') : -1;
                if (eq > 2) { inline = k.Substring(eq + 1); k = k.Substring(0, eq); }
                k = k.ToLowerInvariant();
                // Without an inline value, next advances i so the loop skips the consumed
                // argument, and it yields "" past the end. Boolean flags never call it, so
                // "--play=1" sets Play and drops the "1".
                Func<string> next = delegate { return inline != null ? inline : (++i < a.Length ? a[i] : ""); };
                switch (k)
                {
                    case "--game": o.Game = next(); break;
                    case "--prepare": o.Prepare = true; break;
                    case "--build": o.Build = true; break;
                    case "--play": o.Play = true; break;
                    case "--yes": o.Yes = true; break;
                    case "--help": case "-h": case "/?": o.Help = true; break;
                    case "--disc": o.Disc = next(); break;
                    case "--update": o.Update = next(); break;
                    case "--eboot": o.Eboot = next(); break;
                    case "--libsre": o.Libsre = next(); break;
                    case "--detect-out": o.DetectOut = next(); break;
                    case "--report-out": o.ReportOut = next(); break;
                    case "--update-check-out": o.UpdateCheckOut = next(); break;
                    case "--apply-update": o.ApplyUpdate = next(); break;
                    case "--updated": o.Updated = next(); break;
                    case "--update-log": o.UpdateLog = next(); break;
                    case "--update-failed": o.UpdateFailed = true; break;
                    case "--winget-dry-run": o.WingetDryRun = true; break;
                    case "--mark-built": o.MarkBuilt = true; break;
                    // Takes a comma-separated list, trimming each item and skipping blanks: "a,
                    // ,b" adds "a" and "b".
                    case "--pretend-missing":
                        foreach (string t in next().Split(','))
                            if (t.Trim().Length > 0) o.PretendMissing.Add(t.Trim());
                        break;
                    // i has not moved here, so a[i] is the original argument rather than the
                    // lowercased, split key.
                    default: o.Unknown.Add(a[i]); break;
                }
            }
            // The environment can only switch dry run on, and only with the exact value "1".
            if (Environment.GetEnvironmentVariable("INF2L_WINGET_DRYRUN") == "1") o.WingetDryRun = true;
            return o;
        }

    }

    // ------------------------------------------------------------- utilities

    internal static class Util
    {
        /// <summary>
        /// Streams the file through SHA-1 instead of loading it whole; the result is 40 lowercase
        /// hex characters.
        /// </summary>
        public static string Sha1File(string path)
        {
            using (FileStream fs = File.OpenRead(path))
                using (SHA1 sha = SHA1.Create())
                    return Hex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text, so non-ASCII characters hash by their multi-byte
        /// encoding.
        /// </summary>
        public static string Sha1(string text)
        {
            using (SHA1 sha = SHA1.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Two lowercase digits per byte: {0x0A, 0xFF} gives "0aff". The tables in Ps3Files use the
        /// same form for their keys.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Cheap identity token (path + size + mtime ticks) used to cache hashes across
        /// launcher restarts; missing files map to "missing:" plus the path.</summary> 
        public static string Identity(string path)
        {
            // A null path yields just "missing:", and a missing file yields "missing:" plus its
            // path.
            if (path == null || !File.Exists(path)) return "missing:" + (path ?? "");
            var fi = new FileInfo(path);
            // Lowercasing the full path makes differently cased spellings of one file share a
            // token, while any change in size or write time produces a new one.
            return fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }

        /// <summary>Run a process and capture combined output. Returns exit code, or -1 on launch failure.</summary>
        public static int Run(string exe, string args, out string output, int timeoutMs = 20000, string cwd = null)
        {
            // Stays "" on every failure path: a launch error, an exception or a timeout.
            output = "";
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                if (cwd != null) psi.WorkingDirectory = cwd;
                using (Process p = Process.Start(psi))
                {
                    // Both pipes are drained asynchronously while the timeout runs, so a child
                    // filling either pipe is not left waiting on the other.
                    var err = p.StandardError.ReadToEndAsync();
                    var o = p.StandardOutput.ReadToEndAsync();
                    // On timeout the child is killed and -1 is returned; any partial output is
                    // discarded.
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return -1; }
                    // Stdout comes first, then stderr, not in the order the lines were written.
                    output = o.Result + err.Result;
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        /// <summary>Find a file by walking PATH entries (used for winget and git after a fresh install).</summary>
        public static string FindOnPath(string file, string pathVar)
        {
            // Splits on ';' and treats a null PATH as empty; the first matching directory wins.
            foreach (string dir in (pathVar ?? "").Split(';'))
            {
                if (dir.Trim().Length == 0) continue;
                try
                {
                    // Strips quotes and expands variables. A malformed entry that throws is
                    // skipped by the catch instead of ending the search.
                    string cand = Path.Combine(Environment.ExpandEnvironmentVariables(dir.Trim().Trim('"')), file);
                    if (File.Exists(cand)) return cand;
                }
                catch { }
            }
            return null;
        }

        /// <summary>A PATH that includes the machine (HKLM) and user (HKCU) entries: a process started before a
        /// PATH change (winget's portable Links, a just-installed MSYS2) inherits the old environment and never
        /// sees the new tool, so child installers get the freshly-read registry PATH.</summary>
        public static string FreshPath()
        {
            // GetValue returns the "" default when the value is absent and null when the key is
            // absent; the "?? """ below handles both.
            string machine = (string)Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "Path", "");
            string user = (string)Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Environment", "Path", "");
            // Merge order is machine, then user, then the current process. After expansion,
            // duplicates are compared case-insensitively and only the first spelling is kept.
            var seen = new List<string>();
            foreach (string src in new[] { machine, user, Environment.GetEnvironmentVariable("PATH") })
                foreach (string dir in (src ?? "").Split(';'))
                {
                    string d = Environment.ExpandEnvironmentVariables(dir.Trim());
                    if (d.Length > 0 && !seen.Contains(d, StringComparer.OrdinalIgnoreCase)) seen.Add(d);
                }
            return string.Join(";", seen);
        }

        /// <summary>
        /// Fall back to the usual install folders when the variables are unset.
        /// </summary>
        public static string Pf { get { return Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files"; } }
        public static string Pf86 { get { return Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)"; } }
        public static string LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

        /// <summary>Kill a process tree (taskkill /T), used by the "Stop build" button.</summary>
        public static void KillTree(int pid)
        {
            string o;
            // /T includes child processes and /F forces the kill. The exit code and output are
            // ignored, and the call waits at most 15 s.
            Run(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + pid + " /T /F", out o, 15000);
        }

        /// <summary>
        /// Hours are total hours and minutes are padded only after them. Example: 3903 s gives
        /// "1:05:03" and 90 s gives "1:30".
        /// </summary>
        public static string Elapsed(TimeSpan t)
        {
            return t.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }
    }

    // -------------------------------------------------------- file knowledge

    internal static class Ps3Files
    {
        // Decrypted libsre.prx is shared across patch levels; these are the SPURS task modules the port
        // uses (address, size, SHA-1). The check fails unless all three are found with these hashes.
        private static readonly Tuple<uint, int, string>[] LibsreModules = new[] {
            Tuple.Create((uint)0x00021480, 0x2200, "f41f5ec45be04d84f9d279af5fcfd478542b0240"),
            Tuple.Create((uint)0x00023680, 0x1E40, "dd993498889ae02aa471e3bfaa0623d104b67ff4"),
            Tuple.Create((uint)0x0002A180, 0x3E80, "0b30c7042a95059084c3e460817c7f0a5e68306b")
        };

        /// <summary>
        /// Reads the file as a big-endian 64-bit ELF: e_phoff at 32, e_phentsize at 54 and e_phnum
        /// at 56. For each listed module it finds a PT_LOAD segment whose virtual range contains
        /// the whole module, maps the address to a file offset and compares the SHA-1. Any
        /// exception, such as a truncated file, yields false.
        /// </summary>
        public static bool LibsreModulesMatch(string prx)
        {
            try
            {
                byte[] b = File.ReadAllBytes(prx);
                // Reads eight bytes at o as a big-endian unsigned value.
                Func<int, ulong> be64 = delegate(int o) {
                    ulong v = 0;
                    for (int i = 0; i < 8; i++) v = (v << 8) | b[o + i];
                    return v;
                };
                Func<int, uint> be32 = delegate(int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; };
                int phoff = (int)be64(32);
                int ent = (b[54] << 8) | b[55];
                int cnt = (b[56] << 8) | b[57];
                foreach (var mod in LibsreModules)
                {
                    bool found = false;
                    for (int i = 0; i < cnt && !found; i++)
                    {
                        int p = phoff + i * ent;
                        // ELF64 program-header fields: p_offset at +8, p_vaddr at +16 and p_filesz
                        // at +32.
                        ulong off = be64(p + 8), vaddr = be64(p + 16), fsz = be64(p + 32);
                        // Skips non-PT_LOAD entries and segments that don't fully contain the
                        // module. Example: vaddr 0x20000 with filesz 0x10000 contains 0x21480 to
                        // 0x23680, giving pos = p_offset + 0x1480.
                        if (be32(p) != 1 || mod.Item1 < vaddr || (ulong)mod.Item1 + (uint)mod.Item2 > vaddr + fsz) continue;
                        int pos = (int)(off + (mod.Item1 - vaddr));
                        // A range running past the end of the file fails the check outright.
                        if (pos + mod.Item2 > b.Length) return false;
                        using (SHA1 sha = SHA1.Create())
                            if (BitConverter.ToString(sha.ComputeHash(b, pos, mod.Item2)).Replace("-", "").ToLowerInvariant() != mod.Item3) return false;
                        found = true;
                    }
                    // A module that no loadable segment covers also fails the check.
                    if (!found) return false;
                }
                return true;
            }
            catch { return false; }
        }

        // ------------------------------------------ BCUS98125 (US release) files

        public static readonly string[] UsUpdateParts = new[] { "patch1.psarc_s", "patch3.psarc_s", "patch4.psarc_s", "english_text.psarc" };
        /// <summary>
        /// Same value as the KnownEboots key labelled as the update 1.04 EBOOT.
        /// </summary>
        public const string UsUpdateSha1 = "7814ff1a87d7d3d10bd0e9627dc05ac353ed4162";

        public const string OldLibsreHelp =
            "this libsre.prx is from an older PS3 firmware (its SPURS modules differ from the ones the port "
            + "uses, so the build would stop at step 6). Install the latest official PS3 firmware (4.92 or "
            + "newer) in RPCS3, decrypt dev_flash\\sys\\external\\libsre.sprx again (Utilities > Decrypt PS3 "
            + "Binaries) and choose the new libsre.prx.";

        public const string IncompleteUpdateHelp =
            "the update folder holds only part of the updates' data. The 1.04 package alone brings only "
            + "patch4 and the EBOOT: install EVERY update package in order (1.01, 1.02, 1.03, 1.04 -- in "
            + "RPCS3: File > Install Packages/Raps/Edats, select them all), then choose that update folder again.";

        public const string EncryptedDiscHelp =
            "Your disc files are still encrypted: the game archives (USRDIR\\cache\\psarc\\*.psarc) don't "
            + "start with \"PSAR\". This happens when an encrypted disc image (.iso) is unpacked with 7-Zip "
            + "or WinRAR: the folders look right but the data inside stays encrypted, and the game shows only "
            + "a black screen after the warning.\r\n\r\n"
            + "Decrypt the .iso first (PS3Dec with the disc's key, or dump the disc in decrypted / folder "
            + "form), extract it again, then choose that folder with Choose... under 1. Your game files.";

        /// <summary>True if the given installed game (disc folder layout) still holds disc-encrypted data.</summary>
        public static bool DiscDataEncrypted(string discGame)
        {
            // A null folder, a missing archive or an unreadable archive all count as not
            // encrypted. Only an existing core.psarc without the PSAR magic returns true.
            if (discGame == null) return false;
            bool? ok = IsPsar(Path.Combine(discGame, @"USRDIR\cache\psarc\core.psarc"));
            return ok == false;
        }

        public static string InstallDir(string game, string titleId)
        {
            // Example: game "D:\G" with titleId "BCUS98125" gives
            // "D:\G\hdd0\game\BCUS98125_INSTALL".
            return Path.Combine(game, @"hdd0\game\" + titleId + "_INSTALL");
        }

        /// <summary>Patch files from the required US 1.04 set that are missing under the given Update folder.</summary>
        public static List<string> MissingUpdateParts(string updateDir)
        {
            // Checks existence only, not contents. Names come back in UsUpdateParts order, and an
            // empty list means every part is present.
            var missing = new List<string>();
            string psarc = Path.Combine(updateDir, @"USRDIR\patch\psarc");
            foreach (string p in UsUpdateParts)
                if (!File.Exists(Path.Combine(psarc, p))) missing.Add(p);
            return missing;
        }

        /// <summary>An installed game folder whose install-time archives are still encrypted.</summary>
        public static bool InstallEncrypted(string installDir)
        {
            // First archive without the magic: encrypted. First archive missing or valid: the
            // second decides, and only a present second archive without the magic counts as
            // encrypted.
            bool? a = IsPsar(Path.Combine(installDir, @"USRDIR\cache\psarc\install1\infamous1.psarc_s"));
            if (a != false)
            {
                bool? b = IsPsar(Path.Combine(installDir, @"USRDIR\cache\psarc\install2\infamous2.psarc_s"));
                return b == false;
            }
            return true;
        }

        // The port tracks regional editions: the US build stays the default; Europe / UK
        // are supported as beta editions with their own TitleIDs and EBOOTs.

        public static bool IsBeta(string id)
        {
            // Uses an exact, case-sensitive title ID lookup, and null is never beta.
            return id != null && BetaEditions.ContainsKey(id);
        }

        public static string EditionOf(string id)
        {
            string r;
            // Example: "BCJS30075" gives "BCJS30075 (Japan)" and null gives "? (not an edition
            // this port knows)". Naming an edition here does not make it supported.
            return (id ?? "?") + (id != null && Editions.TryGetValue(id, out r) ? " (" + r + ")" : " (not an edition this port knows)");
        }

        /// <summary>
        /// Keys are lowercase SHA-1 hex as produced by Hex, so lookups must use that form.
        /// </summary>
        public static readonly Dictionary<string, string> KnownEboots = new Dictionary<string, string> {
            { "f1c20717d6532dfb27e292a5db6cdf5a3218760b", "BCUS98125 disc EBOOT (1.00)" },
            { "7814ff1a87d7d3d10bd0e9627dc05ac353ed4162", "BCUS98125 update 1.04 EBOOT" },
            { "4bfff4699fb607fe6864bc54d564c7ecb2324364", "BCES01143 (Europe) EBOOT -- beta" }
        };

        public static readonly Dictionary<string, string> BetaEditions = new Dictionary<string, string> {
            { "BCES01143", "Europe" },
            { "BCES01144", "UK" }
        };

        /// <summary>
        /// A superset of BetaEditions that also lists editions outside the beta set, used for
        /// naming.
        /// </summary>
        public static readonly Dictionary<string, string> Editions = new Dictionary<string, string> {
            { "BCUS98125", "North America" }, { "BCES01143", "Europe" }, { "BCES01144", "UK" },
            { "BCES01229", "Turkey" }, { "BCAS20181", "Asia" }, { "BCJS30075", "Japan" }
        };

        /// <summary>
        /// Keyed the same way as KnownEboots, by lowercase SHA-1 hex of the whole file.
        /// </summary>
        public static readonly Dictionary<string, string> KnownLibsre = new Dictionary<string, string> {
            { "c2f5d2dbf1c58eadcc3367dc34b28f80c4251a67", "libsre.prx the port was developed with" }
        };

        public const string Support = "This build supports the US edition, BCUS98125, with title update "
            + "1.04, and as a beta the European editions BCES01143 (Europe) and BCES01144 (UK). Russian, "
            + "German, Italian, Polish and the other European languages are also available on a US copy: "
            + "PC Settings > System > Language edition: Europe.";

        /// <summary>
        /// Only the exact value "1" enables it.
        /// </summary>
        public static bool AllowUnknown { get { return Environment.GetEnvironmentVariable("IF2_ALLOW_UNKNOWN_EBOOT") == "1"; } }

        /// <summary>Read the key/value entries of a PARAM.SFO.</summary>
        public static Dictionary<string, string> ParseSfo(string path)
        {
            // Checks the magic bytes 00 'P' 'S' 'F' and reads little-endian offsets: key table at
            // 8, data table at 12 and entry count at 16. Bad magic throws InvalidDataException;
            // other malformed offsets surface as exceptions from BitConverter or GetString.
            var sfo = new Dictionary<string, string>();
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 20 || b[0] != 0x00 || b[1] != (byte)'P' || b[2] != (byte)'S' || b[3] != (byte)'F')
                throw new InvalidDataException("not a PARAM.SFO");
            int keyStart = BitConverter.ToInt32(b, 8);
            int dataStart = BitConverter.ToInt32(b, 12);
            int count = BitConverter.ToInt32(b, 16);
            for (int i = 0; i < count; i++)
            {
                int entry = 20 + i * 16;                              // index entries are 16 bytes
                int keyOff = BitConverter.ToUInt16(b, entry);
                int type = BitConverter.ToUInt16(b, entry + 2);
                int len = BitConverter.ToInt32(b, entry + 4);
                int dataOff = BitConverter.ToInt32(b, entry + 12);
                int nameAt = keyStart + keyOff, end = nameAt;
                while (end < b.Length && b[end] != 0) end++;
                string name = Encoding.ASCII.GetString(b, nameAt, end - nameAt);
                // Type 0x0404 entries are read as a 32-bit little-endian integer and stored as
                // decimal text. Other entries take len bytes as UTF-8 with trailing NULs trimmed.
                if (type == 0x0404) sfo[name] = BitConverter.ToUInt32(b, dataStart + dataOff).ToString();
                else sfo[name] = Encoding.UTF8.GetString(b, dataStart + dataOff, len).TrimEnd('\0');
            }
            return sfo;
        }

        /// <summary>What an ELF actually is: SCE (still encrypted), decrypted-ELF, or something else.</summary>
        public static string ElfKind(string path, out string why)
        {
            // Only the first 64 bytes are inspected, and a shorter file leaves the rest zero. The
            // result is "self", "bad" or "ok", with why explaining it.
            byte[] h = new byte[0x40];
            using (FileStream f = File.OpenRead(path)) f.Read(h, 0, 0x40);
            if (h[0] == (byte)'S' && h[1] == (byte)'C' && h[2] == (byte)'E' && h[3] == 0x00)
            { why = "still encrypted (a SELF): decrypt it in RPCS3 (Utilities > Decrypt PS3 Binaries)"; return "self"; }
            // Bytes 4 and 5 equal to 2 mean a 64-bit, big-endian ELF; anything else is rejected.
            if (h[0] != 0x7F || h[1] != (byte)'E' || h[2] != (byte)'L' || h[3] != (byte)'F' || h[4] != 0x02 || h[5] != 0x02)
            { why = "not a decrypted PS3 executable"; return "bad"; }
            why = "decrypted";
            return "ok";
        }

        public static bool IsLibsre(string path, out string why)
        {
            string kind = ElfKind(path, out why);
            if (kind != "ok") return false;
            byte[] b = File.ReadAllBytes(path);
            // The e_type bytes at offset 16 must be FF A4, the value this check accepts as a PRX.
            if (b[16] != 0xFF || b[17] != 0xA4) { why = "an ELF, but not a PRX module"; return false; }
            // The whole file is decoded as ASCII and searched for the library name, so the marker
            // can sit anywhere in it.
            string txt = Encoding.ASCII.GetString(b);
            if (txt.IndexOf("cellSre_Library", StringComparison.Ordinal) < 0) { why = "a PRX, but not libsre (cellSre_Library)"; return false; }
            why = "decrypted libsre";
            return true;
        }

        /// <summary>
        /// Returns null for a missing or unreadable file, false for a file shorter than four bytes
        /// or with other leading bytes, and true for "PSAR".
        /// </summary>
        public static bool? IsPsar(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                byte[] h = new byte[4];
                using (FileStream f = File.OpenRead(path)) { if (f.Read(h, 0, 4) < 4) return false; }
                return h[0] == 'P' && h[1] == 'S' && h[2] == 'A' && h[3] == 'R';
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries both spellings and returns null if neither exists. On a case-insensitive file
        /// system the first name already matches either spelling.
        /// </summary>
        public static string FindEboot(string usrdir)
        {
            foreach (string n in new[] { "EBOOT.elf", "EBOOT.ELF" })
                if (File.Exists(Path.Combine(usrdir, n))) return Path.Combine(usrdir, n);
            return null;
        }
    }
}
