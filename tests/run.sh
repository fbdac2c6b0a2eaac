#!/usr/bin/env bash
# Installs what is missing, starts the stand-ins, builds the library and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
source stubs/start.sh

dotnet test tests/SelsaNix.Tests.csproj
