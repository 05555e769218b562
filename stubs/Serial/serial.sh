#!/usr/bin/env bash
# The virtual serial port. Builds the ioctl library if needed and prints its path (a program that
# opens the port under Mono runs with LD_PRELOAD set to it); given PEER, also links a socat pty
# pair as /dev/ttyUSB90 (the program's end) and PEER (the board's end).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
lib="$here/bin/libptyioctl.so"
mkdir -p "$here/bin"
[ "$lib" -nt "$here/ptyioctl.c" ] || gcc -shared -fPIC -o "$lib" "$here/ptyioctl.c" -ldl
if [ $# -gt 0 ]; then
  socat pty,raw,echo=0,link=/dev/ttyUSB90 "pty,raw,echo=0,link=$1" >/dev/null 2>&1 &
  for _ in $(seq 50); do [ -e /dev/ttyUSB90 ] && [ -e "$1" ] && break; sleep 0.1; done
fi
echo "$lib"
