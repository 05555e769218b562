#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono and Xvfb, inside a network namespace
# that has loopback alone, with the virtual serial port's ioctl library preloaded.
# Prints "N passed, N failed" and exits non-zero on any failure.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -nologo -v q || exit 1
lib=$(bash stubs/Serial/serial.sh) || exit 1
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
cd tests/bin/Debug/net48
unshare --net bash -c "ip link set lo up && MONO_IOMAP=all xvfb-run -a -s '-screen 0 1024x768x24' env LD_PRELOAD='$lib' mono --debug '$runner' Tests.dll -parallel none $*" 2>&1 | tee /tmp/upytool-tests.log
status=${PIPESTATUS[0]}
rm -rf "$HOME/upytool-test"
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' /tmp/upytool-tests.log | tail -1)
total=$(echo "$summary" | sed 's/Total: \([0-9]*\).*/\1/'); errors=$(echo "$summary" | sed 's/.*Errors: \([0-9]*\).*/\1/'); failed=$(echo "$summary" | sed 's/.*Failed: \([0-9]*\)/\1/')
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - failed - errors)) passed, $((failed + errors)) failed"
[ "$status" -eq 0 ] && [ "$((failed + errors))" -eq 0 ]
