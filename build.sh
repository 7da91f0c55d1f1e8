#!/usr/bin/env bash
# Builds the web library (into site/bin), the indexing service, the stand-ins and the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ReposService/ReposService.csproj -nologo -v q
dotnet build tests/Repos.Tests.csproj -nologo -v q
dotnet build stubs/WebHost/WebHost.csproj -nologo -v q
if [ -d stubs/TdsServer ]; then dotnet build stubs/TdsServer/TdsServer.csproj -nologo -v q; fi
if [ -x stubs/native/build.sh ]; then stubs/native/build.sh; fi
