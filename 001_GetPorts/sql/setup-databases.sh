#!/usr/bin/env bash
# Starts PostgreSQL 15 (installing it where it is missing) and creates the simpletunnel role, the
# default local database and the central database from local.sql and central.sql. Run as root;
# safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
command -v pg_ctlcluster >/dev/null || { apt-get update -qq && apt-get install -y -qq postgresql; }
pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
until pg_isready -q -h localhost; do sleep 1; done

runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE simpletunnel LOGIN PASSWORD ''simpletunnel'''
WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'simpletunnel') \gexec
SELECT 'CREATE DATABASE ' || name || ' OWNER simpletunnel'
FROM unnest(ARRAY['simpletunnel_local', 'simpletunnel_central']) AS name
WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = name) \gexec
SQL

export PGPASSWORD=simpletunnel PGOPTIONS="-c client_min_messages=warning"
psql -q -h localhost -U simpletunnel -d simpletunnel_local -v ON_ERROR_STOP=1 -f local.sql
psql -q -h localhost -U simpletunnel -d simpletunnel_central -v ON_ERROR_STOP=1 -f central.sql
