#!/usr/bin/env bash
# Installs what is missing (Debian's Mono, Xvfb, gcc, the SMTP server...), builds the solution and the win32
# stand-in, and runs every test with xunit's console runner under Mono, in Xvfb, on the stand-ins of stubs/.
# Ends with the line "N passed, N failed"; exits non-zero when a test fails.
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-devel mono-4.0-service libmono-system-windows-forms4.0-cil libmono-system-management4.0-cil
  libmono-system-configuration-install4.0-cil libmono-system-serviceprocess4.0-cil xvfb xauth gcc make libx11-dev
  libpacparser-dev libcurl4-openssl-dev python3-aiosmtpd xdotool"
missing=$(for package in $packages; do dpkg -s "$package" >/dev/null 2>&1 || echo "$package"; done)
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

dotnet build TelneNor.sln -c Release
make -C stubs/win32

# The tests keep their registry and session table apart from the machine's.
run_dir=$PWD/.test-run
rm -rf "$run_dir"
mkdir -p "$run_dir"
export WIN32_STUB_STATE=$run_dir/win32-state
export MONO_REGISTRY_PATH=$run_dir/registry
source stubs/win32/env.sh

runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
status=0
xvfb-run -a -s "-screen 0 1024x768x24" \
  mono "$runner" tests/TelneNor.Tests/bin/Release/net48/TelneNor.Tests.dll -parallel none -noshadow \
  -xml "$run_dir/results.xml" "$@" || status=$?

[ ! -f "$run_dir/results.xml" ] || /usr/bin/python3 - "$run_dir/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
tests = ET.parse(sys.argv[1]).getroot().findall(".//test")
print(f"{sum(t.get('result') == 'Pass' for t in tests)} passed, {sum(t.get('result') == 'Fail' for t in tests)} failed")
PY
[ -f "$run_dir/results.xml" ] || echo "0 passed, 1 failed"
exit $status
