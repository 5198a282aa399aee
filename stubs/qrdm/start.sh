#!/usr/bin/env bash
# Starts a PostgreSQL server on 127.0.0.1 as the stand-in for the QRDM database: a fresh data
# folder, a database made from schema.sql and seed.sql. Prints the connection string.
# QRDM_PG_PORT (default 55432) and QRDM_PG_DATA (default /tmp/qrdm-pg) choose port and folder.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${QRDM_PG_PORT:-55432}
data=${QRDM_PG_DATA:-/tmp/qrdm-pg}

bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)
if [ -z "$bin" ] || [ ! -x "$bin/postgres" ]; then
    apt-get update -qq >&2 && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >&2
    bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if [ -f "$data/postmaster.pid" ]; then as_pg "$bin/pg_ctl" -D "$data" stop -m fast >&2 || true; fi
rm -rf "$data"
mkdir -p "$data"
[ "$(id -u)" = 0 ] && chown postgres:postgres "$data"
as_pg "$bin/initdb" -D "$data" -U postgres --auth=trust -E UTF8 >/dev/null
as_pg "$bin/pg_ctl" -D "$data" -l "$data/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $port -k $data" start >&2

psql() { command psql -h 127.0.0.1 -p "$port" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
psql -d postgres -c "CREATE DATABASE qrdm" >&2
psql -d qrdm -f "$here/schema.sql" >&2
psql -d qrdm -f "$here/seed.sql" >&2
echo "Host=127.0.0.1;Port=$port;Database=qrdm;Username=postgres"
