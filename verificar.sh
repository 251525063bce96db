#!/usr/bin/env bash
# Compila a solução inteira e roda todos os testes sob o Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build plugin_abase.slnx -nologo -v quiet
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    bin/plugin_abase.Testes.dll -noshadow
