#!/bin/sh
# Starts the Word stand-in as a process named WINWORD, as Word runs (Mono names a process after
# its executable, so the stand-in runs on a copy of mono under that name):
#   stubs/WINWORD/winword.sh <path of CynonixWord.dll> [document]
D="${TMPDIR:-/tmp}/cynonix-winword"
mkdir -p "$D"
[ -x "$D/WINWORD" ] || cp "$(readlink -f "$(command -v mono)")" "$D/WINWORD"
exec "$D/WINWORD" "$(dirname "$0")/bin/Debug/net48/WINWORD.exe" "$@"
