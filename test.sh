#!/usr/bin/env bash
# Builds everything, then runs the xunit tests under Mono (arguments go to the xunit console,
# e.g. -class LibraryTests). One run at a time: the tests start servers on fixed ports.
set -euo pipefail
cd "$(dirname "$0")"
exec 9>/tmp/repos-test.lock
flock 9
./build.sh
export MONO_IOMAP=all
set +e
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Repos.Tests.dll -parallel none "$@" | tee /tmp/repos-tests.log
rc=${PIPESTATUS[0]}
set -e
# the plain closing line: N passed, N failed
awk '/Total: /{for(i=1;i<=NF;i++){if($i=="Total:")t=$(i+1);if($i=="Failed:")f=$(i+1);if($i=="Errors:")e=$(i+1)}} END{gsub(",","",t);gsub(",","",f);gsub(",","",e);print (t-f-e) " passed, " (f+e) " failed"}' /tmp/repos-tests.log
exit $rc
