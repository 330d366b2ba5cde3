#!/usr/bin/env bash
# Starts the KAFE stand-in on 127.0.0.1:5080 and the launcher pointed at it. Without a display it
# first starts Xvfb on :99 (drive it with DISPLAY=:99 xdotool ...).
set -e
cd "$(dirname "$0")"
dotnet build VelroVan.sln -v q -nologo
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -screen 0 1280x800x24 & export DISPLAY=:99
fi
dotnet stubs/KafeStub/bin/Debug/net10.0/KafeStub.dll --urls http://127.0.0.1:5080 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
VELROVAN_KAFE_URL=http://127.0.0.1:5080/ dotnet VelroVan/bin/Debug/net10.0/VelroVan.dll
