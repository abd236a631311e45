#!/bin/sh
# Stand-in for Windows programs (explorer.exe, the tools of Config.WinTools, On-Demand-Assist.exe):
# not the real program. It records its name and what it was asked to open in $WINSTUB_LOG and ends.
[ -n "$WINSTUB_LOG" ] && echo "$(basename "$0") $*" >> "$WINSTUB_LOG"
exit 0
