#!/bin/sh
# Stand-in for the game, which is a host program and is not rebuilt here: makes a folder
# with "Dexter Stardust.exe" (a copy of the system's sleep, so it keeps running when started)
# and "Dexter Stardust_Data/resources.assets" with a few arbitrary bytes. Its data file is not
# the game's, so the installer reports the build as not compatible.
# Usage: sh stubs/make-game.sh FOLDER
set -e
mkdir -p "$1/Dexter Stardust_Data"
cp "$(command -v sleep)" "$1/Dexter Stardust.exe"
printf 'stand-in game data\n' > "$1/Dexter Stardust_Data/resources.assets"
