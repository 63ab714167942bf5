#!/usr/bin/env python3
"""Stands in for the MFA server (not the real one): answers the module's pre-authentication over HTTPS.

POST /owa/RestAPI/WindowsLogonTFA reads the form that the module sends and answers {"status":"TRUE"} for
users enrolled in MFA and {"status":"FALSE"} for the others. Each call is logged to standard error."""
import argparse, base64, json, ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, content_type, body):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path != "/owa/RestAPI/WindowsLogonTFA":
            return self.send_error(404)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        form = {name: values[0] for name, values in parse_qs(body, keep_blank_values=True).items()}
        user = base64.b64decode(form.get("loginName", "")).decode()
        domain = base64.b64decode(form.get("domain", "")).decode()
        status = "TRUE" if user in args.enrolled else "FALSE"
        client = {name: value for name, value in self.headers.items() if name.upper().startswith("X-CLIENT-")}
        self.log_message("pre-authentication of %r (domain %r, headers %s): %s", user, domain, client, status)
        self.reply(200, "application/json", json.dumps({"status": status}))


parser = argparse.ArgumentParser(description=__doc__)
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--cert", required=True, help="PEM certificate for localhost")
parser.add_argument("--certkey", required=True, help="its PEM private key")
parser.add_argument("--enrolled", default="", help="comma-separated users enrolled in MFA")
args = parser.parse_args()
args.enrolled = set(filter(None, args.enrolled.split(",")))

server = ThreadingHTTPServer(("localhost", args.port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.certkey)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
