#!/usr/bin/env bash
# Builds everything and runs the tests against the services that scripts/services.sh starts.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
"$root/scripts/services.sh"
dotnet build -v q -nologo "$root/stubs/SamplePlugin" -o "$root/run/test-sources/Sample" >/dev/null
dotnet test "$root/tests" -nologo "$@"
