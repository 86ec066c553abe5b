#!/usr/bin/env bash
# Starts the OpenTIE Launcher under Mono against the stand-in release server in stubs/update-server,
# which serves a sample release: the stand-in game client (stubs/game) and the sample packs (stubs/samples).
# Arguments pass to the launcher (an opentie:// link, --check-only --root R --result F, ...).
# OPENTIE_STUB_PORT sets the server's port (8443).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state="$here/.run"
port=${OPENTIE_STUB_PORT:-8443}
dotnet build "$here/../src/OpenTIE-Launcher.csproj" -nologo -v q >/dev/null
dotnet build "$here/game/OpenTIE.csproj" -nologo -v q >/dev/null
mkdir -p "$state"
if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
cert-sync --user --quiet "$state/cert.pem"
# Mono knows only IANA zone ids; the launcher asks for the Windows id of the Pacific zone.
if [ ! -f "$state/zoneinfo/Pacific Standard Time" ]; then
  mkdir -p "$state/zoneinfo"
  cp -r /usr/share/zoneinfo/. "$state/zoneinfo/"
  cp /usr/share/zoneinfo/America/Los_Angeles "$state/zoneinfo/Pacific Standard Time"
fi
export TZDIR="$state/zoneinfo"
python3 "$here/update-server/server.py" publish "$state/server" --base "https://localhost:$port" \
  --client "$here/game/bin/Debug/net48" --hd "$here/samples/hd" --data "$here/samples/data"
python3 "$here/update-server/server.py" serve "$state/server" --port "$port" --cert "$state/cert.pem" --key "$state/key.pem" 2>"$state/server.log" &
server=$!
trap 'kill $server' EXIT
sleep 1
export OPENTIE_UPDATE_SERVER="https://localhost:$port/opentie-updates/"
code=0
mono "$here/../src/bin/Debug/net48/OpenTIE-Launcher.exe" "$@" || code=$?
# A launcher that updated itself restarts with --wait-pid: keep the server up for it.
while pgrep -f "OpenTIE-Launcher.exe --wait-pid" >/dev/null; do sleep 1; done
exit $code
