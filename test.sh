#!/bin/sh
# Builds everything (build.sh) and runs the tests under Mono, with Xvfb for the tests that make windows.
set -e
cd "$(dirname "$0")"
./build.sh
if [ -z "$DISPLAY" ]; then
	Xvfb :97 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
	xvfb=$!
	export DISPLAY=:97
	sleep 1
	# the desktop that Windows gives: a window manager and a tray host for the tray icons (README), at the
	# right: Mono makes its tooltip and menu windows at the top left before it places them
	openbox >/dev/null 2>&1 &
	wm=$!
	trayer --edge top --align right --widthtype request --height 24 >/dev/null 2>&1 &
	tray=$!
	trap 'kill $tray $wm $xvfb' EXIT
	sleep 1
fi
export MONO_IOMAP=all
# the vendors' graphics DLLs where the code looks for them (README, Start)
cp bin/libnhc_atipdlxx.so /atiadlxx.dll
cp bin/libnhc_nvcpl.so /nvcpl.dll
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/tests.dll -noshadow -parallel none > bin/test.log &
runner=$!
tail -f --pid=$runner bin/test.log &
# Mono difference: the unload of the tests' domain, after "Finished:" (every result is in by then), can
# wait for ever on a thread that waits for the display; the runner gets a minute to end after it.
waited=0
while kill -0 $runner 2>/dev/null && [ $waited -lt 60 ]; do
	grep -q "^  Finished:" bin/test.log && waited=$((waited + 1))
	sleep 1
done
if kill -0 $runner 2>/dev/null; then
	kill $runner
	failed=$(grep -c '\[FAIL\]' bin/test.log || true)
	echo "the runner did not end after its last test and is ended: $failed failed, by the results above"
	[ "$failed" = 0 ]
	exit
fi
wait $runner || true
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' bin/test.log | tail -1 | {
	read total errors failed skipped
	echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
	[ "$failed" = 0 ] && [ "$errors" = 0 ]
}
