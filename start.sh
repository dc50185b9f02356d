#!/bin/sh
# Builds, starts the module stand-in (stubs/torridon_module.py) on a serial pseudo-terminal and on
# telnet 127.0.0.1 port 23 (port 23 needs root), then Torridon Terminal, under Xvfb when there is
# no display. Options given are passed to the stand-in (python3 stubs/torridon_module.py --help).
set -e
cd "$(dirname "$0")"
./build.sh
B="$PWD/build"
rm -f "$B/module.ctl" "$B/module.log"
mkfifo "$B/module.ctl"
python3 stubs/torridon_module.py --serial "$B/ttyTorridon" --telnet 127.0.0.1 "$@" \
    < "$B/module.ctl" > "$B/module.log" 2>&1 &
MODULE=$!
exec 3> "$B/module.ctl"
trap 'kill $MODULE 2>/dev/null' EXIT
until grep -q '^ready' "$B/module.log"; do
    kill -0 $MODULE 2>/dev/null || { cat "$B/module.log"; exit 1; }
    sleep 0.2
done
cat <<MSG
Module stand-in running; in the connection dialog choose
  Serial, port $B/ttyTorridon
  Telnet, host 127.0.0.1
Its log: $B/module.log. Control it with: echo mute > $B/module.ctl (or unmute)
MSG
RUN=""; [ -n "$DISPLAY" ] || RUN="xvfb-run -a"
LD_PRELOAD="$B/stubs/libptymodem.so" $RUN mono src/TorridonTerminal/bin/Debug/net48/TorridonTerminal.exe
