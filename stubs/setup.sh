# Sets up the stand-ins for Windows and the company's server (idempotent); sourced by run.sh and
# test.sh from the repository root. Afterwards MONO_CONFIG, PATH, DISPLAY and WINSTUB_LOG are set.
#   Win32 calls:       build/stubs/libwinstub.so (stubs/winstub.c), mapped in by build/stubs/mono.config
#   Windows programs:  build/stubs/bin on PATH (powershell.exe, powercfg.exe, explorer.exe, the tools)
#   talriza.example:   stubs/server.py over $TALRIZA_SERVER_DIR on 127.0.0.1:443
#   tray:              Xvfb and trayer when there is no display yet
root=$(pwd)
st="$root/build/stubs"
mkdir -p "$st/bin"

need=""
for c in mono:mono-devel fc-list:fonts-dejavu-core Xvfb:xvfb trayer:trayer cert-sync:ca-certificates-mono openssl:openssl cc:gcc; do
  command -v "${c%%:*}" >/dev/null 2>&1 || need="$need ${c#*:}"
done
if [ -n "$need" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need libgdiplus >/dev/null
fi

[ "$st/libwinstub.so" -nt stubs/winstub.c ] || cc -shared -fPIC -O2 -o "$st/libwinstub.so" stubs/winstub.c
{
  sed '/<\/configuration>/d' /etc/mono/config
  for f in SetProcessDPIAware SendMessage SendMessageTimeout SystemParametersInfo GetDC ReleaseDC UpdateLayeredWindow; do
    echo "	<dllmap dll=\"user32.dll\" name=\"$f\" target=\"$st/libwinstub.so\"/>"
  done
  echo "	<dllmap dll=\"gdi32.dll\">"
  for f in CreateCompatibleDC SelectObject DeleteObject DeleteDC; do
    echo "		<dllentry dll=\"$st/libwinstub.so\" name=\"$f\" target=\"$f\"/>"
  done
  echo "	</dllmap>"
  echo "	<dllmap dll=\"dwmapi.dll\" target=\"$st/libwinstub.so\"/>"
  echo "	<dllmap dll=\"shell32.dll\" name=\"SHGetKnownFolderPath\" target=\"$st/libwinstub.so\"/>"
  echo "</configuration>"
} > "$st/mono.config"
export MONO_CONFIG="$st/mono.config"

# Windows programs under their Windows names; the tools are the programs that Config.WinTools names.
for p in explorer.exe $(grep -o '"[a-z0-9]*\.exe"' src/Config.cs | tr -d '"' | sort -u); do
  ln -sf "$root/stubs/record.sh" "$st/bin/$p"
done
ln -sf "$root/stubs/powercfg.sh" "$st/bin/powercfg.exe"
ln -sf "$root/stubs/powershell.sh" "$st/bin/powershell.exe"
export TALRIZA_PWSH="$root/build/tools/pwsh"
[ -x "$TALRIZA_PWSH" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/build/tools" >/dev/null
export PATH="$st/bin:$PATH"
export WINSTUB_LOG="${WINSTUB_LOG:-$st/winstub.log}"

# talriza.example: certificate once per machine, trusted by Mono for this user, and the server
export TALRIZA_SERVER_DIR="${TALRIZA_SERVER_DIR:-/srv/talriza.example}"
mkdir -p "$TALRIZA_SERVER_DIR" /etc/talriza-stub
if [ ! -f /etc/talriza-stub/server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=talriza.example" \
    -addext "subjectAltName=DNS:talriza.example" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout /etc/talriza-stub/server.key -out /etc/talriza-stub/server.crt 2>/dev/null
fi
grep -q "talriza.example" /etc/hosts || echo "127.0.0.1 talriza.example" >> /etc/hosts
cert-sync --quiet --user /etc/talriza-stub/server.crt >/dev/null 2>&1 || true
server_up() { python3 -c "import socket; socket.create_connection(('127.0.0.1', 443), 1)" 2>/dev/null; }
if ! server_up; then
  nohup python3 stubs/server.py "$TALRIZA_SERVER_DIR" /etc/talriza-stub/server.crt /etc/talriza-stub/server.key >/dev/null 2>&1 &
  for i in $(seq 50); do server_up && break; sleep 0.2; done
fi

if [ -z "$DISPLAY" ]; then
  export DISPLAY=:99
  if ! pgrep -x Xvfb >/dev/null; then
    rm -f /tmp/.X99-lock /tmp/.X11-unix/X99
    Xvfb :99 -screen 0 1600x1000x24 >/dev/null 2>&1 &
    for i in $(seq 50); do [ -e /tmp/.X11-unix/X99 ] && break; sleep 0.2; done
  fi
  pgrep -x trayer >/dev/null || { trayer --edge bottom --align right --widthtype request --height 32 >/dev/null 2>&1 & }
fi
