#!/usr/bin/env bash
# Starts this machine's PostgreSQL when it does not answer (clearing pid files that a killed
# server left behind, when no server process is left), makes the gdbhistory role and database when
# they are missing, and loads the sample geodatabase into it.
set -e
if ! pg_isready -q; then
  pgrep -u postgres -x postgres >/dev/null ||
    rm -f /var/lib/postgresql/15/main/postmaster.pid /var/run/postgresql/15-main.pid
  pg_ctlcluster 15 main start
fi
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = 'gdbhistory'\"" | grep -q 1 ||
  su postgres -c "psql -c \"CREATE ROLE gdbhistory LOGIN PASSWORD 'gdbhistory'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'gdbhistory'\"" | grep -q 1 ||
  su postgres -c "createdb -O gdbhistory gdbhistory"
PGPASSWORD=gdbhistory psql -q -h localhost -U gdbhistory -d gdbhistory -v ON_ERROR_STOP=1 -f "$(dirname "$0")/sample.sql"
