#!/usr/bin/env bash
# Starts the game server stand-in on port 17781, then the client from the working folder bin/start/work,
# whose Engine\sets.dll sends the upstream traffic to the stand-in (use_proxy True, 127.0.0.1:17781).
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/game_server -c Release -o bin/start/game_server
dotnet build src -c Release -o bin/start/gclient
mkdir -p bin/start/work/Engine
cp bin/start/gclient/Engine/appset.dll bin/start/work/Engine/
# sets.dll slots 4, 8 and 9 (0-based): use_proxy, proxy_adress, proxy_port
awk '/<string/ { n++ }
     n == 5 && /<string/ { sub(/False/, "True") }
     n == 9 && /<string/ { $0 = "  <string>127.0.0.1</string>" }
     n == 10 && /<string/ { $0 = "  <string>17781</string>" }
     { print }' bin/start/gclient/Engine/sets.dll > bin/start/work/Engine/sets.dll
mono bin/start/game_server/game_server.exe 17781 stubs/game_server/pages &
server=$!
trap 'kill $server' EXIT
cd bin/start/work
MONO_IOMAP=all mono ../gclient/gclient.exe
