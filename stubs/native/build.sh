#!/bin/sh
# Builds the native stand-ins into site/bin, where Mono looks for the site's native libraries.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o ../../site/bin/libOle32.so ole32.c
