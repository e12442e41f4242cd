#!/usr/bin/env bash
# Démarre le PostgreSQL local (cluster 15/main) et prépare la base repgestionsql ; à lancer en root.
# Peut être relancé : ce qui est déjà fait reste tel quel.
set -e
cd "$(dirname "$0")"

if [ ! -x /usr/bin/pg_ctlcluster ] || [ ! -d /etc/postgresql/15/main ]; then
	apt-get update && apt-get install -y postgresql
fi

pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start

Psql()
{
	runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q "$@"
}

Psql -c "ALTER ROLE postgres PASSWORD 'postgres'"
Psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'repgestionsql'" | grep -q 1 || Psql -c "CREATE DATABASE repgestionsql"
Psql -d repgestionsql < tableversion.sql
