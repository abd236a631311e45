#!/bin/sh
# Stand-in for Windows PowerShell (powershell.exe): hands its arguments to the real PowerShell 7
# (the NuGet dotnet tool that stubs/setup.sh installs).
exec "$TALRIZA_PWSH" "$@"
