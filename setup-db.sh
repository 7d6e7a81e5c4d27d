#!/usr/bin/env bash
# Starts PostgreSQL (Debian's package, installed where it is missing) and creates the database
# diadoc anew with the package's schema, for the user postgres with the password postgres.
set -euo pipefail
schema="$(cd "$(dirname "$0")" && pwd)/src/schema.sql"
if ! command -v pg_ctlcluster >/dev/null; then
	apt-get update && apt-get install -y postgresql
fi
if [ -z "$(pg_lsclusters -h)" ]; then
	pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -n 1)" main
fi
read -r version cluster _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$version" "$cluster" status >/dev/null || pg_ctlcluster "$version" "$cluster" start
cd /tmp # the user postgres may not read the current folder
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "dropdb --if-exists diadoc 2>/dev/null && createdb diadoc"
su postgres -c "psql -q -v ON_ERROR_STOP=1 -d diadoc" < "$schema"
echo "PostgreSQL is up with the database diadoc"
