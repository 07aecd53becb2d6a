#!/usr/bin/env bash
# Starts the Box service stand-in, then the stand-in PowerPoint with the add-in loaded (optionally on a presentation).
set -e
cd "$(dirname "$0")"
dotnet build -v q -nologo >/dev/null
out=bin/Debug/net48
export BOX_SERVICE_URL="${BOX_SERVICE_URL:-http://127.0.0.1:5080/}"
port=$(echo "$BOX_SERVICE_URL" | sed -E 's|.*:([0-9]+)/?$|\1|')
mono stubs/BoxService/$out/BoxService.exe --port "$port" --longpoll-port $((port + 1)) --data "${BOX_DATA:-$HOME/.box-service}" &
service=$!
trap 'kill $service' EXIT
MONO_BROWSER_ENGINE=webkit MONO_PATH="$PWD/stubs/Browser/$out" \
    mono stubs/PowerPoint/Host/$out/POWERPNT.exe --addin "$PWD/src/$out/Box.PowerPoint.AddIn.dll" "$@"
