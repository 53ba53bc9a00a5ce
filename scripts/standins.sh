#!/usr/bin/env bash
# Starts or stops the stand-ins the programs need, on 127.0.0.1: the Tally gateway with the sample
# company (port 9000), the account server (port 9080), and PostgreSQL with the SQL Server stand-in.
#   scripts/standins.sh start | stop
set -euo pipefail
source "$(dirname "$0")/wine-env.sh"

case "${1:-}" in
start)
    dotnet build "$root/stubs/TallyGateway" -c Release -v quiet -nologo >"$run/build-standins.log" 2>&1
    dotnet build "$root/stubs/AccountServer" -c Release -v quiet -nologo >>"$run/build-standins.log" 2>&1
    # The gateway reads a working copy of the sample books, so changes made "in Tally" stay out of the repo.
    [ -d "$run/tally-data" ] || cp -r "$root/stubs/TallyGateway/data" "$run/tally-data"
    dotnet "$root/stubs/TallyGateway/bin/Release/net10.0/TallyGateway.dll" --Data "$run/tally-data" >"$run/tally.log" 2>&1 &
    echo $! >"$run/tally.pid"
    dotnet "$root/stubs/AccountServer/bin/Release/net10.0/AccountServer.dll" >"$run/account.log" 2>&1 &
    echo $! >"$run/account.pid"
    echo "Tally gateway on 127.0.0.1:9000 (books in $run/tally-data), account server on 127.0.0.1:9080 (log $run/account.log)"
    "$root/stubs/SqlServerStandIn/start.sh"
    ;;
stop)
    stop tally
    stop account
    "$root/stubs/SqlServerStandIn/start.sh" stop
    ;;
*) echo "usage: $0 start|stop"; exit 2 ;;
esac
