#!/usr/bin/env bash
# Builds the native stand-in, the assemblies, and runs every test project.
set -euo pipefail
cd "$(dirname "$0")"

make -C stubs/oboe

# The core, oboe.managed.core (net10.0 and net48), and its tests.
dotnet build 002_ValvaVio/oboe.managed.core.csproj
dotnet test tests/Core.Tests/Core.Tests.csproj
