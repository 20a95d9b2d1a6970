#!/usr/bin/env python3
"""Stand-in for GitHub's release API, for INF2L_UPDATE_API (the launcher's own setting for another
API address). Bound to 127.0.0.1.

  release-api.py --port 8765 --version 0.1.49 --folder <recomp folder> [--notes "..."]

It builds inFamous2Recomp-v<version>-windows.zip from the folder: every file under one top folder of
that name, with a release-files.txt that lists them all (itself included). It then answers every
address but /download/<name> with the latest release as JSON (tag_name, name, body, html_url, draft,
prerelease, assets with name, browser_download_url, size and digest "sha256:<hex>" of that zip), and
/download/<name> with the zip. Point the launcher at it with
INF2L_UPDATE_API=http://127.0.0.1:8765/repos/latest
"""
import argparse, hashlib, http.server, io, json, os, zipfile


def build_zip(folder, top):
    """The zip's bytes: the folder's files (links and the manifest of an earlier build left out)."""
    rels = []
    for d, dirs, files in os.walk(folder):
        dirs[:] = sorted(x for x in dirs if not os.path.islink(os.path.join(d, x)))
        for f in sorted(files):
            p = os.path.join(d, f)
            rel = os.path.relpath(p, folder).replace(os.sep, "/")
            if not os.path.islink(p) and rel != "release-files.txt":
                rels.append(rel)
    rels.append("release-files.txt")
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
        for rel in rels[:-1]:
            z.write(os.path.join(folder, rel), top + "/" + rel)
        z.writestr(top + "/release-files.txt", "".join(r.replace("/", "\\") + "\r\n" for r in rels))
    return buf.getvalue()


def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--version", required=True)
    ap.add_argument("--folder", required=True, help="the recomp folder the release is built from")
    ap.add_argument("--notes", default="## What's new\n\n- **A stand-in release** built by stubs/release-api.py")
    a = ap.parse_args()
    tag = "v" + a.version
    name = "inFamous2Recomp-%s-windows.zip" % tag
    data = build_zip(a.folder, name[:-4])
    base = "http://127.0.0.1:%d" % a.port
    release = json.dumps({
        "tag_name": tag, "name": tag, "body": a.notes, "html_url": base + "/releases/tag/" + tag,
        "draft": False, "prerelease": False,
        "assets": [{"name": name, "browser_download_url": base + "/download/" + name, "size": len(data),
                    "digest": "sha256:" + hashlib.sha256(data).hexdigest()}],
    }).encode()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path.startswith("/download/"):
                if self.path != "/download/" + name:
                    self.send_error(404)
                    return
                body, kind = data, "application/zip"
            else:
                body, kind = release, "application/json"
            self.send_response(200)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("serving %s (%d bytes) at %s" % (name, len(data), base), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
