#!/bin/bash
# Test command: sets up the stand-ins as run.sh does, builds, and runs the xunit tests under Mono
# and Xvfb with a throwaway HOME (Mono's registry, the data folder, Downloads) and temp folder.
# Its last line counts them: "N passed, N failed".
set -e
cd "$(dirname "$0")"
. stubs/setup.sh
dotnet build tests/TalriZa.Tests/TalriZa.Tests.csproj -c Release -o build/tests -nologo -v q >/dev/null
# A copy of the runner: the program looks for On-Demand-Assist.exe beside the running exe.
mkdir -p build/testrunner
cp -r "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/." build/testrunner/
export TALRIZA_ROOT=$(pwd)
export HOME=$(mktemp -d) TMPDIR=$(mktemp -d)
export WINSTUB_LOG=$TMPDIR/winstub.log
unset XDG_DATA_HOME XDG_CONFIG_HOME
cert-sync --quiet --user /etc/talriza-stub/server.crt >/dev/null 2>&1 || true
set +e
mono build/testrunner/xunit.console.exe build/tests/TalriZa.Tests.dll -noshadow -parallel none 2>&1 | tee build/test.log
rc=${PIPESTATUS[0]}
read -r total errors failed skipped <<< "$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' build/test.log | tail -1 | tr -dc '0-9 ' | tr -s ' ')"
echo "$(( ${total:-0} - ${failed:-0} - ${skipped:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
[ -n "$total" ] && [ "$total" -gt 0 ] && exit $rc
exit 1
