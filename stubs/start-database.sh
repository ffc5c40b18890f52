#!/usr/bin/env bash
# Stand-in for SQL Server: starts this machine's PostgreSQL 15, makes the OS user a role (it logs in
# with no password, as Windows authentication does) and, the first time, creates ElnoZa2000 with the
# engine's schema and a + operator for text, so that the code's SQL Server SQL runs as written.
# Running it again does no harm.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
user=$(id -un)
if [ -z "$(su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = '$user'\"")" ]; then
  su postgres -c "createuser --superuser $user"
fi
if [ -z "$(psql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'ElnoZa2000'")" ]; then
  createdb ElnoZa2000
  psql -q -v ON_ERROR_STOP=1 -d ElnoZa2000 -f "$top/src/ElnoZa.SpecialOffer.ExcelEngine/schema.sql" \
    -c "CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, PROCEDURE = textcat);"
fi
