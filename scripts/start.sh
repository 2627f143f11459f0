#!/usr/bin/env bash
# Starts VellaZa.exe with the given arguments against the stub update server, with MariaDB running.
#   bash scripts/start.sh [-silent | -nobackup | -norvivex]
#   VELLAZA_DIR  the install folder it runs in (default: the build output, src/bin/Debug)
#   SITE         the folder the stub server serves (default: site); the update site is SITE/NorvivexRecorderServer_Ver8.0
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build src/VellaZa.csproj -nologo -v q
site="${SITE:-site}"
mkdir -p "$site"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/update_server.py "$site" "$port" 2>/dev/null &
trap "kill $!" EXIT
sleep 1
display=(); [ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
cd "${VELLAZA_DIR:-src/bin/Debug}"
# the self-update starts the downloaded VellaZaUpdate.exe and ends: keep the server and display until that copy ends too
http_proxy="http://127.0.0.1:$port" "${display[@]}" bash -c 'mono VellaZa.exe "$@"; while pgrep -f "VellaZaUpdate[.]exe" >/dev/null; do sleep 1; done' bash "$@"
