#!/usr/bin/env bash
# Starts this machine's PostgreSQL when it is down, makes the gdbhistory role and database when
# they are missing, and loads the sample geodatabase into it.
set -e
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = 'gdbhistory'\"" | grep -q 1 ||
  su postgres -c "psql -c \"CREATE ROLE gdbhistory LOGIN PASSWORD 'gdbhistory'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'gdbhistory'\"" | grep -q 1 ||
  su postgres -c "createdb -O gdbhistory gdbhistory"
PGPASSWORD=gdbhistory psql -q -h localhost -U gdbhistory -d gdbhistory -v ON_ERROR_STOP=1 -f "$(dirname "$0")/sample.sql"
