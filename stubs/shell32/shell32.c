/* Stand-in for Windows' shell32.dll: SHGetFileInfo. Linux programs carry no Windows icons, so
   asking for a file's icon (SHGFI_ICON) finds none and returns 0 with the structure cleared;
   other requests are not made by the code. */
#include <stdint.h>
#include <string.h>

uintptr_t SHGetFileInfo(const char *path, unsigned int attributes, unsigned char *info, unsigned int size, unsigned int flags)
{
	if (info != NULL && size > 0)
		memset(info, 0, size);
	return 0;
}

uintptr_t SHGetFileInfoA(const char *path, unsigned int attributes, unsigned char *info, unsigned int size, unsigned int flags)
{
	return SHGetFileInfo(path, attributes, info, size, flags);
}
