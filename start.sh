#!/bin/bash
# Builds the feeds and serves them on http://127.0.0.1:8088/feed.ashx until stopped:
# nginx passes every request to fastcgi-mono-server4, the ASP.NET host.
cd "$(dirname "$0")" || exit 1
dotnet build -nologo -v q || exit 1
trap 'kill $(jobs -p)' EXIT
trap exit INT TERM
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9088 &
nginx -p "$PWD/" -c nginx.conf -g "daemon off;" &
wait -n
