#!/usr/bin/env bash
# Starts or stops the tray as a Windows program under Wine, on $DISPLAY, or on an Xvfb display :77
# where there is no screen. It talks to the service (scripts/wine-service.sh) over the pipe.
#   scripts/wine-tray.sh start | stop
set -euo pipefail
source "$(dirname "$0")/wine-env.sh"

case "${1:-}" in
start)
    prefix
    publish src/Valralin.TallySync.Tray tray
    display
    wine "$run/tray/Valralin.TallySync.Tray.exe" >"$run/tray.log" 2>&1 &
    echo $! >"$run/tray.pid"
    echo "tray started on display $DISPLAY; its output: $run/tray.log"
    ;;
stop)
    stop tray
    idle
    ;;
*) echo "usage: $0 start|stop"; exit 2 ;;
esac
