#!/usr/bin/env bash
# Builds the launcher, the stand-ins and the tests, then runs every test under Mono in a virtual
# display, with the launcher's per-user settings and registry in fresh temporary folders.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Rennevex.Launcher.Tests.csproj -nologo -v q
out=tests/bin/Debug/net48
rm -rf "$out/logs" "$out/Game" "$out/AppData" "$out/runtimes/web/assets/videos"
XDG_DATA_HOME=$(mktemp -d) MONO_REGISTRY_PATH=$(mktemp -d)
export XDG_DATA_HOME MONO_REGISTRY_PATH
cd "$out"
xvfb-run -a mono xunit.console.exe Rennevex.Launcher.Tests.dll -noshadow
