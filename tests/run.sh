#!/bin/sh
# Builds ZalteVan and its tests, the Win32 stand-in beside them, and runs the tests under Xvfb.
set -e
cd "$(dirname "$0")/.."
missing=""
for p in mono-devel libgdiplus xvfb xauth gcc libxtst-dev; do
    dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
[ -z "$missing" ] || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $missing; }
dotnet build tests/ZalteVan.Tests.csproj
stubs/build.sh tests/bin/Debug/net48
export CLIPBOARD_DIR="$(mktemp -d)" XDG_CONFIG_HOME="$(mktemp -d)" MONO_WINFORMS_XIM_STYLE=disabled
export XDG_OPEN_LOG="$(mktemp -u)" PATH="$PWD/stubs:$PATH"
out="$(mktemp)"
status=0
xvfb-run -a env LD_PRELOAD="$PWD/tests/bin/Debug/net48/libwin32.so" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/ZalteVan.Tests.dll -noappdomain > "$out" 2>&1 || status=$?
cat "$out"
# The runner's summary as the plain "N passed, N failed" line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" |
    { read -r total errors failed skipped && echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
exit $status
