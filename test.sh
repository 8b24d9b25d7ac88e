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
for mode in --preview --preview-setup; do
  run "$out/runtime/ValsaVio.exe" $mode "$work/p$mode.png" && [ "$(identify -format %w "$work/p$mode.png")" -ge 1060 ] && pass "assistant $mode draws the window" || fail "assistant $mode"
done
run "$out/ValsaVio.exe" --preview "$work/launched.png"; rc=$?
[ $rc = 0 ] && [ -s "$work/launched.png" ] && pass "launcher forwards --preview to runtime/ValsaVio.exe and waits" || fail "launcher forwarding (exit $rc)"

# The sync round trip as users run it (A1, A4, A5, A12): the assistant, started in the tray against the stand-in
# servers with a game folder that holds scans, a history request and the addon, uploads the scans, writes the
# market's reference prices and the requested history into the addon and reports telemetry.
if sh stubs/start.sh > "$work/stubs.log" 2>&1; then
  sh stubs/make-game.sh "$work/wow" --history > /dev/null; game=$work/wow/_forever_; addon=$game/Interface/AddOns/MELTATO
  cp -r stubs/addon/MELTATO "$game/Interface/AddOns/"; data=$out/runtime/data; rm -rf "$data"; mkdir -p "$data"
  printf '{"GameFolders":["%s"],"PreferredGameFolder":"%s"}' "$game" "$game" > "$data/settings.json"
  HOME=$work setsid xvfb-run -a mono "$out/runtime/ValsaVio.exe" --tray > "$work/assistant.log" 2>&1 & app=$!
  for i in $(seq 60); do sleep 2
    python3 -c 'import json,sys;t=json.load(open(sys.argv[1],encoding="utf-8-sig"))["Transfers"];assert len(t)==2 and all(x["Status"]=="上传成功" for x in t)' "$data/settings.json" 2>/dev/null &&
      grep -q 'forever.normal.horde.cn' "$addon/MeltaToWebPrices.lua" && grep -q 'sync_id=' "$addon/MeltaToDeskHistory.lua" && [ -s stubs/out/data/ops.jsonl ] && break
  done
  [ "$i" -lt 60 ] && pass "sync round trip: scans uploaded, prices and history written into the addon, telemetry sent" || fail "sync round trip (see $work/assistant.log, stubs/out/server.log)"
  kill -- -$app 2>/dev/null; kill "$(cat stubs/out/server.pid)" 2>/dev/null; rm -rf "$data"
else fail "stand-in servers did not start: $(tail -5 "$work/stubs.log")"; fi
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
