#!/usr/bin/env bash
# Starts the stand-ins and runs the example against them:
#   bash examples/run.sh PRODUCT-KEY USER PASSWORD [SECONDS]
set -euo pipefail
cd "$(dirname "$0")/.."
source stubs/start.sh

build=$(dotnet build examples/Example.csproj -nologo 2>&1) || { echo "$build"; exit 1; }
CENTER_API_URL="$STUBS_URL" mono examples/bin/Debug/net48/Example.exe "$@"
