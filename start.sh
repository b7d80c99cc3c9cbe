#!/usr/bin/env bash
# Starts the charging station on this machine with its stand-ins: bash start.sh [ServiceStarter args]
# (e.g. "bash start.sh 50", the launch number the OS passes). The run folder (RUN_DIR, default ./run)
# holds the station's files as NANDFlash on the device does, the registry, the LCD (LCD.txt), the
# logs, and the links COM1 (Modbus bus) and COM2 (RFID reader) to pseudo-terminals whose other ends
# the device stand-ins hold. SKIP_BUILD=1 skips the build. Stops what it started when ServiceStarter ends.
set -e
top=$(cd "$(dirname "$0")" && pwd)
run=$(mkdir -p "${RUN_DIR:-$top/run}" && cd "${RUN_DIR:-$top/run}" && pwd)
[ -n "$SKIP_BUILD" ] || dotnet build -nologo -v q "$top/Zenvibex.ObraNia.ChargingStation.slnx" >&2
# The programs are copied anew; the station's files (NANDFlash) only when the run folder has none yet.
for d in "$top"/ServiceStarter/bin/Debug/net48 "$top"/stubs/Devices/bin/Debug/net48 "$top"/examples/*/bin/Debug/net48; do
  if [ -d "$d" ]; then find "$d" -mindepth 1 -maxdepth 1 ! -name NANDFlash -exec cp -r {} "$run"/ \; ; fi
done
[ -d "$run/NANDFlash" ] || cp -r "$top"/ServiceStarter/NANDFlash "$run"/
[ -f "$run/libcoredll.so" ] || gcc -shared -fPIC -o "$run/libcoredll.so" "$top/stubs/coredll/coredll.c"
[ -f "$run/ptyshim.so" ] || gcc -shared -fPIC -o "$run/ptyshim.so" "$top/stubs/ptyshim/ptyshim.c" -ldl
# The device's built-in drivers key, which every Windows CE image has.
mkdir -p "$run/registry/LocalMachine/drivers/builtin"
cd "$run"
export MONO_REGISTRY_PATH="$run/registry" HOME="$run" LD_LIBRARY_PATH="$run${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
pids=()
station=
# Stops the stand-ins and, when the start is cut short, the station and the services it started.
stop() { [ -z "$station" ] || kill -- -"$station" 2>/dev/null; kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT
for link in COM1:modbus COM2:rfid; do
  rm -f "${link%%:*}" "${link##*:}-dev"
  socat pty,raw,echo=0,link="${link%%:*}" pty,raw,echo=0,link="${link##*:}-dev" & pids+=($!)
done
for f in COM1 COM2 modbus-dev rfid-dev; do while [ ! -e "$f" ]; do sleep 0.1; done; done
export LD_PRELOAD="$run/ptyshim.so"
# A meter on slave 2 (230 V, 10 A, 1234.5 kWh), the socket controller's (1) and light driver's (3) versions.
mono Devices.exe modbus modbus-dev 2:16=f230 2:82=f10 2:352=f1234.5 3:10=0x0100 1:10=0x0102 1:11=0x0300 > modbus.log 2>&1 & pids+=($!)
mono Devices.exe rfid rfid-dev --card-file rfid-card --eeprom rfid-eeprom > rfid.log 2>&1 & pids+=($!)
mono Devices.exe centralsystem 8180 04A1B2C3 > centralsystem.log 2>&1 & pids+=($!)
for ready in "modbus.log:Modbus bus on" "rfid.log:RFID reader on"; do until grep -qs "${ready#*:}" "${ready%%:*}"; do sleep 0.1; done; done
until (exec 3<>/dev/tcp/127.0.0.1/8180) 2>/dev/null; do sleep 0.1; done
# ServiceStarter and the services it starts run in a process group of their own; the stand-ins serve
# them until the last of them ends.
setsid mono ServiceStarter.exe "$@" & station=$!
# A car arrives once the charging service listens for it.
(until (exec 3<>/dev/tcp/127.0.0.1/15118) 2>/dev/null; do sleep 0.5; done; mono Devices.exe ev 15118 > ev.log 2>&1) & pids+=($!)
set +e
wait $station
rc=$?
while pgrep -g "$station" >/dev/null; do sleep 1; done
exit $rc
