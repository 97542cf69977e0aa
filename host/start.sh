# Starts the program: the database (db/start.sh), then the host with every service on its URL from
# host/App.config, in the German culture (no MONO_IOMAP: on Mono 6.8 it maps backslashes in some file calls only). Usage: bash host/start.sh   (Ctrl+C ends both)
set -e
cd "$(dirname "$0")/.."
. db/start.sh
trap db_stop EXIT
dotnet build Backend.sln -nologo -v q
export LANG=de_DE.UTF-8
echo "Database on 127.0.0.1:$PGPORT (ODBCINI=$ODBCINI)"
mono host/bin/Debug/net48/Host.exe
