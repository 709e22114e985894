#!/usr/bin/env bash
# Builds the whole solution and runs every test under Mono (a display comes from xvfb-run for the WinForms dialogs).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build LanleRel.sln -c Debug -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
result=$(mktemp -d)/results.xml
status=0
xvfb-run -a mono "$runner" tests/LanleRel.Tests/bin/Debug/net48/LanleRel.Tests.dll -noshadow -parallel none -xml "$result" || status=$?
python3 - "$result" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {int(a.get('skipped'))} skipped")
PY
exit $status
