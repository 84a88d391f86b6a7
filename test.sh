#!/usr/bin/env bash
# Builds everything and runs all tests under Mono with xunit's console runner.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Hypvmng.slnx -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/Hypvmng.Tests/bin/Release/net48/Hypvmng.Tests.dll -xml tests/Hypvmng.Tests/bin/results.xml -noshadow
python3 - <<'PY'
import xml.etree.ElementTree as et
a = et.parse('tests/Hypvmng.Tests/bin/results.xml').getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), a.get('failed'), a.get('skipped')))
PY
