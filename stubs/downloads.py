#!/usr/bin/env python3
"""Stand-in for the download server downloads.example, which can't be had here.

Serves over HTTPS on 127.0.0.1:443
  /network/latest.json                    an envelope {"payload": "<JSON text>", "signature": "..."}
                                          whose payload is computed, at start, from the release zip
  /network/<version>/WraeclastKit.zip     the zip's bytes, read from disk at each request

The zip is --zip FILE, or else stubs/kit (the stand-in Kit) packed into stubs/out/WraeclastKit.zip.
--pack FILE only packs stubs/kit into FILE. The signature is a placeholder: setup holds no key.

To make setup reach it unchanged, it adds "127.0.0.1 downloads.example" to /etc/hosts when missing,
makes a self-signed certificate for downloads.example once (stubs/out/, not in git) and has Mono trust
it machine-wide with cert-sync. Both need root.
"""
import argparse, hashlib, http.server, json, os, secrets, ssl, subprocess, sys, zipfile

HOST = "downloads.example"
HERE = os.path.dirname(os.path.abspath(__file__))
OUT = os.path.join(HERE, "out")
KIT = os.path.join(HERE, "kit")


def pack(zip_path):
    """Builds the stand-in Kit with mcs and packs it as WraeclastKit/... with sha256.json."""
    exe = os.path.join(KIT, "WraeclastKit.exe")
    subprocess.run(["mcs", "-nologo", "-target:winexe", "-r:System.Windows.Forms", "-out:" + exe,
                    os.path.join(KIT, "WraeclastKit.cs")], check=True)
    files = {}
    for folder, _, names in os.walk(KIT):
        for name in names:
            if not name.endswith(".cs"):
                path = os.path.join(folder, name)
                with open(path, "rb") as f:
                    files[os.path.relpath(path, KIT).replace(os.sep, "/")] = f.read()
    hashes = {name: hashlib.sha256(data).hexdigest() for name, data in files.items()}
    files["sha256.json"] = json.dumps(hashes, indent=2).encode()
    os.makedirs(os.path.dirname(os.path.abspath(zip_path)), exist_ok=True)
    with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
        for name, data in sorted(files.items()):
            z.writestr("WraeclastKit/" + name, data)


def manifest(zip_path):
    with zipfile.ZipFile(zip_path) as z:
        info = json.loads(z.read("WraeclastKit/_internal/data/app-version.json"))
    with open(zip_path, "rb") as f:
        data = f.read()
    payload = {"version": info["version"], "profile": info["profile"], "size": len(data),
               "sha256": hashlib.sha256(data).hexdigest(),
               "url": "https://%s/network/%s/WraeclastKit.zip" % (HOST, info["version"])}
    return json.dumps({"payload": json.dumps(payload), "signature": "stand-in, not signed"}).encode()


def prepare_machine():
    with open("/etc/hosts") as f:
        known = any(line.split()[1:2] == [HOST] and line.split()[0] == "127.0.0.1" for line in f if line.strip())
    if not known:
        with open("/etc/hosts", "a") as f:
            f.write("127.0.0.1 %s\n" % HOST)
    cert, key = os.path.join(OUT, "cert.pem"), os.path.join(OUT, "key.pem")
    if not os.path.exists(cert):
        os.makedirs(OUT, exist_ok=True)
        # Mono looks a trusted certificate up by its subject, so each one made gets a subject of its own.
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/O=stand-in %s/CN=%s" % (secrets.token_hex(4), HOST), "-addext", "subjectAltName=DNS:" + HOST,
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
        subprocess.run(["cert-sync", "--quiet", cert], check=True)
    return cert, key


def main():
    parser = argparse.ArgumentParser(description="Stand-in download server for setup.")
    parser.add_argument("--zip", help="the release zip to serve")
    parser.add_argument("--pack", metavar="FILE", help="only pack stubs/kit into FILE")
    args = parser.parse_args()
    if args.pack:
        pack(args.pack)
        return
    zip_path = args.zip or os.path.join(OUT, "WraeclastKit.zip")
    if not args.zip:
        pack(zip_path)
    body = manifest(zip_path)
    zip_url = "/network/%s/WraeclastKit.zip" % json.loads(json.loads(body)["payload"])["version"]
    cert, key = prepare_machine()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == "/network/latest.json":
                data, kind = body, "application/json"
            elif self.path == zip_url:
                with open(zip_path, "rb") as f:
                    data, kind = f.read(), "application/zip"
            else:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving https://%s/network/latest.json for %s" % (HOST, zip_path), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
