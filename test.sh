#!/usr/bin/env bash
# The test command: builds everything (build.sh), then runs every program's self-test the way its users run it,
# under xvfb-run mono, plus one short test for each job no self-test covers. Ends with 'N passed, N failed'.
set -u
cd "$(dirname "$0")"
passed=0 failed=0
pass() { passed=$((passed+1)); echo "PASS $1"; }
fail() { failed=$((failed+1)); echo "FAIL $1"; }
# report NAME FILE RC: every 'PASS …' line of a self-test report counts; any other outcome is one failure.
report() {
  [ -f "$2" ] && sed -i '1s/^\xEF\xBB\xBF//' "$2"
  if [ "$3" = 0 ] && [ -s "$2" ] && ! grep -qv '^PASS ' "$2"; then
    n=$(grep -c '^PASS ' "$2"); passed=$((passed+n)); echo "PASS $1 ($n checks)"
  else fail "$1 (exit $3): $(head -c 2000 "$2" 2>/dev/null)"; fi
}
run() { timeout 900 xvfb-run -a -s "-screen 0 1400x1000x24" mono "$@"; }
if ! ./build.sh > build.log 2>&1; then tail -40 build.log; echo "0 passed, 1 failed"; exit 1; fi
out=$PWD/out work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
sh stubs/pack-addon.sh > /dev/null
export MELTATO_TEST_PLUGIN_SOURCE=$PWD/stubs/addon/MELTATO

# Assistant (runtime/ValsaVio.exe)
rm -f "$out/runtime/self-test.txt"; run "$out/runtime/ValsaVio.exe" --self-test; report "assistant --self-test" "$out/runtime/self-test.txt" $?
run "$out/runtime/ValsaVio.exe" --startup-self-test "$work/startup.txt"; report "assistant --startup-self-test" "$work/startup.txt" $?
run "$out/runtime/ValsaVio.exe" --startup-cancel-self-test "$work/cancel.txt"; report "assistant --startup-cancel-self-test" "$work/cancel.txt" $?
rm -f "$out/runtime/scan-summary-self-test.txt"; run "$out/runtime/ValsaVio.exe" --scan-summary-test; report "assistant --scan-summary-test" "$out/runtime/scan-summary-self-test.txt" $?

# Setup and Uninstall; Setup's self-test opens the runtime payload the build embedded.
MELTATO_TEST_RUNTIME_PACKAGE=$PWD/build/setup/obj/payload/runtimePayload run "$out/Setup.exe" --self-test "$work/setup.txt"; report "Setup --self-test" "$work/setup.txt" $?
run "$out/Uninstall.exe" --self-test "$work/uninstall.txt"; report "Uninstall --self-test" "$work/uninstall.txt" $?

# Jobs no self-test covers: the scan summaries of a SavedVariables file, the previews, the launcher's forwarding.
sh stubs/make-game.sh "$work/game" > /dev/null; saved=$work/game/_forever_/WTF/Account/ACCOUNT/SavedVariables/MELTATO.lua
run "$out/runtime/ValsaVio.exe" --scan-summary-file "$saved" "$work/s1.json"
python3 -c 'import json,sys;s=json.load(open(sys.argv[1]+".stats"));json.load(open(sys.argv[1]+".wire.json"));d=json.load(open(sys.argv[1]));assert s["listings"]>0 and s["rows"]>0 and d' "$work/s1.json" && pass "--scan-summary-file writes summary, wire and stats" || fail "--scan-summary-file"
run "$out/runtime/ValsaVio.exe" --scan-summary-v2-file "$saved" "$work/s2.json"
python3 -c 'import json,sys;s=json.load(open(sys.argv[1]+".stats"));d=json.load(open(sys.argv[1]));assert d["lc"]==s["lc"]>0 and s["ic"]>0' "$work/s2.json" && pass "--scan-summary-v2-file writes ss2 and stats" || fail "--scan-summary-v2-file"
# drawn PNW: the PNG is at least W px wide and holds the window's text and controls, not its background alone.
drawn() { [ "$(identify -format %w "$1")" -ge "$2" ] && [ "$(identify -format %k "$1")" -ge 100 ]; }
for mode in --preview --preview-setup; do
  run "$out/runtime/ValsaVio.exe" $mode "$work/p$mode.png" && drawn "$work/p$mode.png" 1060 && pass "assistant $mode draws the window" || fail "assistant $mode"
done
run "$out/Setup.exe" --preview "$work/setup.png" && drawn "$work/setup.png" 600 && pass "Setup --preview draws the window" || fail "Setup --preview"
run "$out/ValsaVio.exe" --preview "$work/launched.png"; rc=$?
[ $rc = 0 ] && [ -s "$work/launched.png" ] && pass "launcher forwards --preview to runtime/ValsaVio.exe and waits" || fail "launcher forwarding (exit $rc)"

# The assistant as users run it against the stand-in servers, with a game folder that holds scans, a history
# request and the addon: it uploads the scans, writes the market's reference prices and the requested history into
# the addon and reports telemetry, started by the launcher with --tray as at login: hidden, with its icon in the
# desktop's tray (trayer), whose menu opens it (打开助手) and quits it (退出助手); 登录 signs in and out;
# 开机自动启动 sets and clears the Run value.
# Then Setup installs into a new folder and starts the assistant, whose update check finds the release the server
# offers and opens the launcher's update window, which downloads it and runs Setup to update; Uninstall removes it all.
until_() { local n=$1; shift; for _ in $(seq "$n"); do sleep 1; "$@" && return 0; done; return 1; }
settings() { python3 -c "import json,sys;s=json.load(open(sys.argv[1],encoding='utf-8-sig'));sys.exit(0 if eval(sys.argv[2]) else 1)" "$data/settings.json" "$1" 2>/dev/null; }
synced() { settings 'len(s["Transfers"])==2 and all(t["Status"]=="上传成功" for t in s["Transfers"])' && grep -q forever.normal.horde.cn "$addon/MeltaToWebPrices.lua" &&
  grep -q sync_id= "$addon/MeltaToDeskHistory.lua" && [ -s stubs/out/data/ops.jsonl ]; }
# press NAME: clicks the middle of the control whose window carries that name (Mono names its controls' X windows).
shown() { xwininfo -root -tree | sed -n "s/.*\"$1\": ()  \([0-9]*\)x\([0-9]*\)+[-0-9]*+[-0-9]*  +\([-0-9]*\)+\([-0-9]*\)\$/\1 \2 \3 \4/p" | head -1 | grep .; }
press() { local w h x y; read -r w h x y < <(shown "$1") && xdotool mousemove $((x+w/2)) $((y+h/2)) click 1; }
# tray KEY: opens the menu of the assistant's icon in the tray and picks an item: Down 打开助手, Up 退出助手.
icon() { xwininfo -name panel -tree | sed -n 's/^ *0x[0-9a-f]* (has no name): ()  \([0-9]*\)x\([0-9]*\)+0+0  +\([0-9]*\)+\([0-9]*\)$/\1 \2 \3 \4/p' | awk '$1>1' | head -1 | grep .; }
# viewable NAME: counts the top-level windows so named (xwininfo's form) that are on the screen; menu: a popup, which has no name, is.
viewable() { xwininfo -root -children | sed -n "s/^ *\(0x[0-9a-f]*\) $1.*/\1/p" | xargs -rn1 xwininfo -id | grep -c IsViewable; }
menu() { [ "$(viewable '(has no name): ()')" != 0 ]; }
tray() { local w h x y; read -r w h x y < <(icon) && xdotool mousemove $((x+w/2)) $((y+h/2)) click 3 && until_ 10 menu && xdotool key "$1" Return; }
hidden() { [ "$(viewable '"咕咕赚钱助手同步器"')" = 0 ]; }
running() { pgrep -f "mono[-a-z]* $1" > /dev/null; }
autostart() { grep -q GarsaNiaAssistant "$work/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml" 2>/dev/null; }
rm -rf stubs/out/data
if sh stubs/start.sh --version 0.3.78 > "$work/stubs.log" 2>&1; then
  sh stubs/make-game.sh "$work/wow" --history > /dev/null; game=$work/wow/_forever_; addon=$game/Interface/AddOns/MELTATO
  cp -r stubs/addon/MELTATO "$game/Interface/AddOns/"; data=$out/runtime/data; rm -rf "$data"; mkdir -p "$data"
  printf '{"GameFolders":["%s"],"PreferredGameFolder":"%s"}' "$game" "$game" > "$data/settings.json"
  Xvfb -displayfd 3 -screen 0 1400x1000x24 3> "$work/display" 2> /dev/null & screen=$!; sleep 1; export DISPLAY=:$(cat "$work/display")
  trayer --edge bottom --align right --widthtype pixel --width 120 --height 32 2> /dev/null & panel=$!
  HOME=$work PATH=$PWD/stubs:$PWD/stubs/out/bin:$PATH mono "$out/ValsaVio.exe" --tray > "$work/assistant.log" 2>&1
  until_ 60 icon > /dev/null && sleep 5 && hidden && tray Down && until_ 10 eval '! hidden' &&
    pass "--tray starts hidden with its icon in the tray, whose 打开助手 shows the window" || fail "--tray and 打开助手"
  until_ 120 synced && pass "sync round trip: scans uploaded, prices and history written into the addon, telemetry sent" || fail "sync round trip (see stubs/out/server.log)"
  press '登录'; until_ 20 settings 's["LocalAccountToken"]' && { until_ 10 press '已登录'; sleep 2; xdotool key Return; until_ 20 settings 'not s["LocalAccountToken"]'; } &&
    pass "登录 signs in through the account service and out again" || fail "sign-in and sign-out"
  press '开机自动启动'; until_ 10 autostart && { press '开机自动启动'; until_ 10 eval '! autostart'; } && pass "开机自动启动 sets and clears the Run value" || fail "auto start"
  touch "$work/before-exit"; tray Up; until_ 30 eval '! running "$out/runtime/ValsaVio.exe"' && [ "$data/settings.json" -nt "$work/before-exit" ] &&
    pass "退出助手 in the tray menu ends the assistant and saves its settings" || fail "退出助手"
  rm -rf "$data"; inst=$work/inst/GarsaNia
  HOME=$work mono "$out/Setup.exe" > "$work/setup.log" 2>&1 &
  until_ 30 press 'C:.GarsaNia' && xdotool key ctrl+a type "$inst" && press '安装'
  for _ in 1 2; do until_ 60 press OK; done
  until_ 30 shown '立即更新' > /dev/null && grep -qx GarsaNia.Assistant.Install.v2 "$inst/install/meltato-install.txt" && [ -f "$inst/runtime/ValsaVio.exe" ] &&
    [ -f "$work/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/garsaniaassistant/values.xml" ] &&
    pass "Setup installs into a new folder, registers it and starts the assistant, which offers the newer release" || fail "Setup install and update offer"
  waiting() { shown '等待旧版同步器退出.*' > /dev/null || { press '立即更新'; false; }; }
  until_ 90 waiting; tray Up  # quit the assistant from its tray
  until_ 60 shown '咕咕赚钱助手同步器已更新至 0.3.78.*' > /dev/null && grep -qx GarsaNia.Assistant.Install.v2 "$inst/install/meltato-install.txt" &&
    pass "the update window downloads and verifies the release and Setup updates the installed tree" || fail "update through the launcher's window: $(xwininfo -root -tree | awk '/^     0x/{f=/检查更新/} f' | grep -o '"[^"]*"' | sort -u | tr '\n' ' ') marker: $(head -1 "$inst/install/meltato-install.txt" 2>&1)"
  pkill -f "$work/inst"; sleep 1; entry=$work/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/garsaniaassistant
  HOME=$work PATH=$PWD/stubs/powershell:$PATH mono "$inst/Uninstall.exe" > "$work/uninstall.log" 2>&1 &
  until_ 30 press '删除全部助手数据.*' && press '确认卸载'
  until_ 60 eval '[ ! -e "$inst" ] && [ ! -e "$entry/values.xml" ]' && pass "Uninstall removes the program with its data and its uninstall entry" || fail "uninstall"
  until_ 10 press OK; kill $panel $screen "$(cat stubs/out/server.pid)" 2>/dev/null
else fail "stand-in servers did not start: $(tail -5 "$work/stubs.log")"; fi
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
