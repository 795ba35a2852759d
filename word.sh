#!/bin/bash
# Starts the service stand-in and the Word stand-in with the add-in and a document:
#   ./word.sh [document.txt|.docx]     (after ./check.sh or dotnet build has built them)
# Runs with a temporary HOME and Mono registry; the service prints the sign-in codes it "mails".
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8765}
T=$(mktemp -d); mkdir -p "$T/home" "$T/registry"
export HOME="$T/home" MONO_REGISTRY_PATH="$T/registry" CYNONIX_EDITOR_URL="http://127.0.0.1:$PORT/editor"
mono stubs/Service/bin/Debug/net48/cynonix-service.exe "$PORT" &
trap 'kill $!' EXIT
sleep 1
stubs/WINWORD/winword.sh Cynonix/bin/Debug/net48/CynonixWord.dll "$@"
