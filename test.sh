#!/bin/sh
# Builds the launcher, the stand-ins of stubs/ and the tests, and runs the tests against the
# stand-ins: explorer.exe on PATH, the user32 and dxgi libraries on the loader's path.
root=$(cd "$(dirname "$0")" && pwd)
sh "$root/stubs/build.sh" || exit 1
export PATH="$root/stubs:$PATH"
export LD_LIBRARY_PATH="$root/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec dotnet test "$root/tests" "$@"
