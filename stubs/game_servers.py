#!/usr/bin/env python3
"""Stand-in for the Lineage II login and game servers; not part of the launcher.

Accepts TCP connections on 127.0.0.1 and closes them: the launcher's status cards only time the
connection. Stop it (Ctrl+C) and both cards show OFFLINE at the next check.
Usage: python3 stubs/game_servers.py [login port] [game port]   (2106 and 7777 unless given)
"""
import socketserver
import sys
import threading


def main():
    ports = [int(x) for x in sys.argv[1:3]] or [2106, 7777]
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    servers = [socketserver.ThreadingTCPServer(("127.0.0.1", port), socketserver.BaseRequestHandler) for port in ports]
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("login and game server stand-ins on 127.0.0.1 ports %s" % ", ".join(map(str, ports)), flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
