#!/bin/sh
# Starts the launcher on Linux with the Windows stand-ins of stubs/: builds them, puts the game
# stand-in where a locally built game lives (out/build/release/), explorer.exe on PATH and the
# user32 and dxgi libraries on the loader's path. Arguments go to the launcher (--self-test [path]).
root=$(cd "$(dirname "$0")" && pwd)
sh "$root/stubs/build.sh" || exit 1
mkdir -p "$root/out/build/release" && cp "$root/stubs/lanvaren_impact.exe" "$root/out/build/release/" || exit 1
export PATH="$root/stubs:$PATH"
export LD_LIBRARY_PATH="$root/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec dotnet run --project "$root/src" -- "$@"
