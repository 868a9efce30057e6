#!/bin/sh
# Builds everything (build.sh), then runs the tests one at a time under Xvfb.
set -e
cd "$(dirname "$0")"
./build.sh
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/bin/Release/net48/PatchExec.Tests.dll -parallel none "$@"
