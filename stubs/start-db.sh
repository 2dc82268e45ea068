#!/usr/bin/env bash
# Starts the machine's PostgreSQL, which stands in for the FoxPro database: makes the role and
# database that App.config's connStr names, loads stubs/vfp.sql and makes the filePath folder.
set -e
cd "$(dirname "$0")"
pg_ctlcluster 15 main status > /dev/null || pg_ctlcluster 15 main start
sql()
{
    su postgres -c "psql -tAc \"$1\""
}
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'vfp'")" = 1 ] ||
    sql "CREATE ROLE vfp LOGIN PASSWORD 'vfp' IN ROLE pg_write_server_files"
[ "$(sql "SELECT 1 FROM pg_database WHERE datname = 'vfp'")" = 1 ] || sql "CREATE DATABASE vfp OWNER vfp"
mkdir -p /tmp/wfcvfp
chmod 777 /tmp/wfcvfp
PGPASSWORD=vfp psql -h localhost -U vfp -d vfp -q -v ON_ERROR_STOP=1 -f vfp.sql
