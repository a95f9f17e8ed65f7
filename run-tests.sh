#!/bin/bash
# Builds the native stand-ins and everything else, and runs the tests (under Xvfb, with the pty shim
# that Mono's SerialPort needs).
# Extra arguments go to `dotnet test`, e.g. ./run-tests.sh --filter StorageTests
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/libptyshim.so stubs/ptyshim.c -ldl
gcc -shared -fPIC -O2 -o stubs/libkernel32.so stubs/kernel32.c
export MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/libptyshim.so"
xvfb-run -a dotnet test EMVLumo.slnx "$@"
