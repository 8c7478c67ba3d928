#!/usr/bin/env bash
# Builds the launcher and its tests, starts the stand-in update server, runs every test under Mono
# on an Xvfb display, and stops both again.
set -eo pipefail
cd "$(dirname "$0")/.."
port=${GALAXY_TEST_PORT:-8765}
python3 stubs/server.py "$port" > /tmp/galaxy-server.log 2>&1 & server=$!
trap 'kill $server' EXIT
# The server writes src/release.json and src/release.sig, built into the launcher, before it answers.
for i in $(seq 100); do curl -sf -o /dev/null http://127.0.0.1:$port/full-client.sig && break; sleep 0.2; done
dotnet build tests -v q -nologo
export GALAXY_UPDATE_URL=http://127.0.0.1:$port/
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/GalaxyLauncher.Tests.dll -noshadow | tee /tmp/galaxy-tests.log && status=0 || status=$?
# The closing line CI reads: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/galaxy-tests.log |
    awk '{ print $1-$2-$3-$4 " passed, " $2+$3 " failed" }'
exit $status
