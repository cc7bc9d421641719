#!/usr/bin/env bash
# Stand-in for the mat's controller board on its USB serial adapter. Builds the preload library
# (pty_modem_lines.c) that lets Mono open a pseudo-terminal, joins the stand-in device
# (PressureMatDevice, built by dotnet build) with socat to a pty linked as /dev/ttyUSB0, runs the
# command with the preload set, and stops the device afterwards. The device writes an accepted
# firmware image to $K144_IMAGE (default /tmp/k144-image.bin).
# Usage: bash stubs/run-with-device.sh frame.txt [frame.txt ...] -- command [args ...]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
frames=()
while [ $# -gt 0 ] && [ "$1" != -- ]; do frames+=("$(realpath "$1")"); shift; done
if [ ${#frames[@]} -eq 0 ] || [ $# -lt 2 ]; then
	echo "usage: $0 frame.txt [frame.txt ...] -- command [args ...]" >&2
	exit 2
fi
shift
link=/dev/ttyUSB0
export K144_IMAGE=${K144_IMAGE:-/tmp/k144-image.bin}
mkdir -p "$stubs/obj"
gcc -shared -fPIC -O2 -o "$stubs/obj/pty_modem_lines.so" "$stubs/pty_modem_lines.c" -ldl
socat PTY,link=$link,raw,echo=0 SYSTEM:"exec dotnet $stubs/bin/Debug/net10.0/PressureMatDevice.dll --image $K144_IMAGE ${frames[*]}" &
trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
for _ in $(seq 50); do [ -e $link ] && break; sleep 0.1; done
# Holding the pty open keeps socat going when the program closes the port.
sleep infinity <$link &
LD_PRELOAD=$stubs/obj/pty_modem_lines.so "$@"
