#!/usr/bin/env bash
# Builds everything and runs all tests (the README's test command).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
xvfb-run -a dotnet test tests/DBEnginSys.Tests.csproj
