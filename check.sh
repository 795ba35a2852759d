#!/bin/bash
# Builds everything, then runs the tests under Xvfb with a temporary HOME and Mono registry.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Cynonix.sln -v q -nologo
T=$(mktemp -d)
mkdir -p "$T/home" "$T/registry"
HOME="$T/home" MONO_REGISTRY_PATH="$T/registry" DOTNET_CLI_HOME="$T/home" DOTNET_NOLOGO=1 \
  PATH="$PWD/stubs/path:$PATH" \
  xvfb-run -a -s "-screen 0 1280x800x24" dotnet test Cynonix.sln --no-build "$@"
