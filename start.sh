#!/usr/bin/env bash
# Builds and starts UPyTool under Mono inside a network namespace with loopback alone (under Xvfb
# when there is no display), together with the stand-in board on UDP 127.0.0.1:48899, on the
# virtual serial port /dev/ttyUSB90 and for the search. The board works on a copy of
# stubs/Board/sample, whose folder is printed.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/Board/Board.csproj -nologo -v q
board_dir=$(mktemp -d /tmp/upytool-board.XXXXXX)
cp -r stubs/Board/sample/. "$board_dir"
echo "board storage: $board_dir"
run="MONO_IOMAP=all LD_PRELOAD=\$lib mono UPyTool.exe"
[ -n "${DISPLAY:-}" ] || run="MONO_IOMAP=all LD_PRELOAD=\$lib xvfb-run -a -s '-screen 0 1024x768x24' mono UPyTool.exe"
exec unshare --net bash -c "
  ip link set lo up
  trap 'kill \$(jobs -p) 2>/dev/null' EXIT
  lib=\$(stubs/Serial/serial.sh /tmp/upytool-board-tty)
  mono stubs/Board/bin/Debug/net48/Board.exe '$board_dir' --udp 48899 --serial /tmp/upytool-board-tty --search &
  cd UPyTool/bin/Debug/net48
  $run
"
