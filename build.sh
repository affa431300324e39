#!/usr/bin/env bash
# Builds the native stand-in, the assemblies, and runs every test project.
set -euo pipefail
cd "$(dirname "$0")"

make -C stubs/oboe

# The core, oboe.managed.core (net10.0 and net48), and its tests.
dotnet build src/oboe.managed.core/oboe.managed.core.csproj
dotnet test tests/Core.Tests/Core.Tests.csproj

# The SDK, ValvaVio.Instrumentation, and the ASP.NET Core example. The SDK's tests do not reference
# the core: it is published into a home folder, where the SDK finds it at run time.
dotnet build src/ValvaVio.Instrumentation/ValvaVio.Instrumentation.csproj
dotnet build examples/aspnetcore/AspNetCoreExample.csproj
home=$(mktemp -d)
dotnet publish src/oboe.managed.core/oboe.managed.core.csproj -f net10.0 -o "$home/netcoreapp3.1"
dotnet test tests/Sdk.Tests/Sdk.Tests.csproj -e VALVAVIO_HOME_APM_DOTNET="$home" --filter "Category!=NoOperationMode"
# No-operation mode, each in a process of its own: automatic instrumentation on, and no core in the home folder.
dotnet test tests/Sdk.Tests/Sdk.Tests.csproj --no-build -e VALVAVIO_HOME_APM_DOTNET="$home" -e CORECLR_ENABLE_PROFILING=1 --filter Category=NoOperationMode
dotnet test tests/Sdk.Tests/Sdk.Tests.csproj --no-build -e VALVAVIO_HOME_APM_DOTNET="$(mktemp -d)" --filter Category=NoOperationMode

# The classic ASP.NET module, ValvaVio.Agent (net48), and its tests under Mono: they serve the
# example site (examples/aspnet) with fastcgi-mono-server4 behind nginx, and send it requests.
dotnet build src/ValvaVio.Agent/ValvaVio.Agent.csproj
dotnet build tests/Agent.Tests/Agent.Tests.csproj
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/Agent.Tests/bin/Debug/net48/Agent.Tests.dll
