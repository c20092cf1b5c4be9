#!/usr/bin/env bash
# Builds the program, the native stand-ins and the tests, then runs every test under Mono.
set -eu
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE="local:${TMPDIR:-/tmp}/clientshell-eventlog"
dotnet build tests/ClientShell.Tests/ClientShell.Tests.csproj -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
mono "$runner" tests/ClientShell.Tests/bin/Debug/net48/ClientShell.Tests.dll -noshadow -parallel none "$@"
