# Sourced by tests/run.sh and examples/run.sh from the checkout's root: installs the Debian packages
# that are missing, prepares the data folder and the environment, and starts the stand-in server,
# which stops when the sourcing script ends.

packages="mono-devel libmono-system-web-services4.0-cil libmono-system-windows-forms4.0-cil busybox sudo net-tools"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $packages
fi

# The data folder that the installer creates; MONO_IOMAP maps the library's \ paths onto it.
mkdir -p /usr/share/zaldenor/client
export MONO_IOMAP=all
# A classic-format ifconfig first on PATH, and the stand-in of the appliance's changeip.sh.
export PATH="$PWD/stubs/bin:$PATH" ZALDENOR_DIR="$PWD/stubs"

port=${STUBS_PORT:-18930}
python3 stubs/server.py "$port" >stubs/server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
export STUBS_URL="http://127.0.0.1:$port/"
until grep -q "^stand-in servers on" stubs/server.log; do
    kill -0 $server 2>/dev/null || { cat stubs/server.log; exit 1; }
    sleep 0.1
done
