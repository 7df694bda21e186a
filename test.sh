#!/bin/bash
# Builds the feeds, serves them with start.sh on 127.0.0.1 and runs the tests against them.
cd "$(dirname "$0")" || exit 1
bash start.sh & trap 'kill $!' EXIT
for i in $(seq 120); do curl -sf -o /dev/null http://127.0.0.1:8088/rss/rss.jpg && break; sleep 1; done
dotnet test tests
