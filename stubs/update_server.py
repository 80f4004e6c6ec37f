#!/usr/bin/env python3
"""Stand-in for the game's update server (not the real one): serves update.json, built from a
client folder, and the client's files on 127.0.0.1 until stopped. Writes nothing into CLIENT_DIR.

    python3 stubs/update_server.py CLIENT_DIR [--port 8080] [--version N] [--zip]

CLIENT_DIR is laid out like an installed client: System/ and other top-level folders. With --zip
each file is served as a .zip holding only that file; its sha1 stays that of the file inside.
"""
import argparse
import hashlib
import io
import json
import os
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit


def build_routes(client_dir, port, version, use_zip):
    """Returns {URL path: bytes}, update.json included, in the schema of UpdateManifest."""
    base = f"http://localhost:{port}/"
    routes = {}
    files = []
    for folder, dirs, names in os.walk(client_dir):
        dirs.sort()
        for name in sorted(names):
            rel = os.path.relpath(os.path.join(folder, name), client_dir).replace(os.sep, "/")
            with open(os.path.join(folder, name), "rb") as fh:
                data = fh.read()
            sha1 = hashlib.sha1(data).hexdigest()
            link = rel
            if use_zip:
                buf = io.BytesIO()
                with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as archive:
                    archive.writestr(name, data)
                data, link = buf.getvalue(), rel + ".zip"
            routes["/" + link] = data
            files.append({"file_name": rel, "url_link": base + link, "sha1": sha1, "version": version})
    external = sorted(d for d in os.listdir(client_dir)
                      if os.path.isdir(os.path.join(client_dir, d)) and d.lower() != "system")
    manifest = {
        "version": version,
        "full_system_url": base + "update.json",
        "system_paths": ["System"],
        "external_paths": external,
        "files": files,
    }
    routes["/update.json"] = json.dumps(manifest, indent=2).encode()
    return routes


def main():
    parser = argparse.ArgumentParser(description="Stand-in update server for the launcher.")
    parser.add_argument("client_dir")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--version", type=int, default=1)
    parser.add_argument("--zip", action="store_true")
    args = parser.parse_args()
    routes = build_routes(args.client_dir, args.port, args.version, args.zip)

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            body = routes.get(unquote(urlsplit(self.path).path))
            if body is None:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", "application/json" if self.path.endswith(".json") else "application/octet-stream")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"Serving {args.client_dir} at http://localhost:{args.port}/update.json", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
