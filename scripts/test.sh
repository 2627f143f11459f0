#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, builds and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
out=$(mktemp)
xvfb-run -a dotnet test tests/VellaZa.Tests.csproj 2>&1 | tee "$out"
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/tests: \2 passed, \1 failed/p' "$out"
