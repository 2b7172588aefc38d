#!/usr/bin/env bash
# Starts the program under Mono with the stand-ins from stubs/. With a model, a display
# stand-in plays that model on a pseudo-terminal while the program runs:
#   ./start.sh [MODEL VERSION [--pid PID] [--loader]]
set -euo pipefail
cd "$(dirname "$0")"
source stubs/env.sh
dotnet build src/HPUpdate.csproj -nologo -v q
if [ $# -gt 0 ]; then
    dotnet build stubs/PoleDisplay/PoleDisplay.csproj -nologo -v q
    coproc DISPLAY_STANDIN { exec mono stubs/PoleDisplay/bin/Debug/net48/PoleDisplay.exe "$@"; }
    read -r line <&"${DISPLAY_STANDIN[0]}"
    echo "display stand-in: $line"
    # The stand-in's further lines: the product id and tables it stores, its flash file.
    sed 's/^/display stand-in: /' <&"${DISPLAY_STANDIN[0]}" &
    standin_in=${DISPLAY_STANDIN[1]}
fi
mono src/bin/Debug/net48/HPUpdate.exe
if [ -n "${standin_in:-}" ]; then
    # Closing its standard input ends the stand-in, which removes its registration.
    exec {standin_in}>&-
    wait
fi
