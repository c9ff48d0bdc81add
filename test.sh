#!/usr/bin/env bash
# Builds the whole solution, then runs the tests under Mono with xunit's console runner.
# Exits non-zero when the build or any test fails.
set -euo pipefail
cd "$(dirname "$0")"

# Mono with its facades runs the net48 test assembly; install it when missing.
if ! command -v mono >/dev/null || [ ! -d /usr/lib/mono/4.5/Facades ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel >/dev/null
fi

dotnet build Valnotor.sln -c Release -nologo -v q

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# Run from the output folder: the update-check test writes log.txt in the working folder.
cd tests/Valnotor.Tests/bin/Release/net48
status=0
mono "$runner" Valnotor.Tests.dll -noappdomain -xml results.xml || status=$?
python3 - results.xml <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors'))} failed, {a.get('skipped')} skipped")
PY
exit $status
