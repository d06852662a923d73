#!/bin/bash
# Builds everything and runs every test (windows under Xvfb).
set -e
cd "$(dirname "$0")/.."
bash tools/setup.sh
export MONO_IOMAP=all
dotnet build DraraNia.sln
bash tools/webservices.sh
xvfb-run -a dotnet test tests/DraraNia.Tests.csproj --no-build
