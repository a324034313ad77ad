#!/bin/sh
# Stand-in for the DravaNo Server's start script (the Java server can't be had here),
# run by the service as: server.bat server <config path>. exec keeps the server's pid.
exec python3 "$(dirname "$0")/server.py" "$@"
