#!/usr/bin/env bash
# Starts the PelroNo service on a Linux machine with the stand-ins of stubs/: builds everything,
# starts the stand-in Torvedor server on 127.0.0.1:5080 and runs the service pointed at it, with the
# stand-in printer list (stubs/System.Management/printers.json) and a spool folder holding one
# folder per printer. The agent's data and the spool live under PELRONO_ROOT (a new temp folder
# unless set). Ctrl+C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PelroNo.slnx -nologo -v q
export PELRONO_ROOT=${PELRONO_ROOT:-$(mktemp -d)}
export PELRONO_SPOOL_DIR=$PELRONO_ROOT/spool
export PELRONO_WMI_PRINTERS=${PELRONO_WMI_PRINTERS:-$PWD/stubs/System.Management/printers.json}
grep -o '"Name": "[^"]*"' "$PELRONO_WMI_PRINTERS" | cut -d'"' -f4 |
  while read -r name; do mkdir -p "$PELRONO_SPOOL_DIR/$name"; done
export PATH=$PWD/stubs/msiexec:$PATH
dotnet stubs/TorvedorServer/bin/Debug/net10.0/TorvedorServer.dll --urls http://127.0.0.1:5080 &
server=$!
trap 'kill $server' EXIT
echo "Agent data and spool: $PELRONO_ROOT; stand-in server: http://127.0.0.1:5080"
PelroNo__Server=http://127.0.0.1:5080 dotnet PelroNo.Service/bin/Debug/net10.0/PelroNo.Service.dll
