#!/usr/bin/env bash
# Starts the site: the SQL Server stand-in (fresh database under /tmp, on the port named in
# site/Web.config), then the web host on port 8080 (stubs/WebHost: Debian's xsp4 cannot start
# under Mono 6.8). With --background both keep running after the script.
set -euo pipefail
cd "$(dirname "$0")"
TDS=stubs/TdsServer/bin/Debug/net10.0/TdsServer.dll
if [ ! -f site/bin/ReposWeb.dll ] || [ ! -f site/bin/WebHost.exe ] || [ ! -f site/bin/libOle32.so ] || [ ! -f "$TDS" ]; then ./build.sh; fi

PORT=$(sed -n 's/.*Data Source=127\.0\.0\.1,\([0-9]*\).*/\1/p' site/Web.config)
DB=/tmp/repos-site.db
# the sample's folders: temporary, real-server, index and page viewer (nsasys_TempFolder,
# nsasys_RealServerAddr, nsasys_IndexPath, nsasys_WPVPath)
mkdir -p /tmp/repos/temp /tmp/repos/real /tmp/repos/index /tmp/repos/wpv
LOG=/tmp/repos-tds.log
dotnet "$TDS" "$PORT" "$DB" --init db/schema.sql db/sample.sql > "$LOG" 2>&1 &
TDS_PID=$!
until grep -q "listening" "$LOG"; do
  if ! kill -0 "$TDS_PID" 2>/dev/null; then cat "$LOG"; exit 1; fi
  sleep 0.5
done

# Mono finds the native stand-ins (site/bin/lib*.so) through the library path.
export LD_LIBRARY_PATH="$PWD/site/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# The page renderer and MP4 header builder stand-ins find the viewer's files (written from
# do_wpvBin into the real-server folder) there, since the names reach them protected.
export REPOS_VIEWER_FILES=/tmp/repos/real/
echo "Open http://127.0.0.1:8080/REPOS/"
if [ "${1:-}" = "--background" ]; then
  mono site/bin/WebHost.exe site 8080 /REPOS > /tmp/repos-web.log 2>&1 &
  echo "$TDS_PID $!" > /tmp/repos-site.pids
  until grep -q "Listening" /tmp/repos-web.log; do sleep 0.5; done
  echo "database stand-in pid $TDS_PID, web host pid $!, logs /tmp/repos-tds.log /tmp/repos-web.log"
else
  trap 'kill "$TDS_PID"' EXIT
  mono site/bin/WebHost.exe site 8080 /REPOS
fi
