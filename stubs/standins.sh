#!/usr/bin/env bash
# Starts and stops the stand-ins that the scheduler talks to (see README.md): the SQL Server
# stand-in and the HTTP one (control panel, central server, proxy for the fixed hosts, Telegram,
# SMTP), both on loopback ports named in rccp/Web.config.
#   stubs/standins.sh start <run folder> [http data folder]   (builds them, keeps their data and
#                                                              what they receive in the run folder)
#   stubs/standins.sh stop <run folder>
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${2:?run folder}
case "$1" in
start)
  mkdir -p "$run"
  run=$(cd "$run" && pwd)
  dotnet build -v q --nologo "$here/SqlServer" >"$run/build.log"
  dotnet build -v q --nologo "$here/Http" >>"$run/build.log"
  dotnet "$here/SqlServer/bin/Debug/net10.0/SqlServer.dll" --config "$here/rccp/Web.config" \
    --db "$run/rccp.db" >"$run/sqlserver.log" 2>&1 &
  echo $! >"$run/sqlserver.pid"
  dotnet "$here/Http/bin/Debug/net10.0/Http.dll" --config "$here/rccp/Web.config" \
    --data "${3:-$here/Http/data}" --out "$run" >"$run/http.log" 2>&1 &
  echo $! >"$run/http.pid"
  for _ in $(seq 1 120); do
    if grep -q listening "$run/sqlserver.log" && grep -q listening "$run/http.log"; then
      # Mono trusts the proxy's https certificates once the stand-in's authority is installed.
      if ! cmp -s "$here/Http/ca/rccp-standin-ca.crt" /usr/local/share/ca-certificates/rccp-standin-ca.crt; then
        sh "$here/Http/install-ca.sh" >"$run/install-ca.log" 2>&1
      fi
      exit 0
    fi
    kill -0 "$(cat "$run/sqlserver.pid")" && kill -0 "$(cat "$run/http.pid")" || break
    sleep 0.5
  done
  "$0" stop "$run"
  echo "stand-ins did not start: see $run" >&2
  exit 1
  ;;
stop)
  for name in sqlserver http; do
    if [ -f "$run/$name.pid" ]; then
      kill "$(cat "$run/$name.pid")" 2>/dev/null || true
      rm -f "$run/$name.pid"
    fi
  done
  ;;
esac
