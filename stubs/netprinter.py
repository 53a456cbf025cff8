#!/usr/bin/env python3
"""Stand-in for a network receipt printer (ESC/POS over TCP, usually port 9100) on machines without one.

Listens on 127.0.0.1 at the given port and saves each connection's bytes as one job file in the given folder.
Usage: stubs/netprinter.py [port=9100] [folder=./printer-jobs]
"""
import os
import socketserver
import sys
import time

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 9100
FOLDER = sys.argv[2] if len(sys.argv) > 2 else "printer-jobs"


class Job(socketserver.StreamRequestHandler):
    count = 0

    def handle(self):
        data = self.rfile.read()
        Job.count += 1
        path = os.path.join(FOLDER, "job-%d-%03d.bin" % (int(time.time()), Job.count))
        with open(path, "wb") as f:
            f.write(data)
        print("job of %d bytes saved as %s" % (len(data), path), flush=True)


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Job) as server:
        print("receipt printer stand-in on 127.0.0.1:%d, jobs go to %s" % (PORT, FOLDER), flush=True)
        server.serve_forever()
