#!/bin/sh
# Builds, starts the module stand-in (stubs/torridon_module.py) on a serial pseudo-terminal, on
# telnet 127.0.0.1 port 23 (port 23 needs root) and on USB, then Torridon Terminal, under Xvfb when
# there is no display. Options given are passed to the stand-in (torridon_module.py --help).
set -e
cd "$(dirname "$0")"
./build.sh
B="$PWD/build"
rm -f "$B/module.ctl" "$B/module.log"
mkfifo "$B/module.ctl"
# The folder of USB devices, named by the setting the Windows USB stack stand-in reads
export TORRIDON_USB_DIR="$(mktemp -d /tmp/torridon-usb.XXXXXX)"
python3 stubs/torridon_module.py --serial "$B/ttyTorridon" --telnet 127.0.0.1 --usb "$TORRIDON_USB_DIR" "$@" \
    < "$B/module.ctl" > "$B/module.log" 2>&1 &
MODULE=$!
exec 3> "$B/module.ctl"
trap 'kill $MODULE 2>/dev/null; rm -rf "$TORRIDON_USB_DIR"' EXIT
until grep -q '^ready' "$B/module.log"; do
    kill -0 $MODULE 2>/dev/null || { cat "$B/module.log"; exit 1; }
    sleep 0.2
done
cat <<MSG
Module stand-in running; in the connection dialog choose
  Serial, port $B/ttyTorridon
  Telnet, host 127.0.0.1
  USB (no port needed)
Its log: $B/module.log. Control it with: echo mute > $B/module.ctl (or unmute, unplug, plug)
MSG
RUN=""; [ -n "$DISPLAY" ] || RUN="xvfb-run -a"
# Mono maps kernel32.dll to its own symbols, so that stand-in is preloaded with the pty one; the
# other Windows stand-ins are found on LD_LIBRARY_PATH.
LD_PRELOAD="$B/stubs/libptymodem.so $B/stubs/libkernel32.dll.so" LD_LIBRARY_PATH="$B/stubs" \
    $RUN mono src/TorridonTerminal/bin/Debug/net48/TorridonTerminal.exe
