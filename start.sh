#!/bin/sh
# Builds and starts Torridon Terminal (under Xvfb when there is no display).
set -e
cd "$(dirname "$0")"
./build.sh
RUN=""; [ -n "$DISPLAY" ] || RUN="xvfb-run -a"
exec $RUN mono src/TorridonTerminal/bin/Debug/net48/TorridonTerminal.exe
