#!/usr/bin/env bash
# Stand-in start: builds everything, starts the Swish stand-in, then the store with the plugin. Ctrl-C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build SwishPayment.slnx -v q -nologo
rm -f stubs/Swish/out/ca-bundle.pem
dotnet run --no-build --project stubs/Swish &
SWISH=$!
trap 'kill $SWISH ${STORE:-} 2>/dev/null || true' EXIT INT TERM
for _ in $(seq 120); do [ -f stubs/Swish/out/ca-bundle.pem ] && break; sleep 0.5; done
SSL_CERT_FILE="$PWD/stubs/Swish/out/ca-bundle.pem" dotnet run --no-build --project stubs/Nop.Web &
STORE=$!
wait $STORE
