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
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
