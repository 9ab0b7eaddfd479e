#!/usr/bin/env bash
# Starts the launcher against the stand-in game server: builds both, writes the sample data (options
# go to stubs/sample/make_sample.py, e.g. --package files or --game-version 1.0.1), serves it on
# 127.0.0.1:38787 (the manifest's Dev hosts) and runs the launcher with runningtype=1. Lines typed
# here are page messages; the launcher's messages to the page are printed.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/Rennevex.Launcher.csproj -nologo -v q
dotnet build stubs/Server/StubServer.csproj -nologo -v q
python3 stubs/sample/make_sample.py sample-data --host http://127.0.0.1:38787 "$@"
mono stubs/Server/bin/Debug/net48/StubServer.exe sample-data 38787 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
out=src/bin/Debug/net48
printf '[Launcher]\r\nrunningtype=1\r\n' > "$out/config.ini"
cd "$out"
if [ -n "${DISPLAY:-}" ]; then
    mono Rennevex.Launcher.exe
else
    xvfb-run -a mono Rennevex.Launcher.exe
fi
