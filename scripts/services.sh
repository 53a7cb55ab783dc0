#!/usr/bin/env bash
# Installs when missing, and starts, what the program and its tests need on this machine:
# PostgreSQL (database and role "lorlanor"), Redis (password '<redis-password>', which start-up forces),
# and the stand-ins in stubs/ (HTTP servers on 5101-5106, MongoDB on 27018).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/run"
mkdir -p "$run"

need=()
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || need+=(postgresql)
command -v redis-server >/dev/null || need+=(redis-server)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi

ver=$(ls /usr/lib/postgresql | sort -V | tail -1)
pg_lsclusters -h | grep -q "^$ver *main" || pg_createcluster "$ver" main
pg_ctlcluster "$ver" main start 2>/dev/null || true
until pg_isready -q -h 127.0.0.1; do sleep 1; done
psql_pg() { su postgres -c "psql -tAc \"$1\""; }
[ "$(psql_pg "SELECT 1 FROM pg_roles WHERE rolname='lorlanor'")" = 1 ] ||
  psql_pg "CREATE ROLE lorlanor LOGIN SUPERUSER PASSWORD 'lorlanor'"
[ "$(psql_pg "SELECT 1 FROM pg_database WHERE datname='lorlanor'")" = 1 ] ||
  psql_pg "CREATE DATABASE lorlanor OWNER lorlanor"

redis-cli -a '<redis-password>' --no-auth-warning ping 2>/dev/null | grep -q PONG ||
  redis-server --bind 127.0.0.1 --port 6379 --requirepass '<redis-password>' --save '' --appendonly no --daemonize yes

# The stand-ins, each started once.
for stub in HttpStub MongoStub; do
  if ! pgrep -f "stubs/$stub/bin/.*/$stub.dll" >/dev/null; then
    dotnet build -v q -nologo "$root/stubs/$stub" >/dev/null
    nohup dotnet "$root/stubs/$stub/bin/Debug/net10.0/$stub.dll" >"$run/$stub.log" 2>&1 &
  fi
done
for port in 5102 5106 27018; do
  for _ in $(seq 60); do (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 1; done
done
