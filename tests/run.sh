#!/usr/bin/env bash
# Builds the program, the native stand-ins, the cloud stand-in and the tests, then runs every
# test under Mono, with a registry, event log and home folder of this run's own.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/ClientShell.Tests/ClientShell.Tests.csproj -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
run=$(mktemp -d)
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="$run/registry"
export MONO_EVENTLOG_TYPE="local:$run/eventlog"
TMPDIR="$run" HOME="$run/home" mono "$runner" tests/ClientShell.Tests/bin/Debug/net48/ClientShell.Tests.dll -noshadow -parallel none "$@"
