"""Stand-in for the log server: `python3 stubs/logserver.py PORT` listens on 127.0.0.1:PORT, prints
each line of each post after that post's X-App, X-Env and X-Device values, tab-separated, and
answers 200."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class LogHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode()
        sender = [self.headers.get(name, '') for name in ('X-App', 'X-Env', 'X-Device')]
        for line in body.splitlines():
            print('\t'.join(sender + [line]), flush=True)
        self.send_response(200)
        self.end_headers()

    def log_message(self, *args):
        pass


HTTPServer(('127.0.0.1', int(sys.argv[1])), LogHandler).serve_forever()
