# Builds the solution and runs the tests under Mono (German culture, MONO_IOMAP=all) against a database
# started by db/start.sh, unless one was started already (ODBCINI set). Usage: bash tests/run.sh
set -e
cd "$(dirname "$0")/.."
if [ -z "${ODBCINI:-}" ]; then
    . db/start.sh
    trap db_stop EXIT
fi
dotnet build Backend.sln -nologo -v q
# Encoding.Default is the locale's charset under Mono: ISO-8859-1 gives Windows-1252, the ANSI code page of the product's servers
# (LC_NUMERIC=C: with a German numeric locale the ODBC driver writes decimals with a comma, which Mono reads as a group separator)
locale -a | grep -qix 'de_DE.iso88591' || localedef -i de_DE -f ISO-8859-1 de_DE.ISO-8859-1
export MONO_IOMAP=all LANG=de_DE.ISO-8859-1 LC_NUMERIC=C
RUNNER=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
mono "$RUNNER" tests/bin/Debug/net48/Tests.dll -parallel none "$@"
