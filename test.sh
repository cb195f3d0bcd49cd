#!/usr/bin/env bash
# Builds the launcher and the stand-ins (start.sh --build) and the tests, then runs the tests with
# xunit's console runner under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
bash start.sh --build
dotnet build -nologo -v q tests
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/ReBlocksLauncher.Tests.dll -parallel none "$@"
