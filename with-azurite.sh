#!/usr/bin/env bash
# Runs the command it is given with Azurite's table service on 127.0.0.1:10002, starting it
# (from npm, into .azurite/) when nothing answers there yet, and stopping what it started.
here=$(dirname "$0")
up() { (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null; }
if ! up; then
  [ -x "$here/node_modules/.bin/azurite-table" ] || npm ci --prefix "$here" --silent || exit 1
  "$here/node_modules/.bin/azurite-table" --tableHost 127.0.0.1 --tablePort 10002 \
    --location "$here/.azurite" --disableTelemetry --silent >/dev/null & started=$!
  for _ in $(seq 100); do up && break; sleep 0.2; done
fi
"$@"; rc=$?
[ -z "$started" ] || { kill -INT "$started"; wait "$started"; }
exit $rc
