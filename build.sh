#!/usr/bin/env bash
# Builds the native stand-in, the assemblies, and runs every test project.
set -euo pipefail
cd "$(dirname "$0")"

make -C stubs/oboe
