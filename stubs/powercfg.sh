#!/bin/sh
# Stand-in for Windows' powercfg.exe: not the real program. "/batteryreport /output FILE [/xml]"
# writes the battery report named by $POWERCFG_REPORT (an XML file a test or tester hands it):
# the XML as given with /xml, else a small HTML page naming it. Without one it writes nothing,
# as on a PC without a battery.
out=""; xml=""
while [ $# -gt 0 ]; do
  case "$1" in
    /output) out="$2"; shift ;;
    /xml) xml=1 ;;
  esac
  shift
done
[ -n "$out" ] && [ -n "$POWERCFG_REPORT" ] && [ -f "$POWERCFG_REPORT" ] || exit 1
if [ -n "$xml" ]; then cp "$POWERCFG_REPORT" "$out"
else printf '<html><body><h1>Battery report</h1><p>%s</p></body></html>\n' "$POWERCFG_REPORT" > "$out"; fi
