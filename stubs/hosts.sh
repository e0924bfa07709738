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
