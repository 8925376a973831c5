#!/usr/bin/env bash
# Starts PostgreSQL and RabbitMQ, then builds the library and runs its tests.
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
bash scripts/services.sh
dotnet test tests/RenneVik.CAP.Tests.csproj
