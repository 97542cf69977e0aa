# Builds the solution and runs the tests under Mono (German culture, MONO_IOMAP=all) against a database
# started by db/start.sh, unless one was started already (ODBCINI set). Usage: bash tests/run.sh
set -e
cd "$(dirname "$0")/.."
if [ -z "${ODBCINI:-}" ]; then
    . db/start.sh
    trap db_stop EXIT
fi
dotnet build Backend.sln -nologo -v q
. host/env.sh
RUNNER=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
mono "$RUNNER" tests/bin/Debug/net48/Tests.dll -parallel none "$@"
