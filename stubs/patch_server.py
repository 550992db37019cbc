#!/usr/bin/env python3
"""Stand-in for the RenriZa patch server and launcher-info host; not part of the launcher.

Serves the client files in stubs/client over HTTP on 127.0.0.1 with Python's own file server, beside
a manifest.json computed from those files (path, size, SHA-256; for each file that compresses, a
gz/<sha256>.gz copy named by GzSize and GzSha256) and stubs/launcher-info.json.
Usage: python3 stubs/patch_server.py [port]   (8600 unless given; the stand-in settings use 8600)
"""
import functools
import gzip
import hashlib
import http.server
import json
import os
import shutil
import sys
import tempfile

HERE = os.path.dirname(os.path.abspath(__file__))
CLIENT = os.path.join(HERE, "client")


def sha256(data):
    return hashlib.sha256(data).hexdigest().upper()


def build(out, base_url):
    shutil.copytree(CLIENT, out, dirs_exist_ok=True)
    os.makedirs(os.path.join(out, "gz"), exist_ok=True)
    files = []
    for folder, _, names in sorted(os.walk(CLIENT)):
        for name in sorted(names):
            with open(os.path.join(folder, name), "rb") as handle:
                data = handle.read()
            entry = {"Path": os.path.relpath(os.path.join(folder, name), CLIENT).replace(os.sep, "/"),
                     "Size": len(data), "Sha256": sha256(data)}
            packed = gzip.compress(data, mtime=0)
            if len(packed) < len(data):
                with open(os.path.join(out, "gz", entry["Sha256"].lower() + ".gz"), "wb") as handle:
                    handle.write(packed)
                entry.update(GzSize=len(packed), GzSha256=sha256(packed))
            files.append(entry)
    version = sha256("".join(x["Sha256"] for x in files).encode())[:8].lower()
    with open(os.path.join(out, "manifest.json"), "w") as handle:
        json.dump({"Version": version, "BaseUrl": base_url, "Files": files}, handle, indent=1)
    shutil.copy(os.path.join(HERE, "launcher-info.json"), out)
    return version, files


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8600
    out = tempfile.mkdtemp(prefix="renriza-patch-")
    version, files = build(out, "http://127.0.0.1:%d/" % port)
    print("patch %s: %d files (%d with a gzip copy) on http://127.0.0.1:%d/manifest.json"
          % (version, len(files), sum(1 for x in files if "GzSize" in x), port), flush=True)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=out)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()


if __name__ == "__main__":
    main()
