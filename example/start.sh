#!/usr/bin/env bash
# Starts the example host under Mono: loads the sample geodatabase when it is not there (starting
# PostgreSQL), builds, and runs on a virtual display when there is no display.
# Arguments go to the host: [--job N] [--command] [--transactions] [--edit] [x y]
set -euo pipefail
cd "$(dirname "$0")"
PGPASSWORD=gdbhistory psql -h localhost -U gdbhistory -d gdbhistory -tAc "SELECT 1 FROM PARCELS" >/dev/null 2>&1 || bash load-sample.sh
dotnet build -v q HistoryInspectorHost.csproj >/dev/null
exe=bin/Debug/net48/HistoryInspectorHost.exe
if [ -n "${DISPLAY:-}" ]; then mono $exe "$@"; else xvfb-run -a mono $exe "$@"; fi
