#!/usr/bin/env bash
# Builds everything and runs the xunit tests under Mono, with the application data folder
# pointed at a fresh temporary folder so no test touches a user's profiles or backups.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build EvneRio.slnx -nologo -v q
export XDG_CONFIG_HOME="$(mktemp -d)"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
set +e
display=""
[ -n "$DISPLAY" ] || display="xvfb-run -a"
$display mono "$runner" tests/bin/Debug/net48/EvneRio.Tests.dll -noappdomain -parallel none | tee "$XDG_CONFIG_HOME/xunit.log"
status=${PIPESTATUS[0]}
set -e
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$XDG_CONFIG_HOME/xunit.log" | tail -n 1)
read -r total errors failed skipped <<<"$(echo "$summary" | grep -o '[0-9]\+' | tr '\n' ' ')"
echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
exit $status
