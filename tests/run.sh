#!/usr/bin/env bash
# Installs what is missing, builds the library and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."

packages="mono-devel libmono-system-web-services4.0-cil libmono-system-windows-forms4.0-cil"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $packages
fi

# The data folder that the installer creates; MONO_IOMAP maps the library's \ paths onto it.
mkdir -p /usr/share/zaldenor/client
export MONO_IOMAP=all

dotnet test tests/SelsaNix.Tests.csproj
