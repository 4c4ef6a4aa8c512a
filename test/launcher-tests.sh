#!/usr/bin/env bash
# Drives the built launcher (bin/Launcher.exe) under Mono as a user does, with xdotool on its
# tray icon under Xvfb, trayer being the tray. Each test gets its own root (copies of bin/, the
# scripts and the tool manifest) and stops what it started.
set -u
repo=$(cd "$(dirname "$0")/.." && pwd)
export DISPLAY=:97 PATH="$repo/stubs:$PATH"
Xvfb $DISPLAY -screen 0 1024x768x24 >/dev/null 2>&1 & xvfb=$!
sleep 2
trayer --edge top --align left --widthtype pixel --width 100 --height 24 >/dev/null 2>&1 & tray=$!
trap 'kill $xvfb $tray 2>/dev/null' EXIT
pass=0 fail=0

new_root() {
    root=$(mktemp -d) run=$root/preview-installer/run
    cp -r "$repo/bin" "$repo/preview-installer" "$repo/dotnet-tools.json" "$root"
    rm -rf "$run"
    export BROWSER=$root/browser
    printf '#!/bin/sh\necho "$1" >> %s/browsed\n' "$root" > "$BROWSER"
    chmod +x "$BROWSER"
}
expect() { "$@" || { echo "  not true: $*"; ok=0; }; }
not() { ! "$@"; }
wait_for() { for _ in $(seq 90); do "$@" && return; sleep 1; done; return 1; }
message_box() { xdotool search --name '^NetSphere Free$'; }
answers() { curl -sf "http://127.0.0.1:$1" | grep -q 'NetSphere Free collector'; }
browsed() { [ "$(cat "$root/browsed" 2>/dev/null)" = "$1" ]; }
# Starts the launcher and waits until it has opened the browser or shows its message box.
launch() {
    rm -f "$root/browsed"
    (cd "$root" && exec mono bin/Launcher.exe "$@") >/dev/null 2>&1 &
    launcher=$!
    wait_for eval '[ -f "$root/browsed" ] || message_box >/dev/null'
    sleep 1
}
# menu N clicks the Nth item of the tray icon's context menu.
menu() { xdotool mousemove 12 12 click 3 sleep 1 mousemove 60 $((3 + 22 * $1)) click 1; }
exit_code() { wait_for eval '! kill -0 $launcher 2>/dev/null' || return 124; wait $launcher; }
# Launches, presses OK on the message box and expects exit code 1 and $1 in the stderr log.
launch_fails_with() {
    launch
    xdotool key --window "$(message_box)" Return 2>/dev/null
    exit_code
    expect [ $? = 1 ]
    expect grep -q "$1" "$run/launcher.stderr.log"
}
clean_up() {
    kill $launcher 2>/dev/null
    [ -f "$run/collector.pid" ] && kill "$(cat "$run/collector.pid")" 2>/dev/null
    rm -rf "$root"
}
run_test() {
    ok=1
    new_root
    "$1"
    clean_up
    if ((ok)); then pass=$((pass + 1)); echo "ok: $1"; else fail=$((fail + 1)); echo "FAILED: $1"; fi
}

launch_runs_install_then_start_and_opens_ui() {
    launch
    expect [ "$(grep -o -e 'Run folder' -e 'UI: [^ ]*' -e 'launcher started' "$run/launcher.stdout.log" | paste -sd'|')" \
        = 'Run folder|UI: http://127.0.0.1:8000|launcher started' ]
    expect answers 8000
    expect browsed http://127.0.0.1:8000
}

port_argument_picks_collector_and_ui_port() {
    for args in '--port 8080:8080' '-Port 8080:8080' '--port abc:8000' '--port:8000'; do
        launch ${args%:*}
        expect answers ${args#*:}
        expect browsed http://127.0.0.1:${args#*:}
        clean_up
        new_root
    done
}

tray_open_and_double_click_open_ui() {
    launch
    menu 1
    sleep 2
    xdotool mousemove 12 12 click --repeat 2 --delay 80 1
    sleep 2
    expect [ "$(paste -sd' ' "$root/browsed")" = 'http://127.0.0.1:8000 http://127.0.0.1:8000 http://127.0.0.1:8000' ]
}

tray_stop_stops_collector_and_launcher() {
    launch
    collector=$(cat "$run/collector.pid")
    menu 3
    expect exit_code
    expect not answers 8000
    expect not kill -0 "$collector" 2>/dev/null
    expect [ ! -f "$run/collector.pid" ]
}

tray_exit_leaves_collector_for_next_launch() {
    launch
    menu 4
    expect exit_code
    expect answers 8000
    launch
    expect grep -q 'already running' "$run/launcher.stdout.log"
    expect kill -0 $launcher
    expect browsed http://127.0.0.1:8000
}

failed_launch_reports_in_message_box_and_stderr_log() {
    rm "$root/preview-installer/start-preview-collector.ps1"
    launch_fails_with "$root/preview-installer/start-preview-collector.ps1"
    clean_up
    new_root
    python3 -m http.server --bind 127.0.0.1 8000 >/dev/null 2>&1 & listener=$!
    launch_fails_with 'start-preview-collector.ps1 failed with exit code 1'
    kill $listener
    clean_up
    new_root
    echo '[Console]::Error.Write("x" * 100000); exit 1' > "$root/preview-installer/install-preview-collector.ps1"
    launch_fails_with 'install-preview-collector.ps1 failed with exit code 1'
}

scripts_error_paths() {
    cd "$root"
    PATH=$(dirname "$(command -v dotnet)"):/usr/bin:/bin dotnet pwsh -NoProfile -File preview-installer/install-preview-collector.ps1 2>"$root/err"
    expect [ $? != 0 ]
    expect grep -q 'preview-collector was not found' "$root/err"
    expect dotnet pwsh -NoProfile -File preview-installer/stop-preview-collector.ps1 >/dev/null
    cd "$repo"
}

for t in launch_runs_install_then_start_and_opens_ui port_argument_picks_collector_and_ui_port \
    tray_open_and_double_click_open_ui tray_stop_stops_collector_and_launcher \
    tray_exit_leaves_collector_for_next_launch failed_launch_reports_in_message_box_and_stderr_log scripts_error_paths; do
    run_test $t
done
echo "$pass passed, $fail failed"
((fail == 0))
