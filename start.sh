#!/usr/bin/env bash
# Starts the master stand-in and the desktop program under Xvfb, with its own data folder.
# Usage: bash start.sh [data-folder]   (xvfb-run comes with the Debian package xvfb)
set -euo pipefail
cd "$(dirname "$0")"
data="${1:-$PWD/.run-data}"
port="${CYROLIN_MASTER_PORT:-5080}"

mkdir -p "$data/CyroLin"
# A plain settings file is accepted and re-encrypted by the app on first read.
[ -f "$data/CyroLin/cyrolin.dat" ] || echo "{\"MasterUrl\":\"http://127.0.0.1:$port\"}" > "$data/CyroLin/cyrolin.dat"

dotnet build CyroLin.slnx -v q -nologo
dotnet run --no-build --project stubs/MasterStub -- --port "$port" &
master=$!
trap 'kill $master 2>/dev/null' EXIT

CYROLIN_DATA_ROOT="$data" xvfb-run -a -s "-screen 0 1280x800x24" dotnet run --no-build --project CyroLin.Desktop
