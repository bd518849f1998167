#!/usr/bin/env bash
# Starts the 001 .net Email Validation Demo with its DNS/SMTP stand-in (stubs/MailServerStub, run as root: port 25).
# Under xvfb-run when there is no display. The stand-in stops when the window closes.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build 001_NetEmailValidationDemo/src/NetEmailValidationDemo.csproj
dotnet build stubs/MailServerStub/MailServerStub.csproj
dotnet stubs/MailServerStub/bin/Debug/net10.0/MailServerStub.dll & STUB=$!
trap 'kill $STUB' EXIT
for i in $(seq 100); do (: </dev/tcp/127.0.0.1/25 && : </dev/tcp/127.0.0.1/10053) 2>/dev/null && break; sleep 0.2; done
exe=001_NetEmailValidationDemo/src/bin/Debug/net48/NetEmailValidationDemo.exe
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a mono "$exe"; else mono "$exe"; fi
