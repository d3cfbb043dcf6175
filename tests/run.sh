#!/usr/bin/env bash
# Builds everything, starts the SQL Server stand-in, runs all tests and stops the stand-in again
# (the README's test command).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build stubs/SqlServer/SqlServer.csproj
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data "$data" --user sa --password dbe-test --port 1433 &
server=$!
trap 'kill $server; rm -rf "$data"' EXIT
for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
xvfb-run -a dotnet test tests/DBEnginSys.Tests.csproj
