#!/usr/bin/env bash
# Builds the stand-in for Windows Remote Access into stubs/bin:
# librasapi32.dll.so (loaded for rasapi32.dll) and rasdial.exe.
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -O2 -Wall -shared -fPIC -o bin/librasapi32.dll.so rasapi32.c -lpthread
gcc -O2 -Wall -DRASDIAL_MAIN -o bin/rasdial.exe rasapi32.c -lpthread
