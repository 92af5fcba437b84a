#!/usr/bin/env bash
# Builds, then serves src/ on 127.0.0.1:8080: fastcgi-mono-server4 behind nginx. Ctrl-C stops both.
set -e
cd "$(dirname "$0")"
dotnet build src
mkdir -p src/App_Data src/img
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
trap 'kill $!' EXIT
nginx -p "$PWD/" -c nginx.conf
