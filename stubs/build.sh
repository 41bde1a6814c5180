#!/bin/sh
# Builds the user32 and dxgi stand-ins into stubs/build/ as user32.dll.so and dxgi.dll.so,
# the names .NET tries for DllImport("user32.dll") and DllImport("dxgi.dll") on Linux.
# user32's stand-in works on the X11 display, so it links libX11.
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$stubs/build"
cc -shared -fPIC -O2 -Wall -o "$stubs/build/user32.dll.so" "$stubs/user32.c" -lX11 || exit 1
cc -shared -fPIC -O2 -Wall -o "$stubs/build/dxgi.dll.so" "$stubs/dxgi.c" || exit 1
