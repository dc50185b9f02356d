#!/bin/sh
# Builds everything and runs the tests under Xvfb; ends with "N passed, N failed".
set -e
cd "$(dirname "$0")"
./build.sh
mkdir -p build
PACKAGES=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
set +e
# Mono maps kernel32.dll to its own symbols, so that stand-in is preloaded; the others are found
# on LD_LIBRARY_PATH.
xvfb-run -a env LD_PRELOAD="$PWD/build/stubs/libptymodem.so $PWD/build/stubs/libkernel32.dll.so" \
    LD_LIBRARY_PATH="$PWD/build/stubs" \
    mono "$PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/TorridonTerminal.Tests/bin/Debug/net48/TorridonTerminal.Tests.exe -noshadow -xml build/results.xml
RC=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse('build/results.xml').getroot().find('assembly')
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed")
PY
exit $RC
