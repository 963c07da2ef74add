#!/usr/bin/env bash
# Builds every project of the solution; "./build.sh test" also runs the xunit tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Torritix.slnx -c Release -nologo -v q
[ "${1:-}" = "test" ] || exit 0

export MONO_REGISTRY_PATH="$(mktemp -d)"
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe | head -1)"
set +e
mono "$runner" tests/bin/Release/Torritix.Tests.dll -nologo -parallel none | tee /tmp/torritix-tests.log
rc=${PIPESTATUS[0]}
set -e
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Errors:") e = $(i+1) } }
     END { if (t != "") print (t - f - e) " passed, " (f + e) " failed" }' /tmp/torritix-tests.log
exit $rc
