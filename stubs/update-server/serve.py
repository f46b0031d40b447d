#!/usr/bin/env python3
"""Stand-in for Keen's update site (https://updates.example), for testing on this machine.

Not part of Keen. A small HTTPS server that answers GET /downloads/manifest.json with a manifest
file, the way UpdateChecker.cs (UpdateCheck.ManifestAddress) asks for it. Run trust.sh first: it
makes the certificate this server uses, points updates.example at 127.0.0.1 and trusts the
certificate.

    python3 serve.py [MANIFEST] [--port 443] [--state DIR]

MANIFEST defaults to manifest.json beside this file; it is read on every request, so it can be
edited while the server runs. Any other path answers 404.
"""
import argparse
import http.server
import os
import ssl
import sys

HERE = os.path.dirname(os.path.abspath(__file__))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("manifest", nargs="?", default=os.path.join(HERE, "manifest.json"))
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--state", default=os.environ.get("KEEN_STUB_STATE", "/var/tmp/keen-update-stub"))
    args = parser.parse_args()
    manifest = os.path.abspath(args.manifest)

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path.split("?")[0] != "/downloads/manifest.json":
                self.send_error(404)
                return
            with open(manifest, "rb") as f:
                body = f.read()
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(args.state, "updates.example.crt"),
                            os.path.join(args.state, "updates.example.key"))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"serving {manifest} at https://updates.example:{args.port}/downloads/manifest.json", file=sys.stderr, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
