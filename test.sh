#!/usr/bin/env bash
# Builds the modem-line preload library, then builds everything and runs the tests under Xvfb
# with the library loaded, so the real SerialSession can open the device stand-in's port.
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -Wall -o stubs/bin/libmodemlines.so stubs/modemlines.c -ldl
xvfb-run -a env LD_PRELOAD="$PWD/stubs/bin/libmodemlines.so" dotnet test "$@"
