"""Stand-in for the company's server talriza.example: not the real server. A static HTTPS file
server over one folder that the tester or a test fills (version.php, werbung/, downloads/, the
setup), on 127.0.0.1:443. It serves the files in the folder and nothing else.
Usage: server.py FOLDER CERT KEY"""
import http.server
import ssl
import sys
from functools import partial


class Handler(http.server.SimpleHTTPRequestHandler):
    def list_directory(self, path):
        self.send_error(404, "Not Found")
        return None


folder, cert, key = sys.argv[1:4]
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), partial(Handler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
