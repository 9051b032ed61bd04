#!/usr/bin/env bash
# Builds everything, starts the stand-in server and runs the example on the given .3dm (else a new document).
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH="$PWD/stubs/bin:$PATH"
dotnet build FennoNex.slnx -v quiet -nologo
(cd stubs/Server/bin/Debug/net10.0 && exec dotnet FennoNex.StandInServer.dll) > server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
for i in $(seq 150); do curl -sf http://127.0.0.1:5077/.well-known/openid-configuration > /dev/null && break; sleep 0.2; done
dotnet example/bin/Debug/net8.0-windows/Example.dll "$@"
