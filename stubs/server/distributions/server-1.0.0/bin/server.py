# Stand-in for the DravaNo Server: serves its admin API on localhost at the config's adminPort
# and exits after answering POST /admin/api/power?shutdown=true.
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

with open(sys.argv[2]) as config:
    port = int(re.search(r'adminPort:\s*(\d+)', config.read()).group(1))


class Admin(BaseHTTPRequestHandler):
    def do_POST(self):
        shutdown = self.path == '/admin/api/power?shutdown=true'
        self.send_response(200 if shutdown else 404)
        self.end_headers()
        self.server.shutting_down = shutdown


server = HTTPServer(('localhost', port), Admin)
server.shutting_down = False
while not server.shutting_down:
    server.handle_request()
