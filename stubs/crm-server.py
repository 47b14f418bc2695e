#!/usr/bin/env python3
# Stand-in for the web API of a CRM server, for tries and tests: on 127.0.0.1 it answers
# GET /<organization>/api/data/v<version>/savedqueries?$filter=name eq '<view>' with the saved
# view's layout, from a seed file of organisations, views and their columns. It asks for Basic
# credentials and checks them against the seed file's users ("DOMAIN\user:password").
# Usage: python3 stubs/crm-server.py <port> [seed file, default stubs/crm-views.json]
import base64
import json
import os
import re
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

port = int(sys.argv[1])
seed_file = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "crm-views.json")
with open(seed_file) as f:
    seed = json.load(f)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Basic ") or base64.b64decode(auth[6:]).decode() not in seed["users"]:
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="crm"')
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        url = urllib.parse.urlparse(self.path)
        path = re.fullmatch(r"/([^/]+)/api/data/v[0-9.]+/savedqueries", url.path)
        name = re.fullmatch(r"name eq '(.*)'", urllib.parse.parse_qs(url.query).get("$filter", [""])[0])
        views = seed["organizations"].get(urllib.parse.unquote(path.group(1))) if path else None
        if views is None or not name:
            self.send_response(404)
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        wanted = name.group(1).replace("''", "'")
        value = [{"name": view, "layoutxml": "<grid name='resultset'><row name='result'>" +
                  "".join("<cell name='%s' />" % column for column in columns) + "</row></grid>"}
                 for view, columns in views.items() if view == wanted]
        body = json.dumps({"value": value}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
