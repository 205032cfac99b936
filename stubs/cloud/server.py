#!/usr/bin/env python3
"""Stand-in for the product's cloud: a small HTTP server on 127.0.0.1.

It serves the config documents, HypothesisGroups.xml and packages from files/ (with an ETag), and
does the work of the UPE endpoints: upe/auth/registerDevice checks the proof of work it is sent (the
SHA-512 of seed and counter must start with 18 zero bits, as UpeEssentialHelper computes it) and
keeps the device's key; upe/tag/api/row/tag/user_tags/sn/<id> answers the tags kept for that device
in files/upe/tags/<id>.json (none when there is no file), and 401 without that device's key.

Usage: server.py [port]   (default 8741, the port stubs/registry points CloudLinks at)
"""
import hashlib
import http.server
import json
import os
import sys
import urllib.parse

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "files")
TAGS_API = "/upe/tag/api/row/tag/user_tags/sn/"
REGISTER_API = "/upe/auth/registerDevice"
# UpeEssential's salt as the code has it: the code hides it and it is not decoded (Utils.DecodeBase64).
SALT = "UPE_SALT_BASE64_PART1UPE_SALT_BASE64_PART2"
device_keys = {}


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body=b"", content_type="application/json", etag=None):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        if etag:
            self.send_header("ETag", etag)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urllib.parse.urlparse(self.path).path
        if path.startswith(TAGS_API):
            device = path[len(TAGS_API):]
            if device not in device_keys or self.headers.get("apikey") != device_keys[device]:
                return self.reply(401)
            tags = os.path.join(ROOT, "upe", "tags", device + ".json")
            return self.reply(200, open(tags, "rb").read() if os.path.isfile(tags) else b'{"Tags":[]}')
        file = os.path.normpath(os.path.join(ROOT, urllib.parse.unquote(path).lstrip("/")))
        if not file.startswith(ROOT + os.sep) or not os.path.isfile(file):
            return self.reply(404)
        body = open(file, "rb").read()
        etag = '"%s"' % hashlib.sha256(body).hexdigest()
        if self.headers.get("If-None-Match") == etag:
            return self.reply(304, etag=etag)
        self.reply(200, body, "application/xml" if file.endswith(".xml") else "application/octet-stream", etag)

    def do_POST(self):
        if urllib.parse.urlparse(self.path).path != REGISTER_API:
            return self.reply(404)
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            auth, body = request["auth"], request["body"]
            seed = SALT + body["timestamp"] + auth["anonUserId"] + auth["anonDeviceId"] + auth["clientAgentId"]
            digest = hashlib.sha512(seed.encode("utf-8") + bytes.fromhex(body["cnonce"])).digest()
        except (ValueError, KeyError, TypeError):
            return self.reply(400)
        if digest[0] or digest[1] or digest[2] & 0xC0 or digest.hex() != str(auth["apikey"]).lower():
            return self.reply(401)
        device_keys[auth["anonDeviceId"]] = auth["apikey"]
        self.reply(200, b"{}")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8741
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
