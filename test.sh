#!/usr/bin/env bash
# Builds everything and runs the tests. The board library's tests talk to the stand-in board
# (stubs/cwiboard/board.py) through a pseudo-terminal, with serialline.c preloaded.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/cwiboard/bin
gcc -shared -fPIC -o stubs/cwiboard/bin/serialline.so stubs/cwiboard/serialline.c -ldl
export LD_PRELOAD="$PWD/stubs/cwiboard/bin/serialline.so"
dotnet test Muskelkraftmessung.sln
