# Starts PostgreSQL on a free 127.0.0.1 port with its data in a temporary folder, loads db/schema.sql and
# writes the ODBC data source "backend" (PostgreSQL Unicode driver) for it.
# Source it (". db/start.sh"): it exports PGPORT, BACKEND_DB_DIR and ODBCINI. Stop with: db_stop
BACKEND_ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
export BACKEND_DB_DIR=$(mktemp -d /tmp/backend-db.XXXXXX)
chmod 755 "$BACKEND_DB_DIR"
export PGPORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
[ "$(id -u)" = 0 ] && chown postgres "$BACKEND_DB_DIR"
as_pg "$PGBIN/initdb" -D "$BACKEND_DB_DIR/data" -U postgres -A trust -E UTF8 --locale=C >"$BACKEND_DB_DIR/initdb.log" || return 1
as_pg "$PGBIN/pg_ctl" -D "$BACKEND_DB_DIR/data" -l "$BACKEND_DB_DIR/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $PGPORT -k $BACKEND_DB_DIR" start >/dev/null || return 1
psql -h 127.0.0.1 -p "$PGPORT" -U postgres -q -c "CREATE DATABASE backend" || return 1
psql -h 127.0.0.1 -p "$PGPORT" -U postgres -d backend -q -v ON_ERROR_STOP=1 -f "$BACKEND_ROOT/db/schema.sql" || return 1
export ODBCINI="$BACKEND_DB_DIR/odbc.ini"
cat >"$ODBCINI" <<INI
[backend]
Driver=PostgreSQL Unicode
Servername=127.0.0.1
Port=$PGPORT
Database=backend
Username=postgres
Password=
INI
db_stop() { as_pg "$PGBIN/pg_ctl" -D "$BACKEND_DB_DIR/data" -m fast stop >/dev/null; }
