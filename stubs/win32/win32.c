/* Stand-in for the parts of Windows' kernel32.dll and user32.dll that the launcher calls
 * (Headless.InitConsole, Cpu, MainForm.CanShowUpdateDialog). Built as libwin32.so by
 * stubs/start.sh; inFamous2Launcher.exe.config maps both DLL names to it for Mono. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

/* Windows' standard handles -10, -11 and -12 are fds 0, 1 and 2; a handle is its fd + 1,
 * so that none is 0 (no handle) or -1 (INVALID_HANDLE_VALUE). */
intptr_t GetStdHandle(int n)
{
	if (n < -12 || n > -10) return -1;
	return -10 - n + 1;
}

/* FILE_TYPE_UNKNOWN 0, FILE_TYPE_DISK 1, FILE_TYPE_CHAR 2, FILE_TYPE_PIPE 3 */
unsigned int GetFileType(intptr_t h)
{
	struct stat st;
	if (h < 1 || fstat((int)(h - 1), &st) != 0) return 0;
	if (S_ISREG(st.st_mode)) return 1;
	if (S_ISCHR(st.st_mode)) return 2;
	if (S_ISFIFO(st.st_mode) || S_ISSOCK(st.st_mode)) return 3;
	return 0;
}

/* A Linux process has its terminal already: there is no console to attach. */
int AttachConsole(int pid)
{
	(void)pid;
	return 1;
}

/* PF_AVX 39 and PF_AVX2 40, from the flags line of /proc/cpuinfo; anything else: not present. */
int IsProcessorFeaturePresent(unsigned int feature)
{
	const char *want = feature == 39 ? " avx " : feature == 40 ? " avx2 " : NULL;
	char line[8192];
	int found = 0;
	FILE *f;
	if (want == NULL || (f = fopen("/proc/cpuinfo", "r")) == NULL) return 0;
	while (!found && fgets(line, sizeof line - 1, f) != NULL) {
		if (strncmp(line, "flags", 5) != 0) continue;
		size_t n = strcspn(line, "\n");
		line[n] = ' ';
		line[n + 1] = '\0';
		found = strstr(line, want) != NULL;
		break;
	}
	fclose(f);
	return found;
}

/* No Windows window manager here: every window counts as enabled. */
int IsWindowEnabled(intptr_t hwnd)
{
	(void)hwnd;
	return 1;
}
