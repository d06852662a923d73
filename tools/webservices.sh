#!/bin/bash
# Starts the stand-in web services (stubs/WebServices, served by stubs/WebServiceHost) in the background on
# 127.0.0.1, port DRARANIA_WS_PORT (default 8731); does nothing when they already run. `webservices.sh stop` stops them.
# The host's log, and the Logs folder of the server classes, are in DRARANIA_WS_DIR (default ~/.config/DraraNia/WebServices).
set -e
cd "$(dirname "$0")/.."
PORT=${DRARANIA_WS_PORT:-8731}
DIR=${DRARANIA_WS_DIR:-$HOME/.config/DraraNia/WebServices}
SITE=$PWD/stubs/WebServices
mkdir -p "$DIR"
# answers 0 when GET /$1 answers 200
get() {
  exec 3<>/dev/tcp/127.0.0.1/$PORT || return 1
  printf 'GET /%s HTTP/1.0\r\nHost: 127.0.0.1:%s\r\n\r\n' "$1" "$PORT" >&3
  local status; read -r status <&3 || true; exec 3<&-
  [[ "$status" == *" 200 "* ]]
}
if [ "$1" = stop ]; then
  [ -f "$DIR/host.pid" ] && kill "$(cat "$DIR/host.pid")" 2>/dev/null || true
  rm -f "$DIR/host.pid"
  exit 0
fi
# answers 0 when every service of the site answers
all() { for f in "$SITE"/*.asmx; do get "$(basename "$f")" || return 1; done; }
if all 2>/dev/null; then exit 0; fi
[ -f "$SITE/bin/WebServiceHost.exe" ] || dotnet build stubs/WebServiceHost/WebServiceHost.csproj
(cd "$DIR"; nohup mono "$SITE/bin/WebServiceHost.exe" "$PORT" "$SITE" >>"$DIR/host.log" 2>&1 </dev/null & echo $! >"$DIR/host.pid")
# the first requests compile the services and their help pages
for i in $(seq 1 60); do get FTSubscriptionProviderService.asmx 2>/dev/null && break; sleep 1; done
for f in "$SITE"/*.asmx; do get "$(basename "$f")" || { echo "web services: $(basename "$f") does not answer, see $DIR/host.log" >&2; exit 1; }; done
echo "web services on http://127.0.0.1:$PORT/"
