#!/usr/bin/env bash
# Starts the program on http://127.0.0.1:5080 after the services it needs, with the sample source plug-in
# in its source folder (run/sources). Health: /health; WebSocket: /ws.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
"$root/scripts/services.sh"
mkdir -p "$root/run/sources" "$root/run/temp"
dotnet build -v q -nologo "$root/stubs/SamplePlugin" -o "$root/run/sources/Sample" >/dev/null
export ApiConfig__SourcePath="$root/run/sources" ApiConfig__TempPath="$root/run/temp"
# The program stops itself cleanly to be started again (an ApiKey was written, or none came within five minutes):
# start it again after each clean stop. A failed start (non-zero exit) ends the script with its code, Ctrl+C too.
trap exit INT TERM
while :; do dotnet run --project "$root/src" "$@" || exit; done
