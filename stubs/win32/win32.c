/*
 * Stand-in for the Win32 calls that PatchExec makes under Mono (user32.dll, kernel32.dll).
 * There are no windows and no launching program here: nothing is found, posted or signalled.
 */
#include <stddef.h>

int FindWindow(const char *className, const char *windowName)
{
	return 0;
}

int PostMessage(int window, int message, int wParam, int lParam)
{
	return 0;
}

void *OpenEvent(unsigned int desiredAccess, int inheritHandle, const char *name)
{
	return NULL;
}

int SetEvent(void *event)
{
	return 0;
}

int CloseHandle(void *handle)
{
	return 0;
}
