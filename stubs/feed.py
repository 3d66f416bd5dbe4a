#!/usr/bin/env python3
"""Stand-in for the community's server-list feed: an HTTP server on 127.0.0.1 that answers
?view=api&page=N&q=TEXT[&boosted=1] with the JSON that the program's Catalogue reads, from the
servers in servers.json beside this file. Usage: python3 stubs/feed.py PORT"""
import json, math, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

PAGE_SIZE = 8
SERVERS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "servers.json")


def catalogue(query):
    with open(SERVERS, encoding="utf-8") as source:
        servers = json.load(source)
    text = query.get("q", [""])[0].strip().lower()
    if text:
        servers = [s for s in servers if text in (s.get("name") or "").lower() or text in (s.get("map") or "").lower()]
    if query.get("boosted", [""])[0] == "1":
        servers = [s for s in servers if s.get("boosted") or s.get("boost_until")]
    pages = max(1, math.ceil(len(servers) / PAGE_SIZE))
    try:
        page = int(query.get("page", ["1"])[0])
    except ValueError:
        page = 1
    page = min(max(page, 1), pages)
    return {"game": "cstrike", "page": page, "pages": pages, "count": len(servers),
            "servers": servers[(page - 1) * PAGE_SIZE:page * PAGE_SIZE]}


class Feed(BaseHTTPRequestHandler):
    def do_GET(self):
        address = urlsplit(self.path)
        query = parse_qs(address.query)
        if address.path != "/" or query.get("view") != ["api"]:
            self.send_error(404)
            return
        body = json.dumps(catalogue(query)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Feed).serve_forever()
