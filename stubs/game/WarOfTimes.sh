#!/bin/sh
# Stand-in for the game executable (a Unity player, WarOfTimes.exe) that the launcher's PLAY starts.
# Point the launcher at it with WOT_GAME_EXE=<this file>. For now it only records the arguments it
# was given, one per line, in $WOT_GAME_LOG (default: /tmp/wot-game-args.txt); the issue GAME-RUN
# makes it run the game host example with them.
printf '%s\n' "$@" > "${WOT_GAME_LOG:-/tmp/wot-game-args.txt}"
