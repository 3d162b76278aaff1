#!/usr/bin/env bash
# Starts the stand-in outside server (hiscores, Adventurer's Log, update manifest) and the program on
# the stand-in platform, with the program's outside requests sent to that server. Stopping the
# platform (Ctrl+C) stops the server too.
set -euo pipefail
cd "$(dirname "$0")/.."

export RUNEGAINS_STANDIN_SERVER="${RUNEGAINS_STANDIN_SERVER:-http://127.0.0.1:5311}"

dotnet build stubs/OutsideServer
dotnet build stubs/Platform

dotnet run --no-build --project stubs/OutsideServer &
server_pid=$!
trap 'kill "$server_pid" 2>/dev/null || true' EXIT

for _ in $(seq 1 60); do
    curl -fs -o /dev/null "${RUNEGAINS_STANDIN_SERVER%/}/windows/stable.json" && break
    sleep 0.5
done

echo "Stand-in server: $RUNEGAINS_STANDIN_SERVER"
echo "Page: ${RUNEGAINS_PLATFORM_URL:-http://127.0.0.1:5310}"
dotnet run --no-build --project stubs/Platform
