#!/usr/bin/env bash
# Builds everything and runs all tests. Installs what a new machine lacks (run as root).
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v python3 >/dev/null || missing+=(python3)
command -v update-ca-certificates >/dev/null || missing+=(ca-certificates)
command -v wine >/dev/null || missing+=(wine wine64)
command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

dotnet build ProSimGsxBridge.sln

# The update-server stand-in's TLS certificate: made now, trusted in the machine's store.
certificates=.artifacts/update-server-certificate
dotnet stubs/UpdateServer/bin/Debug/net10.0/UpdateServerStandIn.dll --make-certificate "$certificates"
cp "$certificates/update-server.crt" /usr/local/share/ca-certificates/prosim-gsx-bridge-update-server.crt
update-ca-certificates >/dev/null
export UPDATE_SERVER_CERTIFICATE="$PWD/$certificates/update-server.pfx"

dotnet test tests/ProSimGsxBridge.Tests --no-build

# The Windows parts: a self-contained test executable under Wine, with Xvfb for a display.
dotnet publish tests/ProSimGsxBridge.Tray.Tests -c Release -o .artifacts/tray-tests
WINEDEBUG=-all xvfb-run -a wine .artifacts/tray-tests/ProSimGsxBridge.Tray.Tests.exe
