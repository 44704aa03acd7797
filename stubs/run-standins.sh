#!/usr/bin/env bash
# Installs and starts the stand-in servers (stubs/server/index.js) in the background, waits until
# they listen, and prints their process id. Stop them with: kill <pid>
set -e
cd "$(dirname "$0")"
[ -d node_modules ] || npm ci --silent >&2
node server/index.js >standins.log 2>&1 &
pid=$!
for port in 27017 1433 5601 5602 5603 2525; do
  for i in $(seq 1 100); do
    (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
    kill -0 $pid 2>/dev/null || { cat standins.log >&2; exit 1; }
    sleep 0.1
  done
done
echo $pid
