#!/bin/sh
# Builds the add-in and the host, then starts the host: formulas on standard input, results out.
# Usage: sh examples/ExcelHost/start.sh [workbook.xlsx]   (needs a display: xvfb-run -a here)
set -e
HERE="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$HERE/ExcelHost.csproj" -v q -nologo >&2
exec mono "$HERE/bin/Debug/net48/ExcelHost.exe" "$@"
