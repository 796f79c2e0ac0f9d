#!/usr/bin/env bash
# Builds and runs every test. Where no PostgreSQL answers on localhost:$PGPORT (5432 unless set),
# it starts one of its own there from a temporary folder (installing Debian's postgresql first
# where it is missing) and stops it afterwards. The tests make databases of their own in it.
set -euo pipefail
cd "$(dirname "$0")/.."
export PGPORT="${PGPORT:-5432}"
export TEST_POSTGRES="${TEST_POSTGRES:-Host=localhost;Port=$PGPORT;Username=postgres}"
if ! pg_isready -q -h localhost -p "$PGPORT" 2>/dev/null; then
  if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
  fi
  bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
  data=$(mktemp -d /tmp/datamigrator-pg.XXXXXX)
  chown postgres "$data"
  # The server won't run as root, so it runs as the postgres user.
  runuser -u postgres -- "$bin/initdb" -D "$data/db" -U postgres -A trust >/dev/null
  runuser -u postgres -- "$bin/pg_ctl" -D "$data/db" -l "$data/log" -w \
    -o "-c listen_addresses=localhost -p $PGPORT -k $data" start >/dev/null
  trap 'runuser -u postgres -- "$bin/pg_ctl" -D "$data/db" -m fast stop >/dev/null; rm -rf "$data"' EXIT
fi
dotnet test tests
