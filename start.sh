#!/usr/bin/env bash
# Starts the stand-ins, then the API on http://localhost:5000 (Ctrl+C stops both).
set -e
cd "$(dirname "$0")"
pid=$(bash stubs/run-standins.sh)
trap 'kill $pid' EXIT
cd src
bash ../stubs/gmail-credentials.sh .
dotnet run --urls http://localhost:5000
