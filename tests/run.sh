#!/usr/bin/env bash
# Builds everything and runs all tests, after starting the servers that the tests need.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/start-servers.sh
dotnet test Sydaro.slnx
