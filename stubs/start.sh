#!/usr/bin/env bash
# Starts the launcher here, under Mono, with the stand-ins in stubs/: stubs/start.sh [launcher arguments]
# The run folder is run/ at the repo root, or IF2_RUN_DIR. It is laid out from stubs/recomp when it
# has no tools/build.ps1, and gets the built inFamous2Launcher.exe, libwin32.so and the dllmap.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
repo=$(dirname "$stubs")
run=${IF2_RUN_DIR:-$repo/run}
made=$stubs/.made
exe=$repo/src/bin/Debug/net48/inFamous2Launcher.exe

[ -f "$exe" ] || dotnet build "$repo/src" -nologo -v q >&2
mkdir -p "$made/bin"
if [ ! "$made/libwin32.so" -nt "$stubs/win32/win32.c" ]; then
	gcc -shared -fPIC -O2 -o "$made/libwin32.so.$$" "$stubs/win32/win32.c"
	mv -f "$made/libwin32.so.$$" "$made/libwin32.so"
fi
# The name the launcher starts, Path.Combine("", "WindowsPowerShell\v1.0\powershell.exe") under Mono:
# found on PATH under that name, then opened with its backslashes made slashes.
mkdir -p "$made/bin/WindowsPowerShell/v1.0"
ln -sfn "$stubs/bin/powershell" "$made/bin/WindowsPowerShell/v1.0/powershell.exe"
ln -sfn "$stubs/bin/powershell" "$made/bin/WindowsPowerShell\\v1.0\\powershell.exe"

mkdir -p "$run"
[ -f "$run/tools/build.ps1" ] || cp -R "$stubs/recomp/." "$run/"
cp -f "$exe" "$made/libwin32.so" "$stubs/win32/inFamous2Launcher.exe.config" "$run/"

export MONO_IOMAP=all
# Linux looks up the stand-in programs at ':'; the launcher splits PATH at ';' as Windows does.
export PATH="$made/bin:$stubs/bin:$PATH;$stubs/bin"
export IF2_BASH=${IF2_BASH:-$(command -v bash)}
launch=(env "ProgramFiles=$stubs/programfiles" "ProgramFiles(x86)=$stubs/programfiles-x86" mono "$run/inFamous2Launcher.exe" "$@")
if [ -z "${DISPLAY:-}" ]; then launch=(xvfb-run -a "${launch[@]}"); fi
exec "${launch[@]}"
