#!/bin/sh
# Stand-in for Windows: builds libwin32.so from win32.c and, beside each ZalteVan.exe in the
# folders given, the library and a ZalteVan.exe.config whose dllmap sends user32, kernel32 and
# gdi32 to it. Only for running under Mono; the Windows build never runs this.
set -e
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -Wall -o "$here/libwin32.so" "$here/win32.c" -pthread -lX11 -lXtst
for dir in "$@"; do
    cp "$here/libwin32.so" "$dir/"
    config="$dir/ZalteVan.exe.config"
    [ -f "$config" ] || printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n' > "$config"
    grep -q '<dllmap' "$config" || sed -i 's|</configuration>|  <dllmap dll="user32.dll" target="libwin32.so" />\n  <dllmap dll="kernel32.dll" target="libwin32.so" />\n  <dllmap dll="gdi32.dll" target="libwin32.so" />\n</configuration>|' "$config"
done
