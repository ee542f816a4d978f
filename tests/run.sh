#!/usr/bin/env bash
# Installs what this machine lacks (Mono, Xvfb), starts PostgreSQL and loads the sample
# geodatabase, then builds everything and runs the tests under Mono on a virtual display.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb >/dev/null
fi
bash example/load-sample.sh
xvfb-run -a dotnet test tests
