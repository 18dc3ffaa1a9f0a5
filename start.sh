#!/usr/bin/env bash
# Starts the program against the device stand-in: builds both and the modem-line preload
# library, joins the stand-in to a pseudo-terminal at /dev/ttyUSB90 with socat, runs the
# program with the library loaded, and stops the stand-in when the program exits.
set -e
cd "$(dirname "$0")"
port=/dev/ttyUSB90
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -Wall -o stubs/bin/libmodemlines.so stubs/modemlines.c -ldl
dotnet build AtConfig.slnx -nologo -v q
socat "PTY,link=$port,raw,echo=0" "EXEC:mono stubs/DeviceStub/bin/Debug/net48/DeviceStub.exe" &
stand_in=$!
trap 'kill $stand_in 2>/dev/null' EXIT
while [ ! -e "$port" ]; do sleep 0.1; done
LD_PRELOAD="$PWD/stubs/bin/libmodemlines.so" mono src/bin/Debug/net48/Solnevik.AtConfig.exe
