#!/usr/bin/env python3
"""Stand-in for the Office 365 REST services that 008_GalreTix's Office365Rest calls: the agent
server's token address, the service-status API and the Graph users, groups, domains and CSV
reports. It serves one tenant from a data file (sample: tenant.json beside this file), read anew
at each request, on 127.0.0.1 only.

Usage: python3 stubs/Office365/server.py <tenant.json> [port]   (port 0 or none: a free one;
the first line printed is "port N"). Point the agent at it with the registry value
ServerInfo\\O365ApiUrl=http://127.0.0.1:N (it replaces the scheme and host of every address).

  GET .../GetOf365AccessToken?...          200, tokens in the headers statusat and reportsat
  GET /api/v1.0/<tenant>/ServiceComms/CurrentStatus   {"value": services}   (statusat token)
  GET /v1.0/users | /v1.0/groups | /v1.0/domains       {"value": [...]}      (reportsat token)
  GET /v1.0/reports/<name>(...)            the rows of reports.<name> as CSV (reportsat token)
A wrong token gives 401, another tenant or an unknown path or report 404.
"""
import json, secrets, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

TOKENS = {"statusat": secrets.token_hex(16), "reportsat": secrets.token_hex(16)}


def to_csv(rows):
    header = []
    for row in rows:
        header += [k for k in row if k not in header]
    def cell(value):
        text = str(value)
        return '"' + text.replace('"', '""') + '"' if any(c in text for c in ',"\n') else text
    lines = [",".join(cell(h) for h in header)]
    lines += [",".join(cell(row.get(h, "")) for h in header) for row in rows]
    return "\ufeff" + "\r\n".join(lines) + "\r\n"


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body="", content_type="application/json", headers=None):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        with open(self.server.data_file, encoding="utf-8") as f:
            tenant = json.load(f)
        path = unquote(urlsplit(self.path).path)
        parts = [p for p in path.split("/") if p]
        if parts and parts[-1] == "GetOf365AccessToken":
            return self.answer(200, "", "text/plain", TOKENS)
        token = (self.headers.get("Authorization") or "").replace("Bearer ", "", 1)
        if parts[:2] == ["api", "v1.0"] and parts[3:] == ["ServiceComms", "CurrentStatus"]:
            if token != TOKENS["statusat"]:
                return self.answer(401, '{"error":"invalid token"}')
            if parts[2] != tenant.get("tenant"):
                return self.answer(404, '{"error":"no such tenant"}')
            return self.answer(200, json.dumps({"value": tenant.get("services", [])}))
        if parts[:1] == ["v1.0"] and len(parts) >= 2:
            if token != TOKENS["reportsat"]:
                return self.answer(401, '{"error":"invalid token"}')
            if len(parts) == 2 and parts[1] in ("users", "groups", "domains"):
                return self.answer(200, json.dumps({"value": tenant.get(parts[1], [])}))
            report = parts[2].split("(")[0] if parts[1] == "reports" and len(parts) == 3 else None
            if report in tenant.get("reports", {}):
                return self.answer(200, to_csv(tenant["reports"][report]), "text/csv")
        return self.answer(404, '{"error":"not found"}')

    def log_message(self, fmt, *args):
        sys.stderr.write("o365 stand-in: " + (fmt % args) + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    server.data_file = sys.argv[1]
    print("port %d" % server.server_address[1], flush=True)
    server.serve_forever()
