#!/bin/sh
# Builds the program, its tests and the native stand-ins in stubs/ (into build/stubs), installing
# first what a new machine lacks (Debian's mono, WinForms, libgdiplus, Xvfb, gcc; NuGet packages
# come with the restore).
set -e
cd "$(dirname "$0")"
SUDO=""; [ "$(id -u)" = 0 ] || SUDO=sudo
NEED=""
for p in mono-devel libmono-system-windows-forms4.0-cil libgdiplus fonts-dejavu-core xvfb xauth gcc python3; do
    dpkg -s "$p" >/dev/null 2>&1 || NEED="$NEED $p"
done
if [ -n "$NEED" ]; then
    $SUDO apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $NEED >/dev/null
fi
mkdir -p build/stubs
gcc -shared -fPIC -O2 -Wall -o build/stubs/libptymodem.so stubs/ptymodem.c -ldl
gcc -shared -fPIC -O2 -Wall -o build/stubs/libUSER32.DLL.so stubs/user32.c
for LIB in kernel32 setupapi winusb; do
    gcc -shared -fPIC -O2 -Wall -D$(echo $LIB | tr a-z A-Z) -o build/stubs/lib$LIB.dll.so stubs/winusb_stack.c
done
dotnet build tests/TorridonTerminal.Tests -nologo -v q
