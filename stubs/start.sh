#!/usr/bin/env bash
# Builds the scheduler, starts the stand-ins (standins.sh) and then the scheduler from a console,
# in its folder of the stand-in control panel root. Ctrl+C stops the scheduler, then the stand-ins.
#   stubs/start.sh [run folder]   (default stubs/run: the database file and what the stand-ins got)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${1:-$here/run}
dotnet build -v q --nologo "$here/../src"
"$here/standins.sh" start "$run"
trap '"$here/standins.sh" stop "$run"' EXIT
cd "$here/rccp/Fensatix/bin"
MONO_IOMAP=all mono Scheduler.exe --console
