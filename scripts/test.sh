#!/usr/bin/env bash
# Installs what is missing (Mono with mono-service, Xvfb), builds everything and runs the tests under
# Mono with an X display. Extra arguments go to the xunit console runner (e.g. -class NAME).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
need=()
command -v mono-service >/dev/null || need+=(mono-complete)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

cd "$root"
dotnet build Agent.sln -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24 -noreset" mono --debug "$runner" tests/BrivaLio.Tests/bin/Debug/BrivaLio.Tests.dll \
  -parallel none -noshadow "$@" 2>&1 | tee out/test.log
code=${PIPESTATUS[0]}
set -e
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' out/test.log | tail -1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
exit "$code"
