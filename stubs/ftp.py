#!/usr/bin/python3
"""STAND-IN for the Jalvinex FTP repository (no real repository is involved), on pyftpdlib.

Serves STATE/ftp on 127.0.0.1:21 to the user and password the program sends, with the two package
folders /Linux/TCxxx-A-Px/Tools/ and /Linux/PLXxxx/Tools/ (plus an empty /Linux/Empty/Tools/).
At every start it makes small CODESYS-like packages there: tar.gz archives holding data/codesys/.
"""
import io, os, sys, tarfile, time
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

STATE = sys.argv[1] if len(sys.argv) > 1 else "/var/lib/df2-stubs"
ROOT = os.path.join(STATE, "ftp")
USER, PASSWORD = "<ftp-user>", "<ftp-password>"
PACKAGES = {
    "Linux/TCxxx-A-Px/Tools": [("CODESYS_Runtime_TC_4.10.0.tar.gz", "4.10.0", 3), ("CODESYS_Runtime_TC_4.9.2.tar.gz", "4.9.2", 40)],
    "Linux/PLXxxx/Tools": [("CODESYS_Runtime_PLX_4.10.0.tar.gz", "4.10.0", 5)],
    "Linux/Empty/Tools": [],
}


def make_package(path, version, age_days):
    """A tar.gz with data/codesys/VERSION and a runtime file, dated age_days ago."""
    with tarfile.open(path, "w:gz") as tar:
        for name, text in (("data/codesys/VERSION", f"CODESYS Control {version}\n"),
                           ("data/codesys/bin/codesyscontrol", f"#!/bin/sh\necho 'CODESYS Control {version} (stand-in)'\n"),
                           ("data/codesys/CODESYSControl.cfg", "[SysFile]\nFilePath.1=/data/codesys/\n")):
            data = text.encode()
            info = tarfile.TarInfo(name)
            info.size, info.mode, info.mtime = len(data), 0o755, time.time()
            tar.addfile(info, io.BytesIO(data))
    stamp = time.time() - age_days * 86400
    os.utime(path, (stamp, stamp))


def main():
    for folder, packages in PACKAGES.items():
        os.makedirs(os.path.join(ROOT, folder), exist_ok=True)
        for name, version, age in packages:
            make_package(os.path.join(ROOT, folder, name), version, age)
    auth = DummyAuthorizer()
    auth.add_user(USER, PASSWORD, ROOT, perm="elr")
    handler = FTPHandler
    handler.authorizer = auth
    handler.passive_ports = range(30000, 30100)
    server = FTPServer(("127.0.0.1", 21), handler)
    print(f"FTP repository stand-in on 127.0.0.1:21, root {ROOT}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
