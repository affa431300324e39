#!/usr/bin/env bash
# Builds the native stand-in, publishes the core into a home folder beside agent.config and
# tracelyzer.conf, and starts the example on 127.0.0.1 (PORT, default 5080).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$here/../.."
home="$here/.valvavio"
port="${PORT:-5080}"

make -s -C "$root/stubs/oboe"
dotnet publish "$root/src/oboe.managed.core/oboe.managed.core.csproj" -f net10.0 -o "$home/netcoreapp3.1" -v quiet -nologo
cp "$root/src/oboe.managed.core/agent.config" "$home/agent.config"
echo "clientid=8a3b5f0e-6c1d-4e2f-9a7b-0c1d2e3f4a5b" > "$home/tracelyzer.conf"
dotnet build "$here/AspNetCoreExample.csproj" -v quiet -nologo

export VALVAVIO_HOME_APM_DOTNET="$home"
export VALVAVIO_SERVICE_KEY="example-token:aspnetcore-example"
export VALVAVIO_REPORTER=file
export VALVAVIO_COLLECTOR="$home/collector.json"

echo "ValvaVio example on http://127.0.0.1:$port ; events and metrics go to $VALVAVIO_COLLECTOR"
exec dotnet run --no-build --project "$here/AspNetCoreExample.csproj" --urls "http://127.0.0.1:$port"
