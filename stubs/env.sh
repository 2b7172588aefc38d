# Sourced by start.sh and test.sh: builds the C stand-ins and sets the environment that the
# program needs under Mono (shared/DESIGN.md, "The stand-ins").
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
mkdir -p "$stubs/bin"
gcc -shared -fPIC -O2 -o "$stubs/bin/libptyserial.so" "$stubs/ptyserial.c" -ldl
gcc -shared -fPIC -O2 -o "$stubs/bin/libuser32.so" "$stubs/user32.c"
export LD_PRELOAD="$stubs/bin/libptyserial.so"
export LD_LIBRARY_PATH="$stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# The registry that the program scans and the display stand-in registers in.
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$(mktemp -d)}"
