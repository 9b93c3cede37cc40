#!/usr/bin/env bash
# Stand-in for SQL Server: installs and starts the local PostgreSQL server, with the login and the
# two bases that SMOtest/ConnectionStrings.txt names. Runs again without error.
set -e
command -v pg_ctlcluster >/dev/null || { apt-get update && apt-get install -y postgresql; }
pg_isready -q || pg_ctlcluster 15 main start
cd /tmp
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -v login=smotest -v password=smotest -v base1=smotest1 -v base2=smotest2 <<'SQL'
SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', :'login', :'password')
    WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'login') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', base, :'login') FROM unnest(ARRAY[:'base1', :'base2']) AS base
    WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = base) \gexec
SQL
