#!/usr/bin/env bash
# Starts the app on its stand-ins: the Android host (stubs/Host, with the simulated controller) and
# the dealer/licence server stand-in (stubs/Server). Arguments: dealer accounts, each
# email:password:level (default none). Type the host's commands on stdin; `quit` ends.
set -euo pipefail
cd "$(dirname "$0")/.."

for name in dads.connect.example token.connect.example; do
    grep -qE "^127\.0\.0\.1[[:space:]]+(.*[[:space:]])?${name//./\\.}([[:space:]]|$)" /etc/hosts ||
        echo "127.0.0.1 $name" >> /etc/hosts
done

dotnet build stubs/Host/Host.csproj -nologo -v q
dotnet build stubs/Server/Server.csproj -nologo -v q

run=$(mktemp -d)
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --cert "$run/server.pem" --datasets "$run/datasets.txt" "$@" &
server=$!
trap 'kill $server 2>/dev/null || true; wait $server 2>/dev/null || true' EXIT

for _ in $(seq 1 150); do
    [ -s "$run/server.pem" ] && break
    kill -0 $server 2>/dev/null || { echo "The dealer server stand-in did not start." >&2; exit 1; }
    sleep 0.2
done
[ -s "$run/server.pem" ] || { echo "The dealer server stand-in wrote no certificate." >&2; exit 1; }
echo "Dealer server: data sets go to $run/datasets.txt; settings are kept in $run/settings.json"

SSL_CERT_FILE="$run/server.pem" FENTEVEX_SETTINGS="$run/settings.json" \
    dotnet stubs/Host/bin/Debug/net10.0/Host.dll stubs/controller.txt
