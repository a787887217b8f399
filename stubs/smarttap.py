#!/usr/bin/env python3
"""Stand-in for the SmartTap web API (another firm's server): answers
GET /location/{locationId}/transactions/{lastTransactionId}?page={page} from a JSON file holding a
list of transactions, read again on every request.
Usage: python3 stubs/smarttap.py PORT TOKEN LOCATIONID PAGESIZE REQUESTS_PER_60S JSONFILE"""
import http.server, json, re, sys, threading, time, urllib.parse

PORT, TOKEN, LOCATION, PAGE_SIZE, LIMIT, DATA = sys.argv[1], sys.argv[2], int(sys.argv[3]), int(sys.argv[4]), int(sys.argv[5]), sys.argv[6]
requests, lock = [], threading.Lock()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        with lock:
            now = time.monotonic()
            requests[:] = [t for t in requests if now - t < 60] + [now]
            limited = len(requests) > LIMIT
        url = urllib.parse.urlsplit(self.path)
        match = re.fullmatch(r"/location/(\d+)/transactions/(\d+)", url.path)
        if limited:
            return self.answer(429, {"message": "Too Many Requests"})
        if self.headers.get("Authorization") != "Bearer " + TOKEN:
            return self.answer(401, {"message": "Unauthenticated."})
        if not match or int(match[1]) != LOCATION:
            return self.answer(404, {"message": "Not found"})
        page = int(urllib.parse.parse_qs(url.query).get("page", ["0"])[0])
        with open(DATA) as f:
            after = sorted((t for t in json.load(f) if t["id"] > int(match[2])), key=lambda t: t["id"])
        last_page = max(0, (len(after) - 1) // PAGE_SIZE)
        self.answer(200, {"data": after[page * PAGE_SIZE:(page + 1) * PAGE_SIZE], "meta": {"last_page": last_page}})

    def answer(self, status, content):
        data = json.dumps(content).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", int(PORT)), Handler).serve_forever()
