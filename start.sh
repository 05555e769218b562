#!/usr/bin/env bash
# Builds and starts UPyTool under Mono inside a network namespace with loopback alone,
# under Xvfb when there is no display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 002_UPyTool/UPyTool.csproj -nologo -v q
cd 002_UPyTool/bin/Debug/net48
run="MONO_IOMAP=all mono UPyTool.exe"
[ -n "${DISPLAY:-}" ] || run="xvfb-run -a -s '-screen 0 1024x768x24' $run"
exec unshare --net bash -c "ip link set lo up && $run"
