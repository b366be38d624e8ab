#!/usr/bin/env bash
# Builds the library and runs all its tests.
# Installs what the tests need when it is missing, starts the services they use on 127.0.0.1,
# runs `dotnet test` over the solution, stops the services it started and exits non-zero when a test fails.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

apt_packages=()
started=()

need_apt() {
  for p in "$@"; do dpkg -s "$p" >/dev/null 2>&1 || apt_packages+=("$p"); done
}

stop_services() {
  for stop in "${started[@]}"; do eval "$stop" >/dev/null 2>&1 || true; done
}
trap stop_services EXIT

# What the tests call from outside.

# CSV/Excel import-export (#4): LibreOffice Calc for stubs/excelcnv.exe and for the tests' .xls workbook.
need_apt libreoffice-calc-nogui

if [ ${#apt_packages[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${apt_packages[@]}"
fi

# The services the tests use, on 127.0.0.1.

dotnet test QuaraDor.Practices.slnx
