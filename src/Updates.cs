using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Infamous2Launcher
{
	// --- app updates -------------------------------------------------------

	// Versions the way this launcher reads the release tags: up to four dot-separated numbers, with an optional leading "v" and an optional "-label" for test builds. Build metadata after a "+" is ignored. Missing parts count as zero. Anything else is not a version.
	internal static class SemVer
	{
		// Parses into numbers and a pre-release label (empty when there is none)
		public static bool TryParse (string s, out int[] nums, out string pre)
		{
			nums = null;
			pre = "";
			if (s == null)
				return false;
			s = s.Trim ();
			if (s.StartsWith ("v") || s.StartsWith ("V"))
				s = s.Substring (1);
			var plus = s.IndexOf ('+');
			if (plus >= 0)
				s = s.Substring (0, plus);
			// Splits at the first dash, so "1.2-rc-1" has the label "rc-1".
			var dash = s.IndexOf ('-');
			if (dash >= 0) {
				pre = s.Substring (dash + 1);
				s = s.Substring (0, dash);
			}
			var parts = s.Split ('.');
			if (parts.Length > 4)
				return false;
			var n = new int[4];
			for (var i = 0; i < parts.Length; i++) {
				// NumberStyles.None rejects signs, spaces and empty parts, so "1..2", "-1" and a
				// bare "v" are not versions.
				if (!int.TryParse (parts [i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n [i]))
					return false;
			}
			nums = n;
			return true;
		}

		public static bool Valid (string s)
		{
			int[] n;
			string pre;
			return TryParse (s, out n, out pre);
		}

		// -1 when a is older than b, 0 when they are the same version, 1 when a is newer. A pre-release is older than the version it leads to. A version that does not parse is the same as any other.
		public static int Compare (string a, string b)
		{
			int[] na, nb;
			string pa, pb;
			// An unparseable side gives 0, which IsNewer treats as not newer.
			if (!TryParse (a, out na, out pa) || !TryParse (b, out nb, out pb))
				return 0;
			for (var i = 0; i < 4; i++) {
				if (na [i] != nb [i])
					return na [i] < nb [i] ? -1 : 1;
			}
			// A release is newer than its own pre-release: "1.0" against "1.0-rc" gives 1.
			if (pa.Length == 0 || pb.Length == 0)
				return pa.Length == pb.Length ? 0 : (pa.Length == 0 ? 1 : -1);
			// Labels compare as whole strings, so "rc10" sorts before "rc9".
			return Math.Sign (string.CompareOrdinal (pa, pb));
		}

		// The tag without its leading "v"
		public static string Clean (string tag)
		{
			if (tag == null)
				return null;
			tag = tag.Trim ();
			return tag.StartsWith ("v") || tag.StartsWith ("V") ? tag.Substring (1) : tag;
		}
	}

	internal class ReleaseAsset
	{
		public string Name;
		public string Url;
		public string Digest;	// "sha256:<hex>" as GitHub gives it, or null
		public long Size;
	}

	internal class ReleaseInfo
	{
		public List<ReleaseAsset> Assets = new List<ReleaseAsset> ();
		public string Tag;
		public string Name;
		public string Body;
		public string HtmlUrl;
		public bool Draft;
		public bool Prerelease;

		public string Version { get { return SemVer.Clean (Tag); } }

		// The Windows build between the assets, or null
		public ReleaseAsset WindowsZip {
			// The first matching asset, in the order the answer lists them.
			get { return Assets.FirstOrDefault (a => a.Name != null && Regex.IsMatch (a.Name, "^inFamous2Recomp-.+-windows\\.zip$", RegexOptions.IgnoreCase)); }
		}

		// The answer of the releases API. Anything that is not a release says why instead of producing an empty one.
		public static ReleaseInfo Parse (string json)
		{
			// Raised above the serializer's default limit so a release with long notes or many
			// assets still parses.
			var ser = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
			// A JSON array or scalar is not a dictionary and ends up null here.
			var o = ser.DeserializeObject (json) as Dictionary<string, object>;
			if (o == null)
				throw new InvalidDataException ("the answer is not a release");
			var r = new ReleaseInfo {
				Tag = Str (o, "tag_name"),
				Name = Str (o, "name"),
				Body = Str (o, "body"),
				HtmlUrl = Str (o, "html_url"),
				Draft = Bool (o, "draft"),
				Prerelease = Bool (o, "prerelease"),
			};
			if (string.IsNullOrEmpty (r.Tag))
				throw new InvalidDataException ("the answer has no tag_name" + (o.ContainsKey ("message") ? " (GitHub: " + Str (o, "message") + ")" : ""));
			object alist;
			if (o.TryGetValue ("assets", out alist) && alist is object[]) {
				foreach (var a in (object[])alist) {
					var d = a as Dictionary<string, object>;
					if (d == null)
						continue;
					long size = 0;
					object sz;
					if (d.TryGetValue ("size", out sz) && sz != null) {
						try {
							// The number may arrive as int, long or decimal. Anything
							// unconvertible leaves the size at 0.
							size = Convert.ToInt64 (sz, System.Globalization.CultureInfo.InvariantCulture);
						} catch {
						}
					}
					r.Assets.Add (new ReleaseAsset {
						Name = Str (d, "name"),
						Url = Str (d, "browser_download_url"),
						Digest = Str (d, "digest"),
						Size = size,
					});
				}
			}
			return r;
		}

		static string Str (Dictionary<string, object> d, string k)
		{
			object v;
			return d.TryGetValue (k, out v) && v != null ? Convert.ToString (v, System.Globalization.CultureInfo.InvariantCulture) : null;
		}

		static bool Bool (Dictionary<string, object> d, string k)
		{
			object v;
			// Only a real JSON true counts. The string "true" does not.
			return d.TryGetValue (k, out v) && v is bool && (bool)v;
		}
	}

	// What the launcher does about its own updates: where to ask, what the answer says, and what may be downloaded.
	internal static class Updates
	{
		static Updates ()
		{
			// Older Windows versions need TLS 1.2 switched on before talking to GitHub
			try {
				// |= keeps whatever protocols were already enabled. This runs before the first use
				// of any member of this class.
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			} catch {
			}
		}

		// An address that replaces GitHub's API when it is set (a copy of the API in the same shape, for tests).
		public static string Overridden {
			get {
				var v = Environment.GetEnvironmentVariable ("INF2L_UPDATE_API");
				// An empty variable counts as unset.
				return string.IsNullOrEmpty (v) ? null : v;
			}
		}

		public static string ApiUrl {
			get { return Overridden ?? "https://api.github.com/repos/branera/infamous2-recomp/releases/latest"; }
		}

		public static bool OffByEnv {
			// Only exactly "1" turns the check off.
			get { return Environment.GetEnvironmentVariable ("INF2L_NO_UPDATE_CHECK") == "1"; }
		}

		// Where downloaded updates are kept
		public static string TempRoot {
			get { return Path.Combine (Path.GetTempPath (), "inFamous2Recomp-update"); }
		}

		public static HttpWebRequest Request (string url, int timeoutMs)
		{
			var r = (HttpWebRequest)WebRequest.Create (url);
			r.UserAgent = AppInfo.UserAgent;
			r.Timeout = timeoutMs;
			r.ReadWriteTimeout = timeoutMs;
			r.AllowAutoRedirect = true;	// a download goes through github.com's redirects to the file itself
			return r;
		}

		public static ReleaseInfo FetchLatest (int timeoutMs)
		{
			var req = Request (ApiUrl, timeoutMs);
			req.Accept = "application/vnd.github+json";
			req.Headers ["X-GitHub-Api-Version"] = "2022-11-28";
			// a hard limit on the wait for the answer
			var w = req.BeginGetResponse (null, null);
			// HttpWebRequest's Timeout does not apply to BeginGetResponse, so the wait is bounded
			// here. Abort ends the pending request.
			if (!w.AsyncWaitHandle.WaitOne (timeoutMs)) {
				req.Abort ();
				// Integer division: 10000 ms shows as "10 s", 1500 ms as "1 s".
				throw new TimeoutException ("no answer within " + (timeoutMs / 1000) + " s");
			}
			using (var resp = (HttpWebResponse)req.EndGetResponse (w))
			using (var sr = new StreamReader (resp.GetResponseStream (), Encoding.UTF8))
				return ReleaseInfo.Parse (sr.ReadToEnd ());
		}

		// The tag, followed by the release's name when that name does not already start with it
		public static string Title (ReleaseInfo r)
		{
			if (string.IsNullOrEmpty (r.Name) || r.Name == r.Tag)
				return r.Tag;
			// Tag "v0.2" with name "v0.2 fixes" keeps the name. With name "Fixes" it gives "v0.2
			// -- Fixes".
			return r.Name.StartsWith (r.Tag, StringComparison.OrdinalIgnoreCase) ? r.Name : (r.Tag + " -- " + r.Name);
		}

		public static bool IsNewer (ReleaseInfo r)
		{
			// Drafts, pre-releases and tags that do not parse are never offered.
			return r != null && !r.Draft && !r.Prerelease && SemVer.Valid (r.Tag) && SemVer.Compare (AppInfo.Version, r.Tag) < 0;
		}

		public static string Describe (Exception e)
		{
			var wx = e as WebException;
			// HTTP errors report their status. Anything else, a timeout for example, reports its
			// type and message.
			if (wx != null && wx.Response is HttpWebResponse)
				return "HTTP " + (int)((HttpWebResponse)wx.Response).StatusCode + " " + ((HttpWebResponse)wx.Response).StatusDescription;
			return e.GetType ().Name + ": " + e.Message;
		}

		// The digest GitHub gives an asset: "sha256:<hex>", or null when it gave none
		public static string DigestSha256 (string digest)
		{
			if (string.IsNullOrEmpty (digest) || !digest.StartsWith ("sha256:", StringComparison.OrdinalIgnoreCase))
				return null;
			// Skips the 7 characters of "sha256:". Anything other than exactly 64 hex digits
			// counts the same as no digest.
			var h = digest.Substring (7).Trim ().ToLowerInvariant ();
			return Regex.IsMatch (h, "^[0-9a-f]{64}$") ? h : null;
		}

		// A download is only allowed from this repository's own releases; when the API is overridden for a test, any http(s) address is.
		public static bool DownloadAllowed (string url)
		{
			if (Overridden != null)
				return url != null && (url.StartsWith ("http://") || url.StartsWith ("https://"));
			return url != null && url.StartsWith ("https://github.com/branera/infamous2-recomp/releases/download/", StringComparison.OrdinalIgnoreCase);
		}

		// The release's own page, or this repository's releases when the answer has none (or when a test points the check at a server of their own, who gives an address of their own to everything they say)
		public static string ReleasePage (ReleaseInfo r)
		{
			if (r != null && r.HtmlUrl != null && (r.HtmlUrl.StartsWith ("https://github.com/branera/infamous2-recomp/", StringComparison.OrdinalIgnoreCase) || (Overridden != null && (r.HtmlUrl.StartsWith ("http://") || r.HtmlUrl.StartsWith ("https://")))))
				return r.HtmlUrl;
			return "https://github.com/branera/infamous2-recomp/releases";
		}

		// The release notes as plain text for the dialog: heading, bold and code marks removed, cut off at max characters.
		public static string Excerpt (string body, int max)
		{
			if (string.IsNullOrEmpty (body))
				return "(no release notes)";
			var sb = new StringBuilder ();
			var lines = body.Replace ("\r\n", "\n").Split ('\n');
			foreach (var line in lines) {
				var t = line.TrimEnd ().Replace ("**", "").Replace ("`", "");
				if (t.StartsWith ("#"))
					t = t.TrimStart ('#').Trim ();
				// When less than 41 characters of room are left, only "..." is added instead of a
				// stub of the line. The result can run 3 characters past max.
				if (sb.Length + t.Length > max) {
					var room = max - sb.Length;
					if (room > 40)
						sb.Append (t.Substring (0, room)).Append ("...");
					else
						sb.Append ("...");
					break;
				}
				sb.Append (t).Append ("\r\n");
			}
			// Runs of blank lines collapse to a single blank line.
			return Regex.Replace (sb.ToString (), "(\\r\\n){3,}", "\r\n\r\n").Trim ();
		}

		// Removes what earlier downloads left behind: download folders at least an hour old (unless marked to keep) and update logs older than 30 days.
		public static void CleanTemp ()
		{
			try {
				if (!Directory.Exists (TempRoot))
					return;
				foreach (var d in Directory.GetDirectories (TempRoot)) {
					try {
						if (File.Exists (Path.Combine (d, "KEEP.txt")))
							continue;	// a folder the player asked to keep (the keep-on-error setting)
						// Age is measured from the folder's last write time.
						if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc (d) < TimeSpan.FromHours (1))
							continue;	// a download that may still be running in another copy
						Directory.Delete (d, true);
					} catch {
					}
				}
				foreach (var f in Directory.GetFiles (TempRoot, "update-*.log")) {
					try {
						if (DateTime.UtcNow - File.GetLastWriteTimeUtc (f) > TimeSpan.FromDays (30))
							File.Delete (f);
					} catch {
					}
				}
			} catch {
			}
		}

		// A diagnostic report of the update check
		public static string Report (Options o)
		{
			var sb = new StringBuilder ();
			sb.AppendLine ("launcher version: " + AppInfo.Version);
			sb.AppendLine ("api: " + ApiUrl);
			try {
				var t0 = DateTime.Now;
				var r = FetchLatest (10000);
				sb.AppendLine ("answer after: " + (int)(DateTime.Now - t0).TotalMilliseconds + " ms");
				sb.AppendLine ("tag: " + r.Tag + "  (version " + r.Version + ", valid " + SemVer.Valid (r.Tag) + ")");
				sb.AppendLine ("name: " + r.Name);
				sb.AppendLine ("draft: " + r.Draft + "  prerelease: " + r.Prerelease);
				sb.AppendLine ("newer than this launcher: " + IsNewer (r));
				sb.AppendLine ("release page: " + ReleasePage (r));
				foreach (var a in r.Assets)
					sb.AppendLine ("asset: " + a.Name + "  size " + a.Size + "  digest " + (a.Digest ?? "(none)") + "  sha256 " + (DigestSha256 (a.Digest) ?? "(none)") + "  download allowed " + DownloadAllowed (a.Url) + "  " + a.Url);
				var z = r.WindowsZip;
				sb.AppendLine ("windows zip: " + (z != null ? z.Name : "(none)"));
				sb.AppendLine ("excerpt:");
				sb.AppendLine (Excerpt (r.Body, 700));
			} catch (Exception e) {
				sb.AppendLine ("check failed: " + Describe (e));
			}
			return sb.ToString ();
		}
	}
}
