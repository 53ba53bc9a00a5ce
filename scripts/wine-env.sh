# Shared by the Wine scripts: where things live, and the one-time setup of Wine and its prefix.
# Sourced, not run.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
run="$root/.run"
mkdir -p "$run"
export WINEPREFIX="${WINEPREFIX:-$run/wineprefix}"
export WINEDEBUG=-all
programdata="$WINEPREFIX/drive_c/ProgramData/Valralin/TallySync"

need() {
    local missing=()
    for p in "$@"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >"$run/apt.log" 2>&1
    fi
}

# Wine's output goes to files: through a pipe or $(...) it hangs until Wine's background processes end.
prefix() {
    # fonts-wine holds Wine's own Tahoma, which --no-install-recommends would leave out.
    need wine wine64 fonts-wine
    if [ ! -f "$WINEPREFIX/system.reg" ]; then
        # No Mono or Gecko install prompts at set-up: the programs are self-contained .NET (which
        # needs mscoree itself, so this is for wineboot only).
        WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i >"$run/wineboot.log" 2>&1
        wineserver -w
    fi
    # WinForms asks for Segoe UI or a sans-serif fallback; Wine's own Tahoma serves.
    mkdir -p "$WINEPREFIX/drive_c/windows/Fonts"
    cp -n /usr/share/wine/fonts/tahoma*.ttf "$WINEPREFIX/drive_c/windows/Fonts/" 2>/dev/null || true
}

# Wine's desktop belongs to the first program of the prefix, so the service and the tray share one
# display: $DISPLAY, or an Xvfb display :77 where there is no screen.
display() {
    if [ -z "${DISPLAY:-}" ]; then
        export DISPLAY=:77
        if [ ! -f "$run/xvfb.pid" ]; then
            need xvfb
            Xvfb :77 -screen 0 1280x800x24 >"$run/xvfb.log" 2>&1 &
            echo $! >"$run/xvfb.pid"
            sleep 1
        fi
    fi
}

# Once neither program runs, Wine's own processes and the Xvfb display end too.
idle() {
    if [ ! -f "$run/service.pid" ] && [ ! -f "$run/tray.pid" ]; then
        wineserver -k 2>/dev/null || true
        stop xvfb
    fi
}

# publish PROJECT NAME: self-contained win-x64 build into .run/NAME
publish() {
    dotnet publish "$root/$1" -c Release -r win-x64 --self-contained -o "$run/$2" -v quiet -nologo >"$run/publish-$2.log" 2>&1 \
        || { cat "$run/publish-$2.log"; return 1; }
}

# stop NAME: ends the process started under that name and waits for it.
stop() {
    local pidfile="$run/$1.pid"
    [ -f "$pidfile" ] || return 0
    local pid; pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
    kill -9 "$pid" 2>/dev/null || true
    rm -f "$pidfile"
}
