#!/bin/bash
# Builds and starts the server stand-in, then runs the example through it as HTTP proxy.
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-8089}
dotnet build example -v q -nologo
dotnet build stubs/Server -v q -nologo
dotnet stubs/Server/bin/Debug/net10.0/Server.dll "$PORT" &
SERVER=$!
trap 'kill $SERVER' EXIT
sleep 1
http_proxy=http://127.0.0.1:$PORT https_proxy=http://127.0.0.1:$PORT dotnet example/bin/Debug/net10.0/Example.dll "${1:-$(mktemp -d)}"
