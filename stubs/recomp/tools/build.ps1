# Stand-in for the recomp folder's tools\build.ps1 -Step <id>, a sh script that stubs/bin/powershell
# runs. Each step does only its visible part: the files the launcher reads and the step's marker.
# IF2_STANDIN_FAIL=<step id> makes that step print a compiler-style error line and exit 1.
step=
while [ $# -gt 0 ]; do
	case "$1" in -Step) step=$2; shift ;; esac
	shift
done
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root" || exit 1
echo "build.ps1 stand-in: step $step in $root"
if [ -n "$step" ] && [ "$IF2_STANDIN_FAIL" = "$step" ]; then
	echo "src\\stand_in_$step.cpp(12,5): error C2065: 'stand_in': undeclared identifier (IF2_STANDIN_FAIL=$step)"
	exit 1
fi
case "$step" in
setup)
	if [ ! -e external/ps3recomp/.git ]; then
		if [ "$IF2_TOOLKIT_DOWNLOAD" != yes ]; then
			echo "ERROR: the ps3recomp toolkit is not in external\\ps3recomp and its download was not allowed (IF2_TOOLKIT_DOWNLOAD)"
			exit 1
		fi
		echo "fetching the ps3recomp toolkit (stand-in: nothing is downloaded)"
		mkdir -p external/ps3recomp/.git
	fi ;;
check)
	eboot=$(ls game/hdd0/game/*/USRDIR/EBOOT.elf 2>/dev/null | head -n 1)
	[ -n "$eboot" ] || { echo "ERROR: no game\\hdd0\\game\\<title id>\\USRDIR\\EBOOT.elf: set up your game files first"; exit 1; }
	mkdir -p analysis
	# the path as Windows writes it, <root>\game\hdd0\game\<title id>\USRDIR\EBOOT.elf, JSON-escaped
	rel=$(printf '%s' "$eboot" | tr '/' '\\')
	printf '{\n  "eboot": "%s"\n}\n' "$(printf '%s\\%s' "$root" "$rel" | sed 's/\\/\\\\/g')" > analysis/inputs.json ;;
analyze) mkdir -p analysis && echo '{}' > analysis/EBOOT.functions.json ;;
lift) mkdir -p generated/ppu ;;
libsre) mkdir -p generated/prx && : > generated/prx/libsre.linked.bin ;;
jobs) mkdir -p generated/spu_jobs ;;
build)
	mkdir -p build
	for k in 1 2 3 4; do echo "[$k/4] Building CXX object src/part$k.cpp.obj"; sleep "${IF2_STANDIN_STEP_SECONDS:-0}"; done
	printf 'CMAKE_HOME_DIRECTORY:INTERNAL=%s\n' "$root" > build/CMakeCache.txt
	echo "stand-in game executable, made by the stand-in build step" > build/infamous2.exe ;;
*) echo "ERROR: unknown step '$step'"; exit 1 ;;
esac
echo "step $step done"
