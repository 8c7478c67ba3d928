#!/usr/bin/env python3
"""Stand-in for the update server. Builds a signed release from the sample client in stubs/client
(with system/L2.exe compiled from stubs/L2.cs) into stubs/www, copies the release built into the
launcher to src/, then serves stubs/www on 127.0.0.1:PORT with HTTP Range.
Usage: python3 stubs/server.py PORT"""
import base64, functools, hashlib, http.server, json, os, re, shutil, subprocess, sys, zipfile, zlib

HERE = os.path.dirname(os.path.abspath(__file__))
WWW = os.path.join(HERE, "www")
KEEP_IF_PRESENT = {"system/option.ini"}  # the player's own settings


def publish(name, manifest):
    data = json.dumps(manifest).encode()
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(HERE, "release-key.pem")],
                               input=data, capture_output=True, check=True).stdout
    with open(os.path.join(WWW, name + ".json"), "wb") as f:
        f.write(data)
    with open(os.path.join(WWW, name + ".sig"), "wb") as f:
        f.write(base64.b64encode(signature))


def build():
    tree = os.path.join(WWW, "client")
    shutil.rmtree(WWW, ignore_errors=True)
    shutil.copytree(os.path.join(HERE, "client"), tree)
    os.makedirs(os.path.join(WWW, "releases", "1"))
    exe = os.path.join(tree, "system", "L2.exe")
    subprocess.run(["mcs", "-out:" + exe, os.path.join(HERE, "L2.cs")], check=True)
    # mcs writes a random module id; one taken from the source keeps the release the same from
    # build to build, as the copy built into the launcher must be.
    with open(exe, "rb") as f:
        pe = bytearray(f.read())
    root = pe.index(b"BSJB")
    guids = root + int.from_bytes(pe[pe.index(b"#GUID\0", root) - 8:][:4], "little")
    with open(os.path.join(HERE, "L2.cs"), "rb") as f:
        pe[guids:guids + 16] = hashlib.md5(f.read()).digest()
    with open(exe, "wb") as f:
        f.write(pe)

    paths = sorted(os.path.relpath(os.path.join(d, n), tree).replace(os.sep, "/")
                   for d, _, names in os.walk(tree) for n in names)
    files, offset = [], 0
    with open(os.path.join(WWW, "releases", "1", "release.dat"), "wb") as archive:
        for path in (p for p in paths if p.startswith("system/")):
            with open(os.path.join(tree, path), "rb") as f:
                data = f.read()
            packer = zlib.compressobj(9, zlib.DEFLATED, -15)
            packed = packer.compress(data) + packer.flush()
            # 0 stores the file as it is, 1 is raw deflate; whichever is smaller is served.
            compression = 1 if len(packed) < len(data) else 0
            packed = packed if compression else data
            archive.write(packed)
            files.append({"path": path, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data),
                          "archive_offset": offset, "compressed_size": len(packed),
                          "compression": compression, "keep_if_present": path in KEEP_IF_PRESENT})
            offset += len(packed)
    publish("release", {"version": 1, "archive_version": 1, "channel": "interlude", "brand": "AlroVel.eu", "files": files})
    for name in ("release.json", "release.sig"):
        shutil.copy(os.path.join(WWW, name), os.path.join(HERE, "..", "src", name))

    full = os.path.join(WWW, "releases", "1", "AlroVel-Interlude.zip")
    with zipfile.ZipFile(full, "w", zipfile.ZIP_DEFLATED) as z:
        for path in paths:
            z.write(os.path.join(tree, path), path)
    with open(full, "rb") as f:
        digest = hashlib.sha256(f.read()).hexdigest()
    publish("full-client", {"brand": "AlroVel.eu", "channel": "interlude-full", "filename": "AlroVel-Interlude.zip",
                            "sha256": digest, "version": 1, "size": os.path.getsize(full), "file_count": len(paths),
                            "expanded_size": sum(os.path.getsize(os.path.join(tree, p)) for p in paths)})


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        # Answers "Range: bytes=FIRST-LAST" with 206 and just those bytes; anything else as usual.
        asked = re.fullmatch(r"bytes=(\d+)-(\d+)", self.headers.get("Range", ""))
        path = self.translate_path(self.path)
        if not asked or not os.path.isfile(path):
            return super().do_GET()
        first, last = int(asked[1]), int(asked[2])
        with open(path, "rb") as f:
            f.seek(first)
            body = f.read(last - first + 1)
        self.send_response(206)
        self.send_header("Content-Range", "bytes %d-%d/%d" % (first, first + len(body) - 1, os.path.getsize(path)))
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    build()
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Handler, directory=WWW)).serve_forever()
