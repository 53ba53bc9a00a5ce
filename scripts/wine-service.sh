#!/usr/bin/env bash
# Starts or stops the service as a Windows program under Wine, in console mode, pointed at the
# stand-ins on 127.0.0.1 (start them first with scripts/standins.sh).
#   scripts/wine-service.sh start | stop
set -euo pipefail
source "$(dirname "$0")/wine-env.sh"

case "${1:-}" in
start)
    prefix
    publish src/Valralin.TallySync.Service service
    mkdir -p "$programdata"
    # The stand-ins' settings (the SQL Server stand-in as the database, encryption off), on the first start.
    cp -n "$root/stubs/appsettings.json" "$programdata/appsettings.json"
    display
    wine "$run/service/Valralin.TallySync.Service.exe" >"$run/service.log" 2>&1 &
    echo $! >"$run/service.pid"
    echo "service started; its output: $run/service.log, its data folder: $programdata"
    ;;
stop)
    stop service
    idle
    ;;
*) echo "usage: $0 start|stop"; exit 2 ;;
esac
