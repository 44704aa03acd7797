#!/usr/bin/env bash
# Builds the API and its tests, starts the stand-ins, runs the tests, stops the stand-ins.
set -e
cd "$(dirname "$0")"
dotnet build tests/SPA_API.Tests
bash stubs/gmail-credentials.sh tests/SPA_API.Tests/bin/Debug/net10.0
pid=$(bash stubs/run-standins.sh)
trap 'kill $pid' EXIT
dotnet test tests/SPA_API.Tests --no-build "$@"
