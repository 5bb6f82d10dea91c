#!/usr/bin/env python3
"""Stand-in for the metrics collector that SendMetric posts to, whose host can't be reached here.

Serves 127.0.0.1 on the port given as its argument: prints each POSTed JSON event on one line
and answers 204; a body that is not JSON gets 400. Point the actions at it with
JALVORA_METRICS_ENDPOINT=http://127.0.0.1:PORT/ (see README.md).
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            event = json.loads(body)
        except ValueError:
            self.send_response(400)
            self.end_headers()
            return
        print(json.dumps(event), flush=True)
        self.send_response(204)
        self.end_headers()


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
