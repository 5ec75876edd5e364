#!/usr/bin/env python3
"""Stand-in for the NorroNix update server, which this machine cannot have.

Copies stubs/client (blank placeholders of the client files) and the built Ragexe.exe stand-in
into a temporary folder, writes a client-profile.json holding that Ragexe.exe's SHA-256, computes
manifest.json from the files, and serves the folder over plain HTTP on 127.0.0.1 with http.server.
Usage: python3 stubs/update_server.py [port]   (default 8765, the port launcher.json names)
"""
import functools, hashlib, http.server, json, os, shutil, sys, tempfile

here = os.path.dirname(os.path.abspath(__file__))
root = os.path.join(tempfile.mkdtemp(prefix="norronix-update-"), "client")
shutil.copytree(os.path.join(here, "client"), root)
shutil.copy(os.path.join(here, "Ragexe", "bin", "Debug", "net48", "Ragexe.exe"), root)


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


profile = {"Protocol": "2008-09-10aSakexe", "ServerProtocol": "2008-09-10aSakexe", "Executable": "Ragexe.exe",
           "Arguments": "-server 127.0.0.1", "ProtocolConfirmed": True, "Sha256": sha256(os.path.join(root, "Ragexe.exe"))}
with open(os.path.join(root, "client-profile.json"), "w") as f:
    json.dump(profile, f, indent=2)

files = []
for folder, _, names in os.walk(root):
    for name in names:
        path = os.path.join(folder, name)
        files.append({"path": os.path.relpath(path, root).replace(os.sep, "/"), "size": os.path.getsize(path), "sha256": sha256(path)})
with open(os.path.join(root, "manifest.json"), "w") as f:
    json.dump({"version": "1.0.0", "files": sorted(files, key=lambda item: item["path"])}, f, indent=2)

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
print(f"Serving {len(files)} client files and manifest.json on http://127.0.0.1:{port}/", flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)).serve_forever()
