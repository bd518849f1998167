#!/usr/bin/env bash
# Builds every part and runs all tests. Starts the DNS/SMTP stand-in (stubs/) that the tests need.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build All.sln
dotnet build stubs/MailServerStub/MailServerStub.csproj
dotnet stubs/MailServerStub/bin/Debug/net10.0/MailServerStub.dll & STUB=$!
trap 'kill $STUB' EXIT
for i in $(seq 100); do (: </dev/tcp/127.0.0.1/25 && : </dev/tcp/127.0.0.1/10053) 2>/dev/null && break; sleep 0.2; done
dotnet test All.sln --no-build
