#!/bin/sh
# Builds the user32 and dxgi stand-ins into stubs/build/ as user32.dll.so and dxgi.dll.so,
# the names .NET tries for DllImport("user32.dll") and DllImport("dxgi.dll") on Linux.
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$stubs/build"
for lib in user32 dxgi; do
    cc -shared -fPIC -O2 -Wall -o "$stubs/build/$lib.dll.so" "$stubs/$lib.c" || exit 1
done
