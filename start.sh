#!/usr/bin/env bash
# Builds the app and the stand-ins from stubs/, starts the Tally stand-in (127.0.0.1:9000) and the
# web service stand-in (127.0.0.1:8080), points the app's ApiBase at the web stand-in when the app
# has no settings yet, and starts the app (under xvfb-run when there is no display).
# Arguments go to the app, e.g. ./start.sh /minimized
set -e
cd "$(dirname "$0")"
for p in src/ZALTAVIO-Tally-Online.csproj stubs/TallyStub/TallyStub.csproj stubs/WebStub/WebStub.csproj; do dotnet build -nologo -v q "$p"; done
mono stubs/TallyStub/bin/Debug/net48/TallyStub.exe 9000 & tally=$!
mono stubs/WebStub/bin/Debug/net48/WebStub.exe 8080 & web=$!
trap 'kill $tally $web 2>/dev/null' EXIT
cfg="${XDG_CONFIG_HOME:-$HOME/.config}/ZALTAVIO/app.json"
if [ ! -f "$cfg" ]; then
  mkdir -p "$(dirname "$cfg")"
  echo '{"ApiBase":"http://127.0.0.1:8080","TallyPort":9000}' > "$cfg"
fi
app=src/bin/Debug/net48/ZALTAVIO-Tally-Online.exe
if [ -z "$DISPLAY" ]; then xvfb-run -a -s "-screen 0 1280x800x24" mono "$app" "$@"; else mono "$app" "$@"; fi
