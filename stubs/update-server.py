#!/usr/bin/python3
"""STAND-IN for the DeviceFinder2 update server (no real server is involved).

Serves on 127.0.0.1:8765: /latest.json -> {"Version": "2.2.0", "Package": "DeviceFinder2-2.2.0-setup.sh"}
and the package itself, a small script that only records that it ran (in STATE/update/installed.log).
"""
import functools, http.server, json, os, sys

STATE = sys.argv[1] if len(sys.argv) > 1 else "/var/lib/df2-stubs"
ROOT = os.path.join(STATE, "update")
VERSION = "2.2.0"
PACKAGE = f"DeviceFinder2-{VERSION}-setup.sh"


def main():
    os.makedirs(ROOT, exist_ok=True)
    with open(os.path.join(ROOT, "latest.json"), "w") as f:
        json.dump({"Version": VERSION, "Package": PACKAGE}, f)
    with open(os.path.join(ROOT, PACKAGE), "w") as f:
        f.write("#!/bin/sh\n# Stand-in installer of the update server stand-in: installs nothing.\n"
                f"echo \"DeviceFinder2 {VERSION} stand-in installer ran at $(date)\" >> '{ROOT}/installed.log'\n")
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=ROOT)
    print(f"update server stand-in on http://127.0.0.1:8765/latest.json ({VERSION})", flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", 8765), handler).serve_forever()


if __name__ == "__main__":
    main()
