#!/usr/bin/env bash
# Builds both programs, the stand-in Windows host and the tests, then runs the tests under Mono and Xvfb.
# Ends with the line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build ArtifactTrustPro.slnx -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
# Mono reads HOME once at start: the in-process tests lay out their stand-in root R at $HOME/../.. (HOME = R/Users/standin).
root=$(mktemp -u /tmp/atp-tests-XXXXXX)
HOME="$root/Users/standin" xvfb-run -a mono "$runner" tests/bin/Release/net48/ArtifactTrustProGUI.Tests.dll -noshadow -parallel none | tee /tmp/xunit-run.log
status=${PIPESTATUS[0]}
rm -rf "$root"
total=$(grep -o 'Total: [0-9]*' /tmp/xunit-run.log | tail -1 | grep -o '[0-9]*')
failed=$(( $(grep -o 'Failed: [0-9]*' /tmp/xunit-run.log | tail -1 | grep -o '[0-9]*') + $(grep -o 'Errors: [0-9]*' /tmp/xunit-run.log | tail -1 | grep -o '[0-9]*') ))
echo "$(( ${total:-0} - ${failed:-0} )) passed, ${failed:-1} failed"
exit $status
