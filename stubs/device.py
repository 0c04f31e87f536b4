#!/usr/bin/python3
"""
Plain stand-in for the NCI gateway, for running the upgrade tool where no device is at hand.
It is not the device and rebuilds none of it: it answers the tool's HTTP queries from the version
and manufacturer it was started with, prints each reset, and takes FTP uploads for user ADMIN
into a folder through pyftpdlib (Debian: python3-pyftpdlib).
"""
import argparse
import logging
import os
import tempfile
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

VERSION_QUERY = "FCC352014100010001"
MANUFACTURER_QUERY = "FCC352010C00010001"
RESET_QUERY = "F6C35101DA000100011A0000"


def main():
    parser = argparse.ArgumentParser(description="Plain stand-in for the NCI gateway.")
    parser.add_argument("--address", default="127.0.0.1", help="address to listen on")
    parser.add_argument("--http-port", type=int, default=80, help="0 takes a free port")
    parser.add_argument("--ftp-port", type=int, default=21, help="0 takes a free port")
    parser.add_argument("--version", default="04010203", help="firmware version, hex text")
    parser.add_argument("--manufacturer", default="00EF", help="manufacturer id, hex text")
    parser.add_argument("--password", default="PASSWORD_PLACEHOLDER", help="FTP password of ADMIN")
    parser.add_argument("--folder", help="where uploads go (default: a new temp folder)")
    args = parser.parse_args()
    folder = args.folder or tempfile.mkdtemp(prefix="device-")
    os.makedirs(folder, exist_ok=True)
    logging.basicConfig(level=logging.WARNING)

    authorizer = DummyAuthorizer()
    authorizer.add_user("ADMIN", args.password, folder, perm="elw")
    FTPHandler.authorizer = authorizer
    ftp = FTPServer((args.address, args.ftp_port), FTPHandler)

    class Device(BaseHTTPRequestHandler):
        def do_GET(self):
            query = parse_qs(urlparse(self.path).query)
            if query.get("x") == [VERSION_QUERY] or query.get("f") == [VERSION_QUERY]:
                body = args.version + "\n"
            elif query.get("x") == [MANUFACTURER_QUERY]:
                body = args.manufacturer + "\n"
            elif query.get("x") == [RESET_QUERY]:
                print("reset", flush=True)
                body = ""
            else:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", "text/plain")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body.encode())

        def log_message(self, format, *values):
            pass

    http = ThreadingHTTPServer((args.address, args.http_port), Device)
    print("HTTP on %s:%d, FTP on %s:%d, uploads in %s"
          % (args.address, http.server_port, args.address, ftp.address[1], folder), flush=True)
    threading.Thread(target=ftp.serve_forever, daemon=True).start()
    http.serve_forever()


if __name__ == "__main__":
    main()
