#!/usr/bin/env bash
# Runs every test: starts the Swish stand-in and the store (stubs/start.sh), runs the xunit tests, stops both.
set -uo pipefail
cd "$(dirname "$0")/.."
LOG=$(mktemp)
setsid bash stubs/start.sh >"$LOG" 2>&1 &
PGID=$!
trap 'kill -- -$PGID 2>/dev/null || true' EXIT
for _ in $(seq 300); do curl -sf -o /dev/null http://127.0.0.1:5080/ && break; sleep 1; done
if ! curl -sf -o /dev/null http://127.0.0.1:5080/; then cat "$LOG"; echo "store did not start"; exit 1; fi
dotnet test tests --no-build
RC=$?
[ $RC -eq 0 ] || tail -n 100 "$LOG"
exit $RC
