/* Stands in for kernel32.dll's GetShortPathName (Windows) under Mono: LumoBase.ToShortPathName P/Invokes it for
 * the autostart Run entry. A Linux path has no 8.3 short form, so the short name is the path unchanged; like the
 * original it returns the length copied, or the buffer size needed when cchBuffer is too small.
 * Build: gcc -shared -fPIC -O2 -o stubs/libkernel32.so stubs/kernel32.c  (EMVLumoAgent.exe.config maps kernel32.dll to it) */
#include <string.h>

unsigned int GetShortPathName(const char *lpszLongPath, char *lpszShortPath, unsigned int cchBuffer)
{
	size_t n = strlen(lpszLongPath);
	if (lpszShortPath == NULL || n + 1 > cchBuffer)
		return (unsigned int)(n + 1);
	memcpy(lpszShortPath, lpszLongPath, n + 1);
	return (unsigned int)n;
}
