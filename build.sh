#!/usr/bin/env bash
# Builds every project of the solution; "./build.sh test" also runs the xunit tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
# Native stand-ins (stubs/Native/<name>.c -> stubs/Native/bin/lib<name>.so), copied beside the programs.
mkdir -p stubs/Native/bin
for c in stubs/Native/*.c; do gcc -O2 -Wall -shared -fPIC -o "stubs/Native/bin/lib$(basename "$c" .c).so" "$c"; done
mkdir -p stubs/ServiceTag/bin
gcc -shared -fPIC -O2 -o stubs/ServiceTag/bin/libServiceTagPlusPlus.so stubs/ServiceTag/ServiceTagPlusPlus.c
dotnet build Torritix.slnx -c Release -nologo -v q
[ "${1:-}" = "test" ] || exit 0

export MONO_REGISTRY_PATH="$(mktemp -d)"
# The tests' temporary files (the BITS stand-in's queue, the msiexec and toast logs) go to a folder of their own.
tests_tmp="$(mktemp -d)"
# The tests use the service's own folder (Mono's common application data is /usr/share): what a service run
# left there is set aside for the tests and put back after them.
state=/usr/share/Torritix aside="$(mktemp -d)"
[ ! -e "$state" ] || mv "$state" "$aside/"
trap 'kill ${cloud_pid:-} 2>/dev/null || true; rm -rf "$state" "$tests_tmp" "$MONO_REGISTRY_PATH" "${TORRITIX_CLOUD_DATA:-}"; [ ! -e "$aside/Torritix" ] || mv "$aside/Torritix" "$state"; rm -rf "$aside"' EXIT
# The cloud services stand-in, on a copy of its sample data (the tests read TORRITIX_CLOUD_DATA).
stubs/setup-cloud.sh
export TORRITIX_CLOUD_DATA="$(mktemp -d)"
cp -r stubs/CloudServer/data/. "$TORRITIX_CLOUD_DATA"
for _ in $(seq 180); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null || break; sleep 1; done  # port 443 taken: wait
mono stubs/CloudServer/bin/Release/CloudServer.exe "$TORRITIX_CLOUD_DATA" > "$TORRITIX_CLOUD_DATA/server.out" 2>&1 &
cloud_pid=$!
for _ in $(seq 60); do grep -q listening "$TORRITIX_CLOUD_DATA/server.out" && break; kill -0 $cloud_pid || { cat "$TORRITIX_CLOUD_DATA/server.out"; exit 1; }; sleep 0.5; done
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe | head -1)"
set +e
# The service runs with MONO_IOMAP=all (README): its backslash paths (downloads, info.xml) need it in the tests too.
TMPDIR="$tests_tmp" MONO_IOMAP=all mono "$runner" tests/bin/Release/Torritix.Tests.dll -nologo -noshadow -parallel none ${XUNIT_ARGS:-} | tee /tmp/torritix-tests.log
rc=${PIPESTATUS[0]}
set -e
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Failed:") f = $(i+1); if ($i == "Errors:") e = $(i+1) } }
     END { if (t != "") print (t - f - e) " passed, " (f + e) " failed" }' /tmp/torritix-tests.log
exit $rc
