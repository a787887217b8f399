#!/usr/bin/env python3
"""Stand-in for a Webtap tap device on the network (not a real device): answers getoutput.cgi from
a semicolon CSV file (header output_id;timestamp;hac_id;session_id;event_type;tapmodule_name;
channel;dosage;amount), read again on every request.
Usage: python3 stubs/webtap.py PORT CSVFILE"""
import http.server, sys, urllib.parse

PORT, CSV = int(sys.argv[1]), sys.argv[2]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        try:
            if url.path != "/getoutput.cgi":
                raise ValueError("unknown request " + url.path)
            with open(CSV) as f:
                header, *rows = [line.strip() for line in f if line.strip()]
            if "id" in query:
                first = int(query["id"][0])
                rows = [r for r in rows if int(r.split(";")[0]) >= first]
            else:
                rows = rows[-1:]
            body = "OK\r\n" + "\r\n".join([header] + rows) + "\r\n"
        except (OSError, ValueError) as e:
            body = "ERROR\r\n" + str(e) + "\r\n"
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
