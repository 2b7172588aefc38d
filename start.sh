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
    exec {standin_out}<&"${DISPLAY_STANDIN[0]}"
    read -r line <&$standin_out
    echo "display stand-in: $line"
    # The stand-in's further lines: the product id and tables it stores, its flash file.
    sed -u 's/^/display stand-in: /' <&$standin_out &
fi
mono src/bin/Debug/net48/HPUpdate.exe
if [ $# -gt 0 ]; then
    # Closing its standard input ends the stand-in, which removes its registration.
    eval "exec ${DISPLAY_STANDIN[1]}>&-"
    wait
fi
