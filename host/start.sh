# Starts the program: the database (db/start.sh), then the host with every service on its URL from
# host/App.config, in the German culture with MONO_IOMAP=all. Usage: bash host/start.sh   (Ctrl+C ends both)
set -e
cd "$(dirname "$0")/.."
. db/start.sh
trap db_stop EXIT
dotnet build Backend.sln -nologo -v q
. host/env.sh
echo "Database on 127.0.0.1:$PGPORT (ODBCINI=$ODBCINI)"
mono host/bin/Debug/net48/Host.exe
