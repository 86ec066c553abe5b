#!/usr/bin/env python3
"""Stand-in for the OpenTIE release server (updates.example), which is not part of this project.

publish: writes the server's tree (latest.json, releases/, hd/, data/, launchers/) from a client
folder and optional HD pack, game-file and launcher inputs; hashes and sizes are computed from them
and the manifest payload is signed with update-private-key.xml beside this file.
serve: an HTTPS file server on 127.0.0.1 for that tree; a "Range: bytes=N-" request gets 206 and
the rest of the file, so the launcher can resume a download.
"""
import argparse, base64, hashlib, http.server, io, json, os, re, ssl, time, zipfile
import xml.etree.ElementTree as ElementTree
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding, rsa

HERE = os.path.dirname(os.path.abspath(__file__))


def signing_key():
    xml = ElementTree.parse(os.path.join(HERE, "update-private-key.xml")).getroot()
    n = {child.tag: int.from_bytes(base64.b64decode(child.text), "big") for child in xml}
    public = rsa.RSAPublicNumbers(n["Exponent"], n["Modulus"])
    return rsa.RSAPrivateNumbers(n["P"], n["Q"], n["D"], n["DP"], n["DQ"], n["InverseQ"], public).private_key()


def read(folder):
    files = {}
    for top, _, names in os.walk(folder):
        for name in names:
            path = os.path.join(top, name)
            files[os.path.relpath(path, folder).replace(os.sep, "/")] = open(path, "rb").read()
    return files


def zip_files(files, prefix=""):
    """Zips the files with fixed dates, so that the same files give the same archive."""
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as archive:
        for path in sorted(files):
            archive.writestr(zipfile.ZipInfo(prefix + path, (2026, 1, 1, 0, 0, 0)), files[path])
    return data.getvalue()


def store(tree, relative, data):
    path = os.path.join(tree, relative)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as output:
        output.write(data)


def pack(tree, base, kind, folder):
    data = zip_files(read(folder))
    sha = hashlib.sha256(data).hexdigest()
    relative = "%s/%s.zip" % (kind, sha)
    store(tree, relative, data)
    return {"url": base + relative, "sha256": sha, "size": len(data)}


def publish(args):
    tree = os.path.join(args.out, "opentie-updates")
    base = args.base.rstrip("/") + "/opentie-updates/"
    files = read(args.client)
    files.pop("SHA256SUMS.txt", None)
    sums = "".join("%s  %s\n" % (hashlib.sha256(files[path]).hexdigest(), path) for path in sorted(files)).encode()
    version = hashlib.sha1(sums).hexdigest()
    entry = "OpenTIE-" + version[:12]
    release = zip_files(dict(files, **{"SHA256SUMS.txt": sums}), entry + "/")
    sha = hashlib.sha256(release).hexdigest()
    store(tree, "releases/%s.zip" % sha, release)
    latest = os.path.join(tree, "latest.json")
    previous = json.loads(base64.b64decode(json.load(open(latest))["payload"]))["sequence"] if os.path.exists(latest) else 0
    payload = {"schema": 1, "min_launcher": 1, "version": version, "sha256": sha, "files_sha256": hashlib.sha256(sums).hexdigest(),
               "exe_sha256": hashlib.sha256(files["OpenTIE.exe"]).hexdigest(), "entry": entry, "size": len(release),
               "sequence": max(int(time.time() * 1000), previous + 1), "url": base + "releases/%s.zip" % sha}
    if args.launcher:
        launcher = open(args.launcher, "rb").read()
        launcher_sha = hashlib.sha256(launcher).hexdigest()
        relative = "launchers/%s/OpenTIE-Launcher.exe" % launcher_sha[:12]
        store(tree, relative, launcher)
        payload.update(launcher_url=base + relative, launcher_sha256=launcher_sha, launcher_bytes=len(launcher))
    if args.hd:
        payload["hd"] = pack(tree, base, "hd", args.hd)
    if args.data:
        payload["data"] = pack(tree, base, "data", args.data)
    body = json.dumps(payload).encode()
    signature = signing_key().sign(body, padding.PKCS1v15(), hashes.SHA256())
    store(tree, "latest.json", json.dumps({"payload": base64.b64encode(body).decode(), "signature": base64.b64encode(signature).decode()}).encode())
    print("Published %s sequence %d" % (version, payload["sequence"]))


class RangeHandler(http.server.SimpleHTTPRequestHandler):
    def send_head(self):
        wanted = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        path = self.translate_path(self.path)
        if not wanted or not os.path.isfile(path):
            return super().send_head()
        source = open(path, "rb")
        size, start = os.fstat(source.fileno()).st_size, int(wanted.group(1))
        if start >= size:
            source.close()
            self.send_error(416)
            return None
        source.seek(start)
        self.send_response(206)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        self.send_header("Content-Length", str(size - start))
        self.end_headers()
        return source


def serve(args):
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    handler = lambda *a, **k: RangeHandler(*a, directory=args.out, **k)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    commands = parser.add_subparsers(dest="command", required=True)
    p = commands.add_parser("publish")
    p.add_argument("out")
    p.add_argument("--base", required=True, help="server address, such as https://localhost:8443")
    p.add_argument("--client", required=True)
    p.add_argument("--hd")
    p.add_argument("--data")
    p.add_argument("--launcher")
    s = commands.add_parser("serve")
    s.add_argument("out")
    s.add_argument("--port", type=int, default=8443)
    s.add_argument("--cert", required=True)
    s.add_argument("--key", required=True)
    args = parser.parse_args()
    publish(args) if args.command == "publish" else serve(args)
