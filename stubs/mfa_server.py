#!/usr/bin/env python3
"""Stands in for the MFA server (not the real one), over HTTPS.

POST /owa/RestAPI/WindowsLogonTFA, the module's pre-authentication, answers {"status":"FALSE"} when the
request carries a trust value issued to that user, else {"status":"TRUE"} for users enrolled in MFA and
{"status":"FALSE"} for the others. GET /owa/WindowsLogonTFA?primaryAuthn=... checks the module's signed
record and shows Approve and Deny buttons that post a signed sig_response back to the MFA page.
Each call is logged to standard error."""
import argparse, base64, hashlib, hmac, html, json, secrets, ssl, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PRIMARY_AUTHN_COOKIE = "adssp-iis-mfa-temp-primaryauthn"
TRUST_SECONDS = 86400
trusted = {}  # trust value -> user it was issued to


def b64(text):
    return base64.b64encode(text.encode()).decode()


def mac(data):
    return hmac.new(args.key.encode(), data.encode(), hashlib.sha256)


def primary_authn(value):
    """The record that the module signed as CookieHandler.formatCookieValue does, or None."""
    parts = value.split("|")
    if len(parts) != 4 or parts[0] != PRIMARY_AUTHN_COOKIE or not parts[2].isdigit():
        return None
    expected = base64.b64encode(mac("|".join(parts[:3])).digest()).decode()
    if not hmac.compare_digest(expected, parts[3]) or int(parts[2]) < time.time():
        return None
    return {name: values[0] for name, values in parse_qs(base64.b64decode(parts[1]).decode()).items()}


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
        trust = trusted.get(form.get("ADSSPTrustCookie")) == user
        status = "TRUE" if user in args.enrolled and not trust else "FALSE"
        client = {name: value for name, value in self.headers.items() if name.upper().startswith("X-CLIENT-")}
        self.log_message("pre-authentication of %r (domain %r, trusted %s, headers %s): %s", user, domain, trust, client, status)
        self.reply(200, "application/json", json.dumps({"status": status}))

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/owa/WindowsLogonTFA":
            return self.send_error(404)
        record = primary_authn(parse_qs(url.query).get("primaryAuthn", [""])[0])
        if record is None or "username" not in record:
            self.log_message("MFA page refused: primaryAuthn missing, tampered or expired")
            return self.reply(403, "text/plain", "primaryAuthn is missing, tampered or expired")
        user = record["username"]
        token = secrets.token_urlsafe(16)
        trusted[token] = user
        content = "SUCCESS|%s|%d|%s:%d:true:/" % (b64(user), time.time(), token, TRUST_SECONDS)
        response = "ADSSPAUTH|" + b64(content)
        self.log_message("MFA page for %r", user)
        form = '<form method="post" action="%s"><input type="hidden" name="sig_response" value="%s">' \
               '<button type="submit">%s</button></form>'
        self.reply(200, "text/html", "<html><body><h1>Second factor for %s</h1>%s%s</body></html>" % (
            html.escape(user), form % (html.escape(args.mfa_page), response + "|" + mac(response).hexdigest(), "Approve"),
            form % (html.escape(args.mfa_page), "FAILURE", "Deny")))


parser = argparse.ArgumentParser(description=__doc__)
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--cert", required=True, help="PEM certificate for localhost")
parser.add_argument("--certkey", required=True, help="its PEM private key")
parser.add_argument("--key", required=True, help="the SecretKey shared with the module")
parser.add_argument("--mfa-page", required=True, help="URL of the module's MFA page")
parser.add_argument("--enrolled", default="", help="comma-separated users enrolled in MFA")
args = parser.parse_args()
args.enrolled = set(filter(None, args.enrolled.split(",")))

server = ThreadingHTTPServer(("localhost", args.port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.certkey)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
