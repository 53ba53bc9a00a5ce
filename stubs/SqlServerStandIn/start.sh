#!/usr/bin/env bash
# Starts the SQL Server stand-in: a private PostgreSQL cluster on 127.0.0.1:54329 and the TDS front
# end on 127.0.0.1:14333 (login sa / stand-in, Encrypt=false). "start.sh stop" stops both.
# Installs Debian's postgresql when its server is missing. Everything lives in $STANDIN_DIR
# (default /tmp/sqlserver-standin): the cluster, the logs and the pid file.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir="${STANDIN_DIR:-/tmp/sqlserver-standin}"
pg_port="${STANDIN_PG_PORT:-54329}"
port="${STANDIN_PORT:-14333}"

as_pg() {
    # initdb and postgres refuse to run as root: root runs them as the postgres user.
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

pg_bin() {
    local initdb
    initdb=$(ls /usr/lib/postgresql/*/bin/initdb 2>/dev/null | sort -V | tail -1 || true)
    [ -n "$initdb" ] && dirname "$initdb"
}

if [ "${1:-start}" = stop ]; then
    if [ -f "$dir/standin.pid" ]; then
        kill "$(cat "$dir/standin.pid")" 2>/dev/null || true
        rm -f "$dir/standin.pid"
    fi
    bin=$(pg_bin || true)
    if [ -n "$bin" ] && [ -f "$dir/pg/postmaster.pid" ]; then
        as_pg "$bin/pg_ctl" -D "$dir/pg" -m fast stop >/dev/null
    fi
    echo "SQL Server stand-in stopped."
    exit 0
fi

bin=$(pg_bin || true)
if [ -z "$bin" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
    bin=$(pg_bin)
fi

mkdir -p "$dir"
[ "$(id -u)" = 0 ] && chown postgres "$dir"
if [ ! -f "$dir/pg/PG_VERSION" ]; then
    as_pg "$bin/initdb" -D "$dir/pg" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! as_pg "$bin/pg_ctl" -D "$dir/pg" status >/dev/null 2>&1; then
    as_pg "$bin/pg_ctl" -D "$dir/pg" -l "$dir/pg.log" -w \
        -o "-p $pg_port -k $dir -c listen_addresses=127.0.0.1" start >/dev/null
fi

if [ -f "$dir/standin.pid" ] && kill -0 "$(cat "$dir/standin.pid")" 2>/dev/null; then
    echo "SQL Server stand-in already running on 127.0.0.1,$port."
    exit 0
fi
dotnet build "$here" -c Release -v q -nologo >/dev/null
STANDIN_PORT="$port" STANDIN_PG_PORT="$pg_port" \
    nohup dotnet "$here/bin/Release/net10.0/SqlServerStandIn.dll" >"$dir/standin.log" 2>&1 &
echo $! >"$dir/standin.pid"
for _ in $(seq 1 100); do
    if grep -q "listening" "$dir/standin.log" 2>/dev/null; then
        echo "SQL Server stand-in on 127.0.0.1,$port (PostgreSQL on 127.0.0.1:$pg_port, files in $dir)."
        exit 0
    fi
    kill -0 "$(cat "$dir/standin.pid")" 2>/dev/null || break
    sleep 0.2
done
cat "$dir/standin.log" >&2
exit 1
