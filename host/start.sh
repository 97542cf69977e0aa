# Starts the program: the database (db/start.sh), then the host with every service on its URL from
# host/App.config, in the German culture with MONO_IOMAP=all. Usage: bash host/start.sh   (Ctrl+C ends both)
set -e
cd "$(dirname "$0")/.."
. db/start.sh
trap db_stop EXIT
dotnet build Backend.sln -nologo -v q
# Encoding.Default is the locale's charset under Mono: ISO-8859-1 gives Windows-1252, the ANSI code page of the product's servers
# (LC_NUMERIC=C: with a German numeric locale the ODBC driver writes decimals with a comma, which Mono reads as a group separator)
locale -a | grep -qix 'de_DE.iso88591' || localedef -i de_DE -f ISO-8859-1 de_DE.ISO-8859-1
export MONO_IOMAP=all LANG=de_DE.ISO-8859-1 LC_NUMERIC=C
echo "Database on 127.0.0.1:$PGPORT (ODBCINI=$ODBCINI)"
mono host/bin/Debug/net48/Host.exe
