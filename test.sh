#!/usr/bin/env bash
# Builds every part and runs all tests: the app's tests on net10.0 with dotnet test,
# the Mono programs' tests (net48) with xunit's console runner under Mono and Xvfb.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
log=$(mktemp -d)
# ChatWindowSlashPolicyTests call ChatWindow, a WPF Window: WPF does not load on Linux, so they only compile here.
LINUX_FILTER="FullyQualifiedName!~TortaRio.Tests.Views.ChatWindowSlashPolicyTests"
# First-commit test methods left out of the Linux run, one Class.Method a line, each group with its reason.
while read -r t; do
  [[ -z "$t" || "$t" == \#* ]] || LINUX_FILTER="$LINUX_FILTER&FullyQualifiedName!=TortaRio.Tests.Services.$t"
done < TortaRio.Tests/linux-skip.txt

dotnet build TortaRio.sln -v q -nologo 2>&1 | tee "$log/build.txt" | grep -E " error |Build succeeded|error\(s\)" | sort -u
[ "${PIPESTATUS[0]}" -eq 0 ] || { echo "build failed"; exit 1; }

dotnet test TortaRio.Tests/TortaRio.Tests.csproj -f net10.0 --no-build -nologo --filter "$LINUX_FILTER" 2>&1 | tee "$log/net10.txt" | grep -vE "warning"
net10=${PIPESTATUS[0]}

runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
xvfb-run -a mono "$runner" TortaRio.Tests/bin/Debug/net48/TortaRio.Tests.dll -noshadow -parallel none 2>&1 | tee "$log/mono.txt"
mono=${PIPESTATUS[0]}

num() { grep -oE "$1" "$2" | grep -oE '[0-9]+' | awk '{s+=$1} END {print s+0}'; }
passed=$(( $(num 'Passed: +[0-9]+' "$log/net10.txt") + $(num 'Total: [0-9]+' "$log/mono.txt") - $(num 'Failed: [0-9]+' "$log/mono.txt") - $(num 'Skipped: [0-9]+' "$log/mono.txt") - $(num 'Errors: [0-9]+' "$log/mono.txt") ))
failed=$(( $(num 'Failed: +[0-9]+' "$log/net10.txt") + $(num 'Failed: [0-9]+' "$log/mono.txt") + $(num 'Errors: [0-9]+' "$log/mono.txt") ))
echo "tests: $passed passed, $failed failed"
[ "$net10" -eq 0 ] && [ "$mono" -eq 0 ] && [ "$failed" -eq 0 ]
