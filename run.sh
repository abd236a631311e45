#!/bin/bash
# Start command: sets up the stand-ins (stubs/setup.sh), builds, then starts the program with the
# arguments given (--autostart, --preview DIR, --set-lockscreen, --reset-lockscreen).
set -e
cd "$(dirname "$0")"
. stubs/setup.sh
dotnet build src/TalriZa.csproj -c Release -o build/app -nologo -v q >/dev/null
ln -sf "$(pwd)/stubs/record.sh" build/app/On-Demand-Assist.exe
exec mono build/app/TalriZa.exe "$@"
