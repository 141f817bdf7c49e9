#!/usr/bin/env bash
# Builds everything and runs all tests. Installs what a new machine lacks (run as root).
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v python3 >/dev/null || missing+=(python3)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

dotnet build ProSimGsxBridge.sln
dotnet test tests/ProSimGsxBridge.Tests --no-build
