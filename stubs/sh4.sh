#!/bin/sh
# Stand-in for the game (a host program, not rebuilt): a process named sh4.exe that stays up until
# it is ended. Mono names a process after its executable file, so sleep is copied as sh4.exe and
# exec'd, which keeps this script's process id.
d=$(mktemp -d)
cp "$(command -v sleep)" "$d/sh4.exe"
exec "$d/sh4.exe" infinity
