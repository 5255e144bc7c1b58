/* Stand-in for Windows' setupapi.dll (mapped to this library, beside the machine it describes):
   device information sets of
   - the battery device interfaces (GUID_DEVCLASS_BATTERY {72631e54-78a4-11d0-bcf7-00aa00b7b32a}),
     one for each battery that the machine answers: the interface paths are
     "\\?\ACPI#PNP0C0A#<n>#{72631e54-78a4-11d0-bcf7-00aa00b7b32a}", n = 0, 1, ..., and battery n
     is present while CreateFileA (or CreateFile) of device.c opens its path;
   - the devices of an enumerator: "ACPI" lists Linux's ACPI devices (/sys/bus/acpi/devices), with
     their physical device object name "\Device\%08u" (property 14) and hardware id (property 1);
     another enumerator is the product driver's (the enumerator string in the code is not one this
     stand-in knows): its one device, whose physical device object name device.c gives
     (nhc_driver_device).
   Strings are UTF-8 (the C# declarations use CharSet.Auto, which is ANSI under Mono here). */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_USER_BUFFER 1784

#define DIGCF_PRESENT 0x2
#define DIGCF_ALLCLASSES 0x4
#define DIGCF_DEVICEINTERFACE 0x10

#define SET_BASE 0x7B000000
#define MAX_SETS 64
#define MAX_DEVICES 256

typedef int BOOL;

typedef struct {
	uint32_t data1;
	uint16_t data2, data3;
	uint8_t data4[8];
} GUID;

static const GUID battery_guid = { 0x72631e54, 0x78a4, 0x11d0, { 0xbc, 0xf7, 0x00, 0xaa, 0x00, 0xb7, 0xb3, 0x2a } };

struct device {
	char hardware_id[64];
	char pdo_name[64];
	char interface_path[160];
};

struct set {
	int used;
	int interfaces; /* a set of device interfaces */
	int count;
	struct device *devices;
};

static struct set sets[MAX_SETS];

__attribute__((weak)) int CreateFileA(const char *name, unsigned int access, unsigned int share, void *security, unsigned int disposition, unsigned int flags, void *template_file);
__attribute__((weak)) int CreateFile(const char *name, unsigned int access, unsigned int share, void *security, unsigned int disposition, unsigned int flags, void *template_file);
BOOL CloseHandle(int handle);
__attribute__((weak)) int nhc_driver_device(char *pdo_name, int size);

static int new_set(int interfaces)
{
	int i;
	for (i = 0; i < MAX_SETS; i++) {
		if (!sets[i].used) {
			memset(&sets[i], 0, sizeof(sets[i]));
			sets[i].used = 1;
			sets[i].interfaces = interfaces;
			sets[i].devices = calloc(MAX_DEVICES, sizeof(struct device));
			return i;
		}
	}
	return -1;
}

static struct set *get_set(int handle)
{
	unsigned int i = (unsigned int)handle - SET_BASE;
	if ((unsigned int)handle < SET_BASE || i >= MAX_SETS || !sets[i].used)
		return NULL;
	return &sets[i];
}

static void add_batteries(struct set *s)
{
	int n;
	int (*open_file)(const char *, unsigned int, unsigned int, void *, unsigned int, unsigned int, void *) = CreateFileA != NULL ? CreateFileA : CreateFile;
	for (n = 0; s->count < MAX_DEVICES && open_file != NULL; n++) {
		struct device *d = &s->devices[s->count];
		int h;
		snprintf(d->interface_path, sizeof(d->interface_path),
			"\\\\?\\ACPI#PNP0C0A#%d#{72631e54-78a4-11d0-bcf7-00aa00b7b32a}", n);
		h = open_file(d->interface_path, 0x80000000u, 1, NULL, 3, 0, NULL);
		if (h == -1)
			break;
		CloseHandle(h);
		snprintf(d->hardware_id, sizeof(d->hardware_id), "ACPI\\PNP0C0A");
		s->count++;
	}
}

static void add_acpi_devices(struct set *s)
{
	DIR *dir = opendir("/sys/bus/acpi/devices");
	struct dirent *e;
	unsigned int number = 0;
	if (dir == NULL)
		return;
	while ((e = readdir(dir)) != NULL && s->count < MAX_DEVICES) {
		struct device *d;
		char *colon;
		if (e->d_name[0] == '.')
			continue;
		d = &s->devices[s->count++];
		snprintf(d->hardware_id, sizeof(d->hardware_id), "ACPI\\%s", e->d_name);
		colon = strchr(d->hardware_id, ':');
		if (colon)
			*colon = 0;
		snprintf(d->pdo_name, sizeof(d->pdo_name), "\\Device\\%08u", ++number);
	}
	closedir(dir);
}

static int same_guid(const GUID *a, const GUID *b)
{
	return memcmp(a, b, sizeof(GUID)) == 0;
}

int SetupDiGetClassDevs(const GUID *class_guid, const char *enumerator, void *parent, unsigned int flags)
{
	int i;
	if (!(flags & DIGCF_DEVICEINTERFACE) || class_guid == NULL || enumerator != NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return -1;
	}
	i = new_set(1);
	if (i < 0) {
		errno = ERROR_INVALID_PARAMETER;
		return -1;
	}
	if (same_guid(class_guid, &battery_guid))
		add_batteries(&sets[i]);
	return SET_BASE + i;
}

int SetupDiGetClassDevsA(const GUID *class_guid, const char *enumerator, void *parent, unsigned int flags)
{
	return SetupDiGetClassDevs(class_guid, enumerator, parent, flags);
}

int SetupDiGetClassDevsEx(const GUID *class_guid, const char *enumerator, void *parent, unsigned int flags, int set, const char *machine, void *reserved)
{
	int i;
	if (set != 0 && set != -1) {
		errno = ERROR_INVALID_PARAMETER;
		return -1;
	}
	if (machine != NULL && machine[0] != 0) {
		errno = ERROR_INVALID_PARAMETER;
		return -1;
	}
	if (flags & DIGCF_DEVICEINTERFACE)
		return SetupDiGetClassDevs(class_guid, enumerator, parent, flags);
	if (enumerator != NULL && strcasecmp(enumerator, "ACPI") != 0 && (flags & DIGCF_ALLCLASSES) && nhc_driver_device != NULL) {
		i = new_set(0);
		if (i < 0) {
			errno = ERROR_INVALID_PARAMETER;
			return -1;
		}
		if (nhc_driver_device(sets[i].devices[0].pdo_name, sizeof(sets[i].devices[0].pdo_name)))
			sets[i].count = 1;
		return SET_BASE + i;
	}
	if (enumerator == NULL || strcasecmp(enumerator, "ACPI") != 0 || !(flags & DIGCF_ALLCLASSES)) {
		errno = ERROR_INVALID_DATA;
		return -1;
	}
	i = new_set(0);
	if (i < 0) {
		errno = ERROR_INVALID_PARAMETER;
		return -1;
	}
	add_acpi_devices(&sets[i]);
	return SET_BASE + i;
}

int SetupDiGetClassDevsExA(const GUID *class_guid, const char *enumerator, void *parent, unsigned int flags, int set, const char *machine, void *reserved)
{
	return SetupDiGetClassDevsEx(class_guid, enumerator, parent, flags, set, machine, reserved);
}

BOOL SetupDiDestroyDeviceInfoList(int handle)
{
	struct set *s = get_set(handle);
	if (s == NULL) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	free(s->devices);
	s->used = 0;
	return 1;
}

/* SP_DEVINFO_DATA: cbSize, ClassGuid, DevInst, Reserved (28 bytes in 32-bit code, 32 in 64-bit). */
BOOL SetupDiEnumDeviceInfo(int handle, unsigned int index, unsigned char *data)
{
	struct set *s = get_set(handle);
	uint32_t size, instance = index + 1;
	if (s == NULL) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (data == NULL || (memcpy(&size, data, 4), size < 28)) {
		errno = ERROR_INVALID_USER_BUFFER;
		return 0;
	}
	if (s->interfaces || index >= (unsigned int)s->count) {
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	memset(data + 4, 0, 16);
	memcpy(data + 20, &instance, 4);
	return 1;
}

static struct device *device_of(struct set *s, const unsigned char *data)
{
	uint32_t instance;
	if (data == NULL)
		return NULL;
	memcpy(&instance, data + 20, 4);
	if (instance == 0 || instance > (uint32_t)s->count)
		return NULL;
	return &s->devices[instance - 1];
}

BOOL SetupDiGetDeviceRegistryProperty(int handle, const unsigned char *data, unsigned int property, unsigned int *type, unsigned char *buffer, unsigned int size, unsigned int *required)
{
	struct set *s = get_set(handle);
	struct device *d;
	const char *value;
	unsigned int length;
	if (s == NULL) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	d = device_of(s, data);
	if (d == NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	if (property == 14) /* SPDRP_PHYSICAL_DEVICE_OBJECT_NAME */
		value = d->pdo_name;
	else if (property == 1) /* SPDRP_HARDWAREID */
		value = d->hardware_id;
	else {
		errno = ERROR_INVALID_DATA;
		return 0;
	}
	length = (unsigned int)strlen(value) + 1 + (property == 1);
	if (type)
		*type = property == 1 ? 7 : 1; /* REG_MULTI_SZ, REG_SZ */
	if (required)
		*required = length;
	if (buffer == NULL || size < length) {
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	memset(buffer, 0, length);
	memcpy(buffer, value, strlen(value));
	return 1;
}

BOOL SetupDiGetDeviceRegistryPropertyA(int handle, const unsigned char *data, unsigned int property, unsigned int *type, unsigned char *buffer, unsigned int size, unsigned int *required)
{
	return SetupDiGetDeviceRegistryProperty(handle, data, property, type, buffer, size, required);
}

/* SP_DEVICE_INTERFACE_DATA: cbSize, InterfaceClassGuid, Flags, Reserved. */
BOOL SetupDiEnumDeviceInterfaces(int handle, void *devinfo, const GUID *interface_guid, unsigned int index, unsigned char *data)
{
	struct set *s = get_set(handle);
	uint32_t size, flags = 1, instance = index + 1; /* SPINT_ACTIVE */
	if (s == NULL) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (data == NULL || (memcpy(&size, data, 4), size < 28) || interface_guid == NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	if (!s->interfaces || !same_guid(interface_guid, &battery_guid) || index >= (unsigned int)s->count) {
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	memcpy(data + 4, interface_guid, 16);
	memcpy(data + 20, &flags, 4);
	memset(data + 24, 0, size - 24);
	memcpy(data + 24, &instance, 4);
	return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA: cbSize (5 or 6 in 32-bit code, 8 in 64-bit), then the path. */
BOOL SetupDiGetDeviceInterfaceDetail(int handle, const unsigned char *data, unsigned char *detail, int size, int *required, void *devinfo)
{
	struct set *s = get_set(handle);
	uint32_t instance, cb;
	struct device *d;
	int length;
	if (s == NULL) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (data == NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	memcpy(&instance, data + 24, 4);
	if (!s->interfaces || instance == 0 || instance > (uint32_t)s->count) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	d = &s->devices[instance - 1];
	length = 4 + (int)strlen(d->interface_path) + 1;
	if (required)
		*required = length;
	if (detail == NULL || size < length) {
		errno = detail == NULL && size == 0 ? ERROR_INSUFFICIENT_BUFFER : ERROR_INVALID_USER_BUFFER;
		return 0;
	}
	memcpy(&cb, detail, 4);
	if (cb < 5 || cb > 8) {
		errno = ERROR_INVALID_USER_BUFFER;
		return 0;
	}
	memcpy(detail + 4, d->interface_path, strlen(d->interface_path) + 1);
	return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailA(int handle, const unsigned char *data, unsigned char *detail, int size, int *required, void *devinfo)
{
	return SetupDiGetDeviceInterfaceDetail(handle, data, detail, size, required, devinfo);
}
