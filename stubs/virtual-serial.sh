#!/usr/bin/env bash
# Runs a command on a virtual serial line (needs root and socat). In a private mount namespace an
# empty tmpfs lies over /sys/class, so SerialPort.GetPortNames lists /dev/ttyUSB* links; with
# --unit LINK the stand-in unit (stubs/LiveUnit) is attached at LINK until the command ends.
# usage: virtual-serial.sh [--unit /dev/ttyUSBn [unit options...]] -- command...
set -euo pipefail
if [ -z "${VIRTUAL_SERIAL_NAMESPACE:-}" ]; then
  VIRTUAL_SERIAL_NAMESPACE=1 exec unshare -m --propagation private bash "$0" "$@"
fi
mount -t tmpfs none /sys/class
unit=()
while [ "$1" != "--" ]; do unit+=("$1"); shift; done
shift
if [ ${#unit[@]} -gt 0 ]; then
  here=$(cd "$(dirname "$0")" && pwd)
  dotnet build "$here/LiveUnit" -nologo -v q -o "$here/LiveUnit/bin/run" >&2
  log=$(mktemp)
  socat pty,raw,echo=0,link="${unit[1]}" EXEC:"dotnet $here/LiveUnit/bin/run/LiveUnit.dll ${unit[*]:2}" 2>"$log" &
  socat_pid=$!
  trap 'kill $socat_pid 2>/dev/null; wait $socat_pid 2>/dev/null || true; sed "s/^/unit: /" "$log" >&2; rm -f "$log"' EXIT
  for _ in $(seq 100); do grep -q "unit ready" "$log" && break; sleep 0.1; done
fi
"$@"
