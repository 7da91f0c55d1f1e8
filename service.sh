#!/usr/bin/env bash
# Starts the indexing service under mono-service against the database stand-in on REPOS_DB_PORT
# (default 14330, the site's); `./service.sh stop` ends it. Its lock file, NTLM user file and
# event log are kept in REPOS_SERVICE_DIR, its search listener is on REPOS_SERVICE_PORT.
set -euo pipefail
cd "$(dirname "$0")"
DIR=${REPOS_SERVICE_DIR:-/tmp/repos/service}
LOCK=$DIR/ReposService.lock
if [ "${1:-}" = "stop" ]; then
  PID=$(cat "$LOCK")
  kill "$PID"
  while kill -0 "$PID" 2>/dev/null; do sleep 0.2; done
  exit 0
fi
EXE=ReposService/bin/Debug/net48/ReposService.exe
if [ ! -f "$EXE" ]; then ./build.sh; fi
mkdir -p "$DIR" /tmp/repos/index /tmp/repos/real   # and the sample's index and real-server folders

# the settings ReposService reads from Registry.LocalMachine (Mono keeps them in files)
csharp -e "var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Obbera\RepositoryXP\Service\");
  k.SetValue(\"ServerName\", \"127.0.0.1,${REPOS_DB_PORT:-14330}\"); k.SetValue(\"DBName\", \"Repos\");
  k.SetValue(\"IPAddress\", new byte[] { 127, 0, 0, 1 }); k.SetValue(\"PortNumber\", ${REPOS_SERVICE_PORT:-4546}); k.Close();"

# Integrated Security=True signs in through GSSAPI: gss-ntlmssp takes the user from this file
echo "REPOS:repos:repos" > "$DIR/ntlm-user"
export NTLM_USER_FILE=$DIR/ntlm-user
# Mono's EventLog drops entries unless told where to keep them
export MONO_EVENTLOG_TYPE=local:$DIR/eventlog
mono-service -d:"$DIR" -l:"$LOCK" "$PWD/$EXE"
echo "ReposService started, lock file $LOCK, event log $DIR/eventlog"
