#!/bin/sh
# Stand-in for the game executable (a Unity player, WarOfTimes.exe) that the launcher's PLAY starts.
# Point the launcher at it with WOT_GAME_EXE=<this file>. It records the arguments it was given, one per line,
# in $WOT_GAME_LOG (default: /tmp/wot-game-args.txt), then runs the game host example (examples/GameHost,
# built on first use) with them: the match scene, the launcher's arguments as the game's command line.
printf '%s\n' "$@" > "${WOT_GAME_LOG:-/tmp/wot-game-args.txt}"
root="$(cd "$(dirname "$0")/../.." && pwd)"
host="$root/examples/GameHost/bin/Debug/net10.0/GameHost.dll"
[ -f "$host" ] || dotnet build -v q "$root/examples/GameHost/GameHost.csproj" >&2 || exit 1
exec dotnet "$host" "$@"
