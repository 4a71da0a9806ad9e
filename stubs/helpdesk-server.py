#!/usr/bin/env python3
"""Stand-in for the helpdesk server's REST API (base <server>/api/v1/), a host that cannot be had
here. It keeps one customer account, its device tokens, tickets, articles and attachments in
memory, and serves only the calls that CalroTra.Core's ZammadClient makes.

    python3 stubs/helpdesk-server.py PORT LOGIN PASSWORD

Binds 127.0.0.1:PORT. Requests authenticate with Basic LOGIN:PASSWORD or with
"Token token=<secret>" for a token that POST user_access_token issued.
"""
import base64
import json
import re
import secrets
import sys
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

STATES = {"new": 1, "open": 2, "pending reminder": 3, "closed": 4, "merged": 5, "removed": 6, "pending close": 7}


class ApiError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


class Store:
    def __init__(self, login, password):
        self.lock = threading.Lock()
        self.login, self.password = login, password
        self.user = {"id": 1, "login": login, "firstname": login.capitalize(), "lastname": "",
                     "email": login + "@example.invalid"}
        self.tokens = {}
        self.tickets, self.articles, self.files = {}, {}, {}
        self.next_id = {"ticket": 1, "article": 1, "attachment": 1}

    def new_id(self, kind):
        n = self.next_id[kind]
        self.next_id[kind] = n + 1
        return n

    def authenticate(self, header):
        header = header or ""
        if header.startswith("Basic "):
            try:
                login, _, password = base64.b64decode(header[6:]).decode("utf-8").partition(":")
            except ValueError:
                login = password = None
            if login == self.login and password == self.password:
                return
        elif header.startswith("Token token=") and header[12:] in self.tokens:
            return
        raise ApiError(401, "authentication failed")

    def ticket(self, ticket_id):
        t = self.tickets.get(int(ticket_id))
        if t is None:
            raise ApiError(404, "Couldn't find Ticket with 'id'=%s" % ticket_id)
        return t

    def add_article(self, t, data):
        stamp = now()
        article = {"id": self.new_id("article"), "ticket_id": t["id"], "created_by_id": self.user["id"],
                   "from": (self.user["firstname"] + " " + self.user["lastname"]).strip(),
                   "sender": "Customer", "type": data.get("type") or "web",
                   "internal": bool(data.get("internal")), "body": data.get("body") or "",
                   "content_type": data.get("content_type") or "text/plain", "created_at": stamp,
                   "attachments": []}
        for f in data.get("attachments") or []:
            raw = base64.b64decode(f.get("data") or "")
            att_id = self.new_id("attachment")
            self.files[att_id] = raw
            article["attachments"].append({"id": att_id, "filename": f.get("filename") or "file",
                                           "size": str(len(raw)),
                                           "preferences": {"Content-Type": f.get("mime-type") or "application/octet-stream"}})
        self.articles.setdefault(t["id"], []).append(article)
        t["article_count"] += 1
        t["updated_at"] = stamp
        return article

    def create_ticket(self, data):
        if not data.get("title") or not isinstance(data.get("article"), dict):
            raise ApiError(422, "title and article are required")
        stamp = now()
        tid = self.new_id("ticket")
        t = {"id": tid, "number": str(26000 + tid), "title": data["title"], "state": "new",
             "state_id": STATES["new"], "group": "group %s" % data.get("group_id"),
             "customer_id": self.user["id"], "created_at": stamp, "updated_at": stamp, "article_count": 0}
        self.tickets[tid] = t
        self.add_article(t, data["article"])
        return t

    def reply(self, data):
        t = self.ticket(data.get("ticket_id") or 0)
        article = self.add_article(t, data)
        if t["state"] == "new":
            self.set_state(t, "open")
        return article

    def set_state(self, t, state):
        if state not in STATES:
            raise ApiError(422, "unknown state '%s'" % state)
        t["state"], t["state_id"], t["updated_at"] = state, STATES[state], now()
        return t

    def list_tickets(self, query):
        per_page = max(1, min(100, int(query.get("per_page", ["50"])[0])))
        page = max(1, int(query.get("page", ["1"])[0]))
        ordered = sorted(self.tickets.values(), key=lambda x: x["id"])
        return ordered[(page - 1) * per_page: page * per_page]


class Handler(BaseHTTPRequestHandler):
    store = None

    def route(self, method):
        url = urlsplit(self.path)
        path, query = url.path, parse_qs(url.query)
        if not path.startswith("/api/v1/"):
            raise ApiError(404, "no route for %s" % path)
        path = path[len("/api/v1/"):]
        s = self.store
        s.authenticate(self.headers.get("Authorization"))
        if method == "GET" and path == "users/me":
            return s.user
        if method == "POST" and path == "user_access_token":
            token = secrets.token_urlsafe(32)
            s.tokens[token] = self.body().get("name")
            return {"token": token}
        if method == "GET" and path == "tickets":
            return s.list_tickets(query)
        if method == "POST" and path == "tickets":
            return s.create_ticket(self.body())
        m = re.fullmatch(r"tickets/(\d+)", path)
        if m and method == "GET":
            return s.ticket(m.group(1))
        if m and method == "PUT":
            return s.set_state(s.ticket(m.group(1)), self.body().get("state"))
        if method == "POST" and path == "ticket_articles":
            return s.reply(self.body())
        m = re.fullmatch(r"ticket_articles/by_ticket/(\d+)", path)
        if m and method == "GET":
            return s.articles.get(s.ticket(m.group(1))["id"], [])
        m = re.fullmatch(r"ticket_attachment/(\d+)/(\d+)/(\d+)", path)
        if m and method == "GET":
            t = s.ticket(m.group(1))
            for a in s.articles.get(t["id"], []):
                if a["id"] == int(m.group(2)) and any(x["id"] == int(m.group(3)) for x in a["attachments"]):
                    return s.files[int(m.group(3))]
            raise ApiError(404, "Couldn't find attachment")
        raise ApiError(404, "no route for %s %s" % (method, path))

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            data = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            raise ApiError(400, "body is not JSON")
        if not isinstance(data, dict):
            raise ApiError(400, "body must be a JSON object")
        return data

    def handle_method(self, method):
        try:
            with self.store.lock:
                result = self.route(method)
            status = 201 if method == "POST" else 200
        except ApiError as e:
            status, result = e.status, {"error": str(e)}
        if isinstance(result, bytes):
            payload, ctype = result, "application/octet-stream"
        else:
            payload, ctype = json.dumps(result).encode("utf-8"), "application/json; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def do_GET(self):
        self.handle_method("GET")

    def do_POST(self):
        self.handle_method("POST")

    def do_PUT(self):
        self.handle_method("PUT")


def main():
    if len(sys.argv) != 4:
        sys.exit("usage: helpdesk-server.py PORT LOGIN PASSWORD")
    Handler.store = Store(sys.argv[2], sys.argv[3])
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("helpdesk stand-in on http://127.0.0.1:%d/api/v1/" % server.server_port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
