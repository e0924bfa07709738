#!/bin/bash
# Installs from Debian what the library, its tests and the example need, and starts on this
# machine the hosts that stand in for its servers. Safe to run twice.
set -e
export DEBIAN_FRONTEND=noninteractive
need=""
for p in mono-complete subversion libsqlite3-0; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  apt-get install -y -qq $need >/dev/null
fi

hosts=/tmp/svnlib-hosts
mkdir -p "$hosts"
cd "$(dirname "$0")/.."

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() {
  for _ in $(seq 1 120); do answers "$1" && return 0; sleep 0.5; done
  echo "$2 did not answer on port $1" >&2; return 1
}

# SQL Server (ReleaseDB): the TDS stand-in on a SQLite file.
if ! answers 1433; then
  dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
  setsid nohup mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 1433 "$hosts/ReleaseDB.db" sql/ReleaseDB.sql \
    </dev/null >"$hosts/sqlserver.log" 2>&1 &
  wait_for 1433 "SQL Server stand-in"
fi
