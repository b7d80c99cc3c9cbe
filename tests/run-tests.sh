#!/usr/bin/env bash
# Builds everything and runs the xunit tests under mono; installs mono, socat and gcc when missing.
# Prints one closing line "N passed, N failed" and exits non-zero when a test fails.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
if ! command -v mono >/dev/null || ! command -v socat >/dev/null || ! command -v gcc >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete socat gcc >/dev/null
fi
dotnet build -nologo -v q -c Debug Zenvibex.ObraNia.ChargingStation.slnx
out=tests/bin/Debug/net48
# Mono's SerialPort opens the tests' pseudo-terminals through the modem-control shim.
gcc -shared -fPIC -o "$out/ptyshim.so" stubs/ptyshim/ptyshim.c -ldl
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
(cd "$out" && LD_PRELOAD="$PWD/ptyshim.so" mono "$runner" Zenvibex.ObraNia.ChargingStation.Tests.dll -parallel none -noshadow -xml results.xml) | tee "$out/results.txt"
rc=${PIPESTATUS[0]}
set -e
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors", "0"))))
PY
exit $rc
