#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, and runs every test under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
if [ -z "${DISPLAY:-}" ]; then
    # Xvfb picks a free display and writes its number to the pipe.
    exec 3< <(Xvfb -displayfd 1 -screen 0 1024x768x24 -nolisten tcp 2>/dev/null)
    xvfb=$!
    trap 'kill $xvfb' EXIT
    read -r number <&3
    export DISPLAY=:$number
fi
dotnet test tests/HPUpdate.Tests "$@"
