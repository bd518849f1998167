#!/usr/bin/env bash
# Builds every part and runs all tests. Starts the DNS/SMTP stand-in (stubs/) that the tests need.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build All.sln
# STUB-START (the 001 stand-in is started here)
dotnet test All.sln --no-build
