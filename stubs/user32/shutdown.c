/* Stand-in for Windows' user32.dll ExitWindowsEx (WarningNotifier's shutdown of an overheating
   machine): the request is recorded, nothing is shut down or powered off. Each call appends a line
   "ExitWindowsEx flags=0x<flags> reason=0x<reason>" to $NHC_SHUTDOWN_LOG, else /dev/shm/nhc_shutdown,
   and succeeds as Windows does once it has started the shutdown. */
#include <stdio.h>
#include <stdlib.h>

typedef int BOOL;

BOOL ExitWindowsEx(unsigned int flags, unsigned int reason)
{
	const char *path = getenv("NHC_SHUTDOWN_LOG");
	FILE *f = fopen(path != NULL && *path != 0 ? path : "/dev/shm/nhc_shutdown", "a");
	if (f == NULL)
		return 0;
	fprintf(f, "ExitWindowsEx flags=0x%X reason=0x%X\n", flags, reason);
	fclose(f);
	return 1;
}
