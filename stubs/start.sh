#!/bin/sh
# Stand-in servers for the launcher: serves stubs/www (remote settings and login page) on
# 127.0.0.1:8765, puts stubs/launcher.ini beside the built exe and runs the launcher under Mono.
here=$(cd "$(dirname "$0")" && pwd)
out="$here/../src/bin/Debug/net48"
python3 -m http.server 8765 --bind 127.0.0.1 --directory "$here/www" &
server=$!
trap 'kill $server' EXIT
sleep 1
cp "$here/launcher.ini" "$out/launcher.ini"
MONO_IOMAP=all mono "$out/LauncherExecuter.exe"
