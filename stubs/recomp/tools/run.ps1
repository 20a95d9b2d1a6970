# Stand-in for the recomp folder's tools\run.ps1, a sh script that stubs/bin/powershell runs: "plays"
# for IF2_STANDIN_PLAY_SECONDS (3) and exits with IF2_STANDIN_EXIT (0). It writes logs\run-<date>.log
# and a few lines into $PLAY_ISSUES; IF2_STANDIN_NO_AVX2=1 puts the lifted SPU code's fatal line
# (Cpu.FatalMarker) in the log.
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root" || exit 1
mkdir -p logs
log=logs/run-$(date +%Y%m%d-%H%M%S).log
echo "run.ps1 stand-in: starting build\\infamous2.exe" > "$log"
if [ -n "$PLAY_ISSUES" ]; then
	issues=$(printf '%s' "$PLAY_ISSUES" | tr '\\' '/')
	printf 'build %s\ncpu %s\nos %s\n' "$(date -r build/infamous2.exe '+%Y-%m-%d %H:%M' 2>/dev/null)" \
		"$(grep -m1 'model name' /proc/cpuinfo | sed 's/.*: //')" "$(uname -sr)" > "$issues"
fi
[ "$IF2_STANDIN_NO_AVX2" = 1 ] && echo "[spu] FATAL: this build's lifted SPU code was compiled for AVX2, which this processor lacks" >> "$log"
sleep "${IF2_STANDIN_PLAY_SECONDS:-3}"
echo "the game closed (exit code ${IF2_STANDIN_EXIT:-0})" >> "$log"
exit "${IF2_STANDIN_EXIT:-0}"
