#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, and runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :97 -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 &
    xvfb=$!
    trap 'kill $xvfb' EXIT
    export DISPLAY=:97
    sleep 1
fi
dotnet test tests/HPUpdate.Tests "$@"
