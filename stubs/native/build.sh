#!/bin/sh
# Builds the native stand-ins into site/bin, where Mono looks for the site's native libraries.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o ../../site/bin/libOle32.so ole32.c
gcc -shared -fPIC -O2 -o ../../site/bin/libObberaOpenDocument.so obberaopendocument.c viewerfile.c
gcc -shared -fPIC -O2 -o ../../site/bin/libMP4HB.so mp4hb.c viewerfile.c
gcc -shared -fPIC -O2 -o ../../site/bin/libgdi32.so gdi32.c /usr/lib/libgdiplus.so.0
gcc -shared -fPIC -O2 -o ../../site/bin/libuser32.so user32.c
cp ReposWeb.dll.config ../../site/bin/
