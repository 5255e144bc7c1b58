/* Stand-in for the product's kernel driver and the notebook behind it, for kernel32's CreateFile and
   DeviceIoControl: the driver's ACPI requests (HardwareAccess.cs), MSR, CPUID, PCI and firmware-table
   requests (DeviceControl.cs, SmbiosParser.cs), the battery IOCTLs (BatteryMonitor.cs) and the
   ATA/SMART IOCTLs (DiskPowerControl.cs, SmartForm.cs).
   The machine is a plain key=value file, /dev/shm/nhc_device (or $NHC_DEVICE_STATE), shared by every
   process (of every user); it is written with the defaults below when missing. Every answer comes from it and every
   write goes back into it (a write to MSR 0x199 also sets the low word of 0x198).
     driver.device=<name>                    the driver's device node (setupapi lists it)
     acpi.<name>.<name>...=<kind> [values]   a namespace node; kinds scope, device, thermalzone, method,
                                             name, package, buffer, field
     msr.<hex>[.<core>]=<hex>                an MSR of the package, or of one core
     cpuid.<hex leaf>[.<subleaf>]=eax ebx ecx edx
     cpu.cores, cpu.temperature[.<core>]     MSR 0x19C is read from the temperature unless msr.19C is set
     pci.<bus>.<dev>.<fn>.<offset>=<hex>     configuration dwords (hex); others read as all ones
     gpu.index, gpu.pll.<hex>=<hex>          the ATI card's CLOCK_CNTL_INDEX and the PLL registers behind
                                             CLOCK_CNTL_DATA, at its I/O ports (the BAR at 0x18)
     io.<hex port>=<hex>                     other I/O ports; others read as all ones
     battery.count, battery.<n>.*            one entry per battery
     disk.count, disk.<n>.*                  one entry per ATA disk; its SMART attributes are
                                             disk.<n>.attr.<hex id>=<hex flags> value worst raw and
                                             disk.<n>.thresh.<hex id>=threshold
   A handle is 0x4E480000 plus the index of the battery or disk it names (0 for the driver), which
   kernel32's CloseHandle does not hold as its own. The driver's mode (set by its initialise request)
   is kept per process. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <sched.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define HANDLE_BASE 0x4E480000
#define INVALID_HANDLE -1

#define CTL_CODE(type, function, method, access) (((type) << 16) | ((access) << 14) | ((function) << 2) | (method))

/* The driver's requests; DeviceControl.cs declares the same codes. */
#define IOCTL_DRIVER CTL_CODE(0x22, 0x800, 0, 0)
#define IOCTL_EVALUATE CTL_CODE(0x22, 0x801, 0, 0)
#define IOCTL_FIRMWARE CTL_CODE(0x22, 0x802, 0, 0)
#define IOCTL_READ_MSR CTL_CODE(0x22, 0x803, 0, 0)
#define IOCTL_WRITE_MSR CTL_CODE(0x22, 0x804, 0, 0)
#define IOCTL_READ_PCI CTL_CODE(0x22, 0x805, 0, 0)
#define IOCTL_CPUID CTL_CODE(0x22, 0x806, 0, 0)
#define IOCTL_READ_PORT CTL_CODE(0x22, 0x807, 0, 0)
#define IOCTL_WRITE_PORT CTL_CODE(0x22, 0x808, 0, 0)
/* Windows' battery, storage and SMART requests. */
#define IOCTL_BATTERY_QUERY_TAG CTL_CODE(0x29, 0x10, 0, 1)
#define IOCTL_BATTERY_QUERY_INFORMATION CTL_CODE(0x29, 0x11, 0, 1)
#define IOCTL_BATTERY_QUERY_STATUS CTL_CODE(0x29, 0x13, 0, 1)
#define IOCTL_SCSI_RESCAN_BUS CTL_CODE(4, 0x407, 0, 0)
#define IOCTL_ATA_PASS_THROUGH CTL_CODE(4, 0x40B, 0, 3)
#define IOCTL_ATA_PASS_THROUGH_DIRECT CTL_CODE(4, 0x40C, 0, 3)
#define SMART_GET_VERSION CTL_CODE(7, 0x20, 0, 1)
#define SMART_SEND_DRIVE_COMMAND CTL_CODE(7, 0x21, 0, 3)
#define SMART_RCV_DRIVE_DATA CTL_CODE(7, 0x22, 0, 3)

/* The commands inside a driver request (HardwareAccess.cs, SmbiosParser.cs). */
#define CMD_INITIALIZE 2323305292u
#define CMD_QUERY 2323009716u
#define CMD_SUBMIT_TABLE 2323305084u
#define CMD_READ_VALUE 2323316504u
#define CMD_ACCESS_BYTE 2323314372u
#define CMD_ACCESS_VALUE 2323019860u
#define CMD_EXECUTE 2323066060u
#define CMD_CALL 2323044360u
#define CMD_BLOCK 2323448563u
#define CMD_DEVICE_INFO 2323010348u
#define CMD_ENTRIES 2323276136u
#define CMD_FLAG 2323299024u
#define CMD_FLAG_WITH_ARGUMENT 2323011732u
#define CMD_TRANSFER 2317808037u
#define CMD_ENTRY_POINT 2322871100u
#define CMD_TABLE_CHUNK 2319919386u

#define EVAL_SIGNATURE 0x426F6541u /* 'BoeA', the signature of ACPI's evaluation output */
#define STATUS_NOT_FOUND 5
#define STATUS_BAD_TYPE 6
#define STATUS_RANGE 7

static const char default_state[] =
	"# The notebook behind the device stand-in (stubs/kernel32/device.c); edit a value to change the machine.\n"
	"driver.device=\\Device\\00000041\n"
	"cpu.cores=2\n"
	"cpu.temperature=52\n"
	"cpuid.0=0000000A 756E6547 6C65746E 49656E69\n"
	"cpuid.1=000006F6 00020800 0000E3BD BFEBFBFF\n"
	"cpuid.2=05B0B101 005657F0 00000000 2CB43049\n"
	"cpuid.4=04000121 01C0003F 0000003F 00000001\n"
	"cpuid.5=00000040 00000040 00000003 00022220\n"
	"cpuid.6=00000001 00000002 00000001 00000000\n"
	"cpuid.A=07280202 00000000 00000000 00000503\n"
	"cpuid.80000000=80000008 00000000 00000000 00000000\n"
	"cpuid.80000001=00000000 00000000 00000001 20100000\n"
	"cpuid.80000002=65746E49 2952286C 726F4320 4D542865\n"
	"cpuid.80000003=43203229 20205550 20202020 54202020\n"
	"cpuid.80000004=30303237 20402020 30302E32 007A4847\n"
	"cpuid.80000006=00000000 00000000 10008040 00000000\n"
	"cpuid.80000008=00003024 00000000 00000000 00000000\n"
	"msr.EE=0000000000000000\n"
	"msr.198=06160C2600000C26\n"
	"msr.199=0000000000000C26\n"
	"msr.19A=0000000000000000\n"
	"msr.1A0=0000000000850089\n"
	"pci.0.0.0.0=27A08086\n"
	"pci.0.0.0.8=06000003\n"
	"pci.1.0.0.0=71C51002\n"
	"pci.1.0.0.8=03000000\n"
	"pci.1.0.0.18=00003001\n"
	"gpu.index=0\n"
	"gpu.pll.A=00D1AD0C\n"
	"gpu.pll.D=00000001\n"
	"gpu.pll.12=00000001\n"
	"acpi._SB_=scope\n"
	"acpi._SB_.PCI0=device\n"
	"acpi._SB_.PCI0._ADR=name 0\n"
	"acpi._SB_.PCI0.LPCB=device\n"
	"acpi._SB_.PCI0.LPCB.EC0_=device\n"
	"acpi._SB_.PCI0.LPCB.EC0_.FANS=method 2\n"
	"acpi._SB_.PCI0.LPCB.EC0_.ECRM=field 0 0 0 0\n"
	"acpi._SB_.PCI0.GFX0=device\n"
	"acpi._SB_.PCI0.GFX0.LCD0=device\n"
	"acpi._SB_.PCI0.GFX0.LCD0._BCL=package 100 60 20 40 60 80 100\n"
	"acpi._SB_.PCI0.GFX0.LCD0._BQC=method 80\n"
	"acpi._TZ_=scope\n"
	"acpi._TZ_.THRM=thermalzone\n"
	"acpi._TZ_.THRM._TMP=method 3252\n"
	"acpi._TZ_.THRM._PSV=method 3632\n"
	"acpi._TZ_.THRM._CRT=method 3732\n"
	"acpi._TZ_.THRM._AC0=method 3432\n"
	"acpi._TZ_.THRM._TC1=name 2\n"
	"acpi._TZ_.THRM._TC2=name 5\n"
	"acpi._TZ_.THRM._TSP=name 100\n"
	"battery.count=1\n"
	"battery.0.name=DELL XD1848\n"
	"battery.0.manufacturer=SONY\n"
	"battery.0.serial=3742\n"
	"battery.0.uniqueid=3742SONYDELL XD1848\n"
	"battery.0.chemistry=LION\n"
	"battery.0.rechargeable=1\n"
	"battery.0.design=56000\n"
	"battery.0.full=52500\n"
	"battery.0.remaining=39400\n"
	"battery.0.voltage=11100\n"
	"battery.0.rate=-15200\n"
	"battery.0.ac=0\n"
	"battery.0.cycles=87\n"
	"battery.0.temperature=3032\n"
	"battery.0.date=2007-03-15\n"
	"disk.count=1\n"
	"disk.0.model=HTS541612J9SA00\n"
	"disk.0.serial=SB2D41E4JH7N7E\n"
	"disk.0.firmware=SBDIC7JP\n"
	"disk.0.sectors=234441648\n"
	"disk.0.smart=1\n"
	"disk.0.power=255\n"
	"disk.0.standby=0\n"
	"disk.0.apm=128\n"
	"disk.0.aam=254\n"
	"disk.0.aam.recommended=128\n"
	"disk.0.attr.1=000B 100 100 0\n"
	"disk.0.attr.3=0007 253 253 0\n"
	"disk.0.attr.4=0012 100 100 1523\n"
	"disk.0.attr.5=0033 100 100 0\n"
	"disk.0.attr.9=0012 88 88 5318\n"
	"disk.0.attr.C=0032 100 100 1498\n"
	"disk.0.attr.C2=0002 137 137 40\n"
	"disk.0.thresh.1=62\n"
	"disk.0.thresh.3=33\n"
	"disk.0.thresh.4=0\n"
	"disk.0.thresh.5=5\n"
	"disk.0.thresh.9=0\n"
	"disk.0.thresh.C=0\n"
	"disk.0.thresh.C2=0\n";

/* ---- the state file ---- */

struct entry {
	char *key;
	char *value;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct entry *entries;
static int entry_count;
static int driver_mode;

static const char *state_path(void)
{
	const char *path = getenv("NHC_DEVICE_STATE");
	return path != NULL && path[0] != 0 ? path : "/dev/shm/nhc_device";
}

static void free_entries(void)
{
	for (int i = 0; i < entry_count; i++) {
		free(entries[i].key);
		free(entries[i].value);
	}
	free(entries);
	entries = NULL;
	entry_count = 0;
}

/* Comment lines are kept (with no value) so that a write leaves them in the file. */
static void parse(char *text)
{
	int capacity = 0;
	free_entries();
	for (char *line = strtok(text, "\n"); line != NULL; line = strtok(NULL, "\n")) {
		char *eq = strchr(line, '=');
		size_t n = strlen(line);
		if (n > 0 && line[n - 1] == '\r')
			line[n - 1] = 0;
		if (line[0] != '#' && eq == NULL)
			continue;
		if (entry_count == capacity) {
			capacity = capacity ? capacity * 2 : 128;
			entries = realloc(entries, capacity * sizeof(*entries));
		}
		if (line[0] == '#') {
			entries[entry_count].key = strdup(line);
			entries[entry_count].value = NULL;
		} else {
			*eq = 0;
			entries[entry_count].key = strdup(line);
			entries[entry_count].value = strdup(eq + 1);
		}
		entry_count++;
	}
}

/* Writes the defaults when there is no file, then reads the file, as it is on every request: a
   test or another process may have changed it. */
static void load(void)
{
	const char *path = state_path();
	struct stat now;
	if (stat(path, &now) != 0) {
		char temp[4096];
		snprintf(temp, sizeof(temp), "%s.%d", path, (int)getpid());
		FILE *f = fopen(temp, "w");
		if (f == NULL)
			return;
		fchmod(fileno(f), 0666);
		fputs(default_state, f);
		fclose(f);
		if (link(temp, path) != 0 && errno != EEXIST) {
			unlink(temp);
			return;
		}
		unlink(temp);
	}
	FILE *f = fopen(path, "r");
	if (f == NULL)
		return;
	size_t size = 0, n;
	char *text = NULL;
	do {
		text = realloc(text, size + 4097);
		n = fread(text + size, 1, 4096, f);
		size += n;
	} while (n == 4096);
	fclose(f);
	text[size] = 0;
	parse(text);
	free(text);
}

static const char *get(const char *key)
{
	for (int i = 0; i < entry_count; i++)
		if (entries[i].value != NULL && strcmp(entries[i].key, key) == 0)
			return entries[i].value;
	return NULL;
}

static const char *getf(const char *format, ...) __attribute__((format(printf, 1, 2)));
static const char *getf(const char *format, ...)
{
	char key[256];
	va_list args;
	va_start(args, format);
	vsnprintf(key, sizeof(key), format, args);
	va_end(args);
	return get(key);
}

static long long number(const char *value, long long fallback)
{
	return value != NULL ? strtoll(value, NULL, 0) : fallback;
}

/* Sets one key and writes the whole file (under a lock file, through a rename), so other processes
   read either the old or the new machine. */
static void put(const char *key, const char *value)
{
	char lockpath[4096], temp[4096];
	const char *path = state_path();
	snprintf(lockpath, sizeof(lockpath), "%s.lock", path);
	snprintf(temp, sizeof(temp), "%s.%d", path, (int)getpid());
	int fd = open(lockpath, O_CREAT | O_RDWR, 0666);
	if (fd >= 0) {
		fchmod(fd, 0666);
		flock(fd, LOCK_EX);
	}
	load();
	int i;
	for (i = 0; i < entry_count; i++)
		if (entries[i].value != NULL && strcmp(entries[i].key, key) == 0)
			break;
	if (i == entry_count) {
		entries = realloc(entries, (entry_count + 1) * sizeof(*entries));
		entries[i].key = strdup(key);
		entries[i].value = NULL;
		entry_count++;
	}
	free(entries[i].value);
	entries[i].value = strdup(value);
	FILE *f = fopen(temp, "w");
	if (f != NULL) {
		fchmod(fileno(f), 0666);
		for (i = 0; i < entry_count; i++)
			if (entries[i].value != NULL)
				fprintf(f, "%s=%s\n", entries[i].key, entries[i].value);
			else
				fprintf(f, "%s\n", entries[i].key);
		fclose(f);
		rename(temp, path);
	}
	if (fd >= 0) {
		flock(fd, LOCK_UN);
		close(fd);
	}
}

static void putf(const char *key, const char *format, ...) __attribute__((format(printf, 2, 3)));
static void putf(const char *key, const char *format, ...)
{
	char value[1024];
	va_list args;
	va_start(args, format);
	vsnprintf(value, sizeof(value), format, args);
	va_end(args);
	put(key, value);
}

/* ---- buffers ---- */

static uint32_t rd32(const void *buffer, uint32_t offset)
{
	uint32_t v;
	memcpy(&v, (const char *)buffer + offset, 4);
	return v;
}

static void wr32(void *buffer, uint32_t offset, uint32_t value)
{
	memcpy((char *)buffer + offset, &value, 4);
}

/* ---- the ACPI namespace ---- */

enum kind { K_SCOPE, K_DEVICE, K_THERMALZONE, K_METHOD, K_NAME, K_PACKAGE, K_BUFFER, K_FIELD };
static const char *kind_names[] = { "scope", "device", "thermalzone", "method", "name", "package", "buffer", "field" };
/* ACPI object types, reported in a node's information. */
static const uint32_t kind_types[] = { 0, 6, 13, 8, 1, 4, 3, 5 };
/* The kinds an enumeration filter leaves out: 0x10000 methods, 0x40000 data objects, 0x80000 fields. */
static const uint32_t kind_filter[] = { 0, 0, 0, 0x10000, 0x40000, 0x40000, 0x40000, 0x80000 };

#define MAX_NODES 512
#define MAX_VALUES 256

struct node {
	uint32_t name;
	int parent;
	enum kind kind;
	const char *key; /* the state key, NULL for a scope made only by its children's paths */
	int count;
	long long values[MAX_VALUES];
};

static struct node nodes[MAX_NODES];
static int node_count;

static uint32_t name_code(const char *name, size_t length)
{
	char padded[4] = { '_', '_', '_', '_' };
	memcpy(padded, name, length > 4 ? 4 : length);
	return (uint32_t)(unsigned char)padded[0] | (uint32_t)(unsigned char)padded[1] << 8 |
	       (uint32_t)(unsigned char)padded[2] << 16 | (uint32_t)(unsigned char)padded[3] << 24;
}

static int child_named(int parent, uint32_t name)
{
	for (int i = 1; i < node_count; i++)
		if (nodes[i].parent == parent && nodes[i].name == name)
			return i;
	return -1;
}

/* Builds the nodes from the acpi.* keys, in file order; node 0 is the root. */
static void build_namespace(void)
{
	node_count = 1;
	memset(&nodes[0], 0, sizeof(nodes[0]));
	nodes[0].name = name_code("\\", 1);
	nodes[0].parent = -1;
	for (int e = 0; e < entry_count; e++) {
		const char *path = entries[e].key;
		if (strncmp(path, "acpi.", 5) != 0)
			continue;
		int current = 0;
		for (const char *segment = path + 5; *segment != 0;) {
			size_t length = strcspn(segment, ".");
			uint32_t name = name_code(segment, length);
			int child = child_named(current, name);
			if (child < 0) {
				if (node_count == MAX_NODES)
					return;
				child = node_count++;
				memset(&nodes[child], 0, sizeof(nodes[child]));
				nodes[child].name = name;
				nodes[child].parent = current;
				nodes[child].kind = K_SCOPE;
			}
			current = child;
			segment += length;
			if (*segment == '.')
				segment++;
		}
		struct node *node = &nodes[current];
		char *end;
		const char *value = entries[e].value;
		size_t word = strcspn(value, " ");
		node->key = path;
		for (int k = 0; k < (int)(sizeof(kind_names) / sizeof(kind_names[0])); k++)
			if (strlen(kind_names[k]) == word && strncmp(kind_names[k], value, word) == 0)
				node->kind = (enum kind)k;
		node->count = 0;
		for (value += word; node->count < MAX_VALUES; value = end) {
			long long v = strtoll(value, &end, 0);
			if (end == value)
				break;
			node->values[node->count++] = v;
		}
	}
}

static uint32_t handle_of(int index)
{
	return index >= 0 ? 0x1000u + (uint32_t)index * 4 : 0;
}

static int node_of(uint32_t handle)
{
	if (handle < 0x1000u || (handle & 3) != 0)
		return -1;
	uint32_t index = (handle - 0x1000u) / 4;
	return index < (uint32_t)node_count ? (int)index : -1;
}

static int first_child(int index)
{
	for (int i = index + 1; i < node_count; i++)
		if (nodes[i].parent == index)
			return i;
	return -1;
}

static int next_peer(int index)
{
	for (int i = index + 1; i < node_count; i++)
		if (nodes[i].parent == nodes[index].parent)
			return i;
	return -1;
}

static int is_data(int index)
{
	return nodes[index].kind >= K_METHOD;
}

static void save_node(int index)
{
	char value[4096];
	int n = snprintf(value, sizeof(value), "%s", kind_names[nodes[index].kind]);
	for (int i = 0; i < nodes[index].count && n < (int)sizeof(value) - 24; i++)
		n += snprintf(value + n, sizeof(value) - n, " %lld", nodes[index].values[i]);
	if (nodes[index].key != NULL) {
		char key[256];
		snprintf(key, sizeof(key), "%s", nodes[index].key);
		put(key, value);
		build_namespace();
	}
}

/* A node's data as bytes: a buffer's values are bytes, other values are 32-bit words. */
static int node_bytes(int index, unsigned char *bytes, int size)
{
	struct node *node = &nodes[index];
	int n = 0;
	for (int i = 0; i < node->count; i++) {
		if (node->kind == K_BUFFER) {
			if (n < size)
				bytes[n] = (unsigned char)node->values[i];
			n++;
		} else {
			for (int b = 0; b < 4; b++, n++)
				if (n < size)
					bytes[n] = (unsigned char)(node->values[i] >> (8 * b));
		}
	}
	return n;
}

static void set_node_bytes(int index, const unsigned char *bytes, int length)
{
	struct node *node = &nodes[index];
	if (node->kind == K_BUFFER) {
		node->count = length < MAX_VALUES ? length : MAX_VALUES;
		for (int i = 0; i < node->count; i++)
			node->values[i] = bytes[i];
	} else {
		node->count = (length + 3) / 4 < MAX_VALUES ? (length + 3) / 4 : MAX_VALUES;
		for (int i = 0; i < node->count; i++) {
			uint32_t v = 0;
			for (int b = 0; b < 4 && i * 4 + b < length; b++)
				v |= (uint32_t)bytes[i * 4 + b] << (8 * b);
			node->values[i] = (int32_t)v;
		}
	}
	save_node(index);
}

/* Evaluates a data object: arguments are stored as its new contents, and the contents are returned. */
static int evaluate(int index, const int32_t *args, int argc, int32_t *out, int outmax, int *outc)
{
	if (index < 0)
		return STATUS_NOT_FOUND;
	if (!is_data(index))
		return STATUS_BAD_TYPE;
	if (argc > 0) {
		nodes[index].count = argc < MAX_VALUES ? argc : MAX_VALUES;
		for (int i = 0; i < nodes[index].count; i++)
			nodes[index].values[i] = args[i];
		save_node(index);
	}
	*outc = nodes[index].count;
	for (int i = 0; i < nodes[index].count && i < outmax; i++)
		out[i] = (int32_t)nodes[index].values[i];
	return 0;
}

/* A node's information: its handle, name, ACPI type, first child, parent, next peer, number of
   values and first value. */
static void node_info(int index, uint32_t *v)
{
	memset(v, 0, 17 * sizeof(uint32_t));
	if (index < 0)
		return;
	v[0] = handle_of(index);
	v[1] = nodes[index].name;
	v[2] = kind_types[nodes[index].kind];
	v[3] = handle_of(first_child(index));
	v[4] = handle_of(nodes[index].parent);
	v[5] = handle_of(next_peer(index));
	v[6] = (uint32_t)nodes[index].count;
	v[7] = nodes[index].count > 0 ? (uint32_t)nodes[index].values[0] : 0;
}

static int driver_request(const unsigned char *in, uint32_t insize, unsigned char *out, uint32_t outsize, uint32_t *returned)
{
	if (insize < 4)
		return 0;
	uint32_t command = rd32(in, 0);
	build_namespace();
	switch (command) {
	case CMD_INITIALIZE: {
		/* [4] the mode, [8] the length of the name of the driver's device node, the name from 12;
		   the driver starts only for its own node */
		const char *device = get("driver.device");
		uint32_t length = insize >= 12 ? rd32(in, 8) : 0;
		if (outsize < 16)
			return 0;
		driver_mode = (int)rd32(in, 4);
		wr32(out, 0, device != NULL && length <= insize - 12 && strnlen((const char *)in + 12, length) == strlen(device) &&
			strncmp((const char *)in + 12, device, length) == 0 ? 0 : STATUS_NOT_FOUND);
		wr32(out, 4, (uint32_t)node_count);
		wr32(out, 8, handle_of(0));
		wr32(out, 12, (uint32_t)driver_mode);
		*returned = 16;
		return 1;
	}
	case CMD_QUERY: {
		/* a path of names from the root: [0] 1 when a part is found, [4] names found, [8] 1 when all
		   are found, [12] the handle of the last one found */
		uint32_t count = rd32(in, 4);
		int current = 0;
		uint32_t depth = 0;
		if (outsize < 16)
			return 0;
		for (; depth < count && 8 + depth * 4 + 4 <= insize; depth++) {
			int child = child_named(current, rd32(in, 8 + depth * 4));
			if (child < 0)
				break;
			current = child;
		}
		wr32(out, 0, depth > 0 ? 1 : 0);
		wr32(out, 4, depth);
		wr32(out, 8, depth == count && depth > 0 ? 1 : 0);
		wr32(out, 12, handle_of(current));
		*returned = 16;
		return 1;
	}
	case CMD_SUBMIT_TABLE: {
		int index = node_of(rd32(in, 4));
		uint32_t count = rd32(in, 8);
		int32_t args[MAX_VALUES], result[MAX_VALUES];
		int n = 0, status;
		if (outsize < 12)
			return 0;
		for (uint32_t i = 0; i < count && i < MAX_VALUES && 12 + i * 4 + 4 <= insize; i++)
			args[i] = (int32_t)rd32(in, 12 + i * 4);
		status = count > 0 ? evaluate(index, args, (int)(count < MAX_VALUES ? count : MAX_VALUES), result, MAX_VALUES, &n) : STATUS_RANGE;
		wr32(out, 0, status == 0 ? 1 : 0);
		wr32(out, 4, (uint32_t)n);
		wr32(out, 8, (uint32_t)status);
		*returned = 12;
		return 1;
	}
	case CMD_READ_VALUE:
	case CMD_ACCESS_VALUE: {
		/* the integer of a data object; a set flag writes the argument first */
		int index = node_of(rd32(in, 4));
		int32_t arg = (int32_t)rd32(in, 12), value = 0;
		int n = 0, status = evaluate(index, &arg, rd32(in, 8) ? 1 : 0, &value, 1, &n);
		if (command == CMD_READ_VALUE) {
			if (status != 0 || outsize < 4)
				return 0;
			wr32(out, 0, (uint32_t)value);
			*returned = 4;
			return 1;
		}
		if (outsize < 8)
			return 0;
		wr32(out, 0, (uint32_t)status);
		wr32(out, 4, (uint32_t)value);
		*returned = 8;
		return 1;
	}
	case CMD_ACCESS_BYTE: {
		/* one byte of a data object; a set flag writes the argument first */
		int index = node_of(rd32(in, 4));
		uint32_t at = rd32(in, 8);
		unsigned char bytes[MAX_VALUES * 4];
		uint32_t status = 0;
		int length;
		if (outsize < 8)
			return 0;
		memset(out, 0, 8);
		if (index < 0 || !is_data(index))
			status = index < 0 ? STATUS_NOT_FOUND : STATUS_BAD_TYPE;
		else if (at >= (uint32_t)(length = node_bytes(index, bytes, sizeof(bytes))))
			status = STATUS_RANGE;
		else {
			if (rd32(in, 12)) {
				bytes[at] = (unsigned char)rd32(in, 16);
				set_node_bytes(index, bytes, length);
			}
			out[4] = bytes[at];
		}
		wr32(out, 0, status);
		*returned = 8;
		return 1;
	}
	case CMD_EXECUTE: {
		/* a bit field of a data object: [20] first bit, [24] bits (0 for 32), mode 1 reads it into
		   the result, any other mode writes the result [32] into it */
		int index = node_of(rd32(in, 4));
		uint32_t mode = rd32(in, 16), first = rd32(in, 20), width = rd32(in, 24);
		int32_t result = (int32_t)rd32(in, 32);
		unsigned char bytes[MAX_VALUES * 4];
		uint32_t status = 0, value = 0;
		int length;
		if (outsize < 8)
			return 0;
		if (width == 0 || width > 32)
			width = 32;
		if (index < 0 || !is_data(index))
			status = index < 0 ? STATUS_NOT_FOUND : STATUS_BAD_TYPE;
		else if (first + width > (uint32_t)(length = node_bytes(index, bytes, sizeof(bytes))) * 8)
			status = STATUS_RANGE;
		else {
			for (uint32_t b = 0; b < width; b++) {
				uint32_t bit = first + b;
				if (mode == 1)
					value |= (uint32_t)((bytes[bit / 8] >> (bit % 8)) & 1) << b;
				else if ((uint32_t)result >> b & 1)
					bytes[bit / 8] |= (unsigned char)(1 << (bit % 8));
				else
					bytes[bit / 8] &= (unsigned char)~(1 << (bit % 8));
			}
			if (mode != 1)
				set_node_bytes(index, bytes, length);
		}
		wr32(out, 0, status);
		wr32(out, 4, value);
		*returned = 8;
		return 1;
	}
	case CMD_CALL: {
		/* an element of a data object (the child [8] of [4] when [8] is not 0): mode 0 its integer,
		   1 the byte at [24], 2 the element at [24]; [16] 1 writes [20] */
		int index = node_of(rd32(in, 4));
		uint32_t function = rd32(in, 8), mode = rd32(in, 12), write = rd32(in, 16), at = rd32(in, 24);
		int32_t value = (int32_t)rd32(in, 20);
		uint32_t status = 0, result = 0;
		if (outsize < 8)
			return 0;
		if (index >= 0 && function != 0)
			index = child_named(index, function);
		if (index < 0 || !is_data(index))
			status = index < 0 ? STATUS_NOT_FOUND : STATUS_BAD_TYPE;
		else if (mode == 1) {
			unsigned char bytes[MAX_VALUES * 4];
			int length = node_bytes(index, bytes, sizeof(bytes));
			if (at >= (uint32_t)length)
				status = STATUS_RANGE;
			else {
				if (write) {
					bytes[at] = (unsigned char)value;
					set_node_bytes(index, bytes, length);
				}
				result = bytes[at];
			}
		} else {
			if (mode == 0)
				at = 0;
			if (at >= (uint32_t)nodes[index].count)
				status = STATUS_RANGE;
			else {
				if (write) {
					nodes[index].values[at] = value;
					save_node(index);
				}
				result = (uint32_t)nodes[index].values[at];
			}
		}
		wr32(out, 0, status);
		wr32(out, 4, result);
		*returned = 8;
		return 1;
	}
	case CMD_BLOCK: {
		/* a data object's bytes after a 16-byte header (kind, length, count, 0): [8] 0 reads,
		   1 writes, [12] the offset, [16] the length */
		int index = node_of(rd32(in, 4));
		uint32_t write = rd32(in, 8), offset = rd32(in, 12), length = rd32(in, 16);
		unsigned char blob[16 + MAX_VALUES * 4];
		uint32_t size;
		if (outsize < 12)
			return 0;
		memset(out, 0, 12);
		*returned = 12;
		if (index < 0 || !is_data(index)) {
			wr32(out, 0, index < 0 ? STATUS_NOT_FOUND : STATUS_BAD_TYPE);
			return 1;
		}
		size = 16 + (uint32_t)node_bytes(index, blob + 16, MAX_VALUES * 4);
		wr32(blob, 0, kind_types[nodes[index].kind]);
		wr32(blob, 4, size - 16);
		wr32(blob, 8, (uint32_t)nodes[index].count);
		wr32(blob, 12, 0);
		if (write) {
			if (offset < 16 || offset + length > sizeof(blob) || 20 + length > insize) {
				wr32(out, 0, STATUS_RANGE);
				return 1;
			}
			memcpy(blob + offset, in + 20, length);
			if (offset + length > size)
				size = offset + length;
			set_node_bytes(index, blob + 16, (int)(size - 16));
			return 1;
		}
		if (offset > size) {
			wr32(out, 0, STATUS_RANGE);
			return 1;
		}
		if (length > size - offset)
			length = size - offset;
		if (length > outsize - 12)
			length = outsize - 12;
		memcpy(out + 12, blob + offset, length);
		wr32(out, 4, offset + length < size ? offset + length : 0);
		wr32(out, 8, length);
		*returned = 12 + length;
		return 1;
	}
	case CMD_DEVICE_INFO: {
		/* legacy mode: 17 words; current mode leaves out the words at 28 and 44 */
		uint32_t v[17];
		int index = node_of(rd32(in, 4));
		if (index < 0 || outsize < 76)
			return 0;
		node_info(index, v);
		memset(out, 0, 76);
		for (int i = 0; i < 17; i++) {
			uint32_t at = (uint32_t)i * 4;
			if (driver_mode != 1)
				at += i >= 7 ? (i >= 10 ? 8 : 4) : 0;
			if (at + 4 <= 76)
				wr32(out, at, v[i]);
		}
		*returned = 76;
		return 1;
	}
	case CMD_ENTRIES: {
		/* the node [4] and its following peers, less the kinds in the filter [16]: [0] count,
		   [4] the peer to continue from (0 at the end), [8] the cursor, then name and handle pairs */
		int index = node_of(rd32(in, 4));
		uint32_t cursor = rd32(in, 8), filter = rd32(in, 16), count = 0;
		uint32_t room = outsize >= 12 ? (outsize - 12) / 8 : 0;
		if (outsize < 12)
			return 0;
		for (; index >= 0; index = next_peer(index)) {
			if (kind_filter[nodes[index].kind] & filter)
				continue;
			if (count == room)
				break;
			wr32(out, 12 + count * 8, nodes[index].name);
			wr32(out, 16 + count * 8, handle_of(index));
			count++;
			cursor++;
		}
		wr32(out, 0, count);
		wr32(out, 4, handle_of(index));
		wr32(out, 8, cursor);
		*returned = 12 + count * 8;
		return 1;
	}
	case CMD_ENTRY_POINT:
	case CMD_TABLE_CHUNK: {
		/* the SMBIOS entry point and table of this machine, where Linux lets them be read */
		static const char *entry_path = "/sys/firmware/dmi/tables/smbios_entry_point";
		static const char *table_path = "/sys/firmware/dmi/tables/DMI";
		const char *path = command == CMD_ENTRY_POINT ? entry_path : table_path;
		uint32_t offset = command == CMD_TABLE_CHUNK && insize >= 8 ? rd32(in, 4) : 0;
		uint32_t head = command == CMD_ENTRY_POINT ? 8 : 12;
		struct stat table;
		FILE *f = fopen(path, "rb");
		if (outsize < head)
			return 0;
		memset(out, 0, head);
		*returned = head;
		if (f == NULL || stat(table_path, &table) != 0) {
			if (f != NULL)
				fclose(f);
			wr32(out, 0, STATUS_NOT_FOUND);
			return 1;
		}
		fseek(f, offset, SEEK_SET);
		size_t n = fread(out + head, 1, outsize - head, f);
		fclose(f);
		wr32(out, 0, 0);
		if (command == CMD_ENTRY_POINT)
			wr32(out, 4, (uint32_t)table.st_size);
		else {
			wr32(out, 4, offset + n < (uint64_t)table.st_size ? offset + (uint32_t)n : 0);
			wr32(out, 8, (uint32_t)n);
		}
		*returned = head + (uint32_t)n;
		return 1;
	}
	}
	errno = EINVAL;
	return 0;
}

/* The evaluation requests: [4] the name of an object under the scope [8]. */
static int evaluate_request(const unsigned char *in, uint32_t insize, unsigned char *out, uint32_t outsize, uint32_t *returned)
{
	if (insize < 16)
		return 0;
	uint32_t command = rd32(in, 0);
	build_namespace();
	int scope = node_of(rd32(in, 8));
	int index = scope >= 0 ? child_named(scope, rd32(in, 4)) : -1;
	int32_t args[100], result[100];
	int argc = 0, n = 0, status;
	if (command == CMD_FLAG || command == CMD_FLAG_WITH_ARGUMENT) {
		/* [12] the argument; the reply holds the status, the signature, the length, the count,
		   the type and length of the value, and the value at 24 */
		if (outsize < 28)
			return 0;
		args[0] = (int32_t)rd32(in, 12);
		argc = command == CMD_FLAG_WITH_ARGUMENT ? 1 : 0;
		status = evaluate(index, args, argc, result, 100, &n);
		memset(out, 0, 28);
		wr32(out, 0, (uint32_t)status);
		wr32(out, 4, EVAL_SIGNATURE);
		wr32(out, 8, 24);
		wr32(out, 12, status == 0 ? 1 : 0);
		wr32(out, 16, 0);
		wr32(out, 20, 4);
		wr32(out, 24, status == 0 && n > 0 ? (uint32_t)result[0] : 0);
		*returned = 28;
		return 1;
	}
	if (command == CMD_TRANSFER) {
		/* [12] argument count, [16] result count, arguments from 20; the reply holds the status, the
		   signature, the length, the count and the values from 16 */
		uint32_t count = rd32(in, 12), wanted = rd32(in, 16);
		if (count > 100 || insize < 20 + count * 4 || outsize < 16)
			return 0;
		for (argc = 0; argc < (int)count; argc++)
			args[argc] = (int32_t)rd32(in, 20 + argc * 4);
		status = evaluate(index, args, argc, result, 100, &n);
		memset(out, 0, outsize < 28 ? outsize : 28);
		wr32(out, 0, (uint32_t)status);
		wr32(out, 4, EVAL_SIGNATURE);
		wr32(out, 12, (uint32_t)n);
		if (wanted > (outsize - 16) / 4)
			wanted = (outsize - 16) / 4;
		for (uint32_t i = 0; i < (uint32_t)n && i < wanted; i++)
			wr32(out, 16 + i * 4, (uint32_t)result[i]);
		wr32(out, 8, 16 + (uint32_t)(n < (int)wanted ? n : (int)wanted) * 4);
		*returned = rd32(out, 8) > 28 ? rd32(out, 8) : 28;
		return 1;
	}
	errno = EINVAL;
	return 0;
}

/* ---- CPU ---- */

static int cores(void)
{
	int n = (int)number(get("cpu.cores"), 1);
	return n > 0 ? n : 1;
}

/* The core the calling thread runs on, as the real driver reads the MSRs of the CPU it runs on. */
static int current_core(void)
{
	int cpu = sched_getcpu();
	return (cpu > 0 ? cpu : 0) % cores();
}

/* The state key of an MSR: the core's own when it has one, else the package's. */
static const char *msr_key(uint32_t index, int core, char *key, size_t size)
{
	snprintf(key, size, "msr.%X.%d", index, core);
	if (get(key) == NULL)
		snprintf(key, size, "msr.%X", index);
	return key;
}

static int read_msr(uint32_t index, uint64_t *value)
{
	char key[64];
	int core = current_core();
	const char *v = get(msr_key(index, core, key, sizeof(key)));
	if (v == NULL && index == 0x19C) {
		/* IA32_THERM_STATUS: reading valid, resolution 1, TjMax less the core's temperature */
		int tjmax = (number(get("msr.EE"), 0) & 0x40000000) ? 85 : 100;
		const char *t = getf("cpu.temperature.%d", core);
		long long temperature = number(t != NULL ? t : get("cpu.temperature"), 50);
		long long below = tjmax - temperature;
		*value = 0x88000000u | (uint32_t)((below < 0 ? 0 : below > 127 ? 127 : below) << 16);
		return 1;
	}
	if (v == NULL)
		return 0;
	*value = strtoull(v, NULL, 16);
	return 1;
}

static int write_msr(uint32_t index, uint64_t value)
{
	char key[64], status[64];
	int core = current_core();
	msr_key(index, core, key, sizeof(key));
	if (get(key) == NULL)
		return 0;
	putf(key, "%016llX", (unsigned long long)value);
	if (index == 0x199) {
		/* IA32_PERF_CTL: the processor moves to the requested multiplier and voltage id, which
		   IA32_PERF_STATUS then reports */
		uint64_t current = 0;
		msr_key(0x198, core, status, sizeof(status));
		const char *v = get(status);
		if (v != NULL) {
			current = strtoull(v, NULL, 16);
			current = (current & ~0xFFFFull) | (value & 0xFFFF);
			putf(status, "%016llX", (unsigned long long)current);
		}
	}
	return 1;
}

static int cpuid(uint32_t leaf, uint32_t subleaf, uint32_t *regs)
{
	const char *v = getf("cpuid.%X.%X", leaf, subleaf);
	if (v == NULL)
		v = getf("cpuid.%X", leaf);
	memset(regs, 0, 16);
	if (v == NULL)
		return 1; /* a leaf the processor does not have reads as zeros */
	char *end;
	for (int i = 0; i < 4; i++, v = end)
		regs[i] = (uint32_t)strtoul(v, &end, 16);
	return 1;
}

/* ---- I/O ports ---- */

/* The I/O base of the ATI display controller: the BAR at 0x18 of the PCI function with vendor
   0x1002 and base class 3. */
static int gpu_port_base(uint32_t *base)
{
	for (int e = 0; e < entry_count; e++) {
		unsigned bus, device, function, offset;
		int n = 0;
		if (entries[e].value == NULL || sscanf(entries[e].key, "pci.%x.%x.%x.%x%n", &bus, &device, &function, &offset, &n) != 4 ||
		    entries[e].key[n] != 0 || offset != 0 || (strtoul(entries[e].value, NULL, 16) & 0xFFFF) != 0x1002)
			continue;
		const char *class_code = getf("pci.%X.%X.%X.8", bus, device, function);
		const char *bar = getf("pci.%X.%X.%X.18", bus, device, function);
		if (class_code != NULL && strtoul(class_code, NULL, 16) >> 24 == 3 && bar != NULL) {
			*base = (uint32_t)strtoul(bar, NULL, 16) & ~0xFFu;
			return 1;
		}
	}
	return 0;
}

static void port_access(uint32_t port, int write, uint32_t *value)
{
	char key[64];
	uint32_t base;
	if (gpu_port_base(&base) && (port == base + 0x08 || port == base + 0x0C)) {
		uint32_t index = (uint32_t)strtoul(get("gpu.index") != NULL ? get("gpu.index") : "0", NULL, 16);
		if (port == base + 0x08) { /* CLOCK_CNTL_INDEX: the PLL register, 0x80 enables writes */
			if (write)
				putf("gpu.index", "%X", *value & 0xFF);
			else
				*value = index;
			return;
		}
		snprintf(key, sizeof(key), "gpu.pll.%X", index & 0x3F); /* CLOCK_CNTL_DATA */
		if (write) {
			if (index & 0x80)
				putf(key, "%08X", *value);
		} else
			*value = get(key) != NULL ? (uint32_t)strtoul(get(key), NULL, 16) : 0;
		return;
	}
	snprintf(key, sizeof(key), "io.%X", port);
	if (write)
		putf(key, "%08X", *value);
	else
		*value = get(key) != NULL ? (uint32_t)strtoul(get(key), NULL, 16) : 0xFFFFFFFFu;
}

/* ---- batteries ---- */

static int battery_count(void)
{
	return (int)number(get("battery.count"), 0);
}

static uint32_t battery_power_state(int n)
{
	long long rate = number(getf("battery.%d.rate", n), 0);
	uint32_t state = 0;
	if (number(getf("battery.%d.ac", n), 0))
		state |= 1; /* BATTERY_POWER_ON_LINE */
	if (rate < 0)
		state |= 2; /* BATTERY_DISCHARGING */
	if (rate > 0)
		state |= 4; /* BATTERY_CHARGING */
	return state;
}

static uint32_t battery_string(int n, const char *field, unsigned char *out, uint32_t outsize)
{
	const char *v = getf("battery.%d.%s", n, field);
	uint32_t length = v != NULL ? (uint32_t)strlen(v) + 1 : 0;
	if (v == NULL || length > outsize)
		return 0;
	memcpy(out, v, length);
	return length;
}

static int battery_request(int n, uint32_t code, const unsigned char *in, uint32_t insize, unsigned char *out, uint32_t outsize, uint32_t *returned)
{
	uint32_t tag = (uint32_t)n + 1;
	if (n >= battery_count())
		return 0;
	if (code == IOCTL_BATTERY_QUERY_TAG) {
		if (outsize < 4)
			return 0;
		wr32(out, 0, tag);
		*returned = 4;
		return 1;
	}
	if (insize < 8 || rd32(in, 0) != tag) {
		errno = ENODEV;
		return 0;
	}
	if (code == IOCTL_BATTERY_QUERY_STATUS) {
		/* BATTERY_STATUS: power state, remaining capacity, voltage, rate */
		if (outsize < 16)
			return 0;
		wr32(out, 0, battery_power_state(n));
		wr32(out, 4, (uint32_t)number(getf("battery.%d.remaining", n), -1));
		wr32(out, 8, (uint32_t)number(getf("battery.%d.voltage", n), -1));
		wr32(out, 12, (uint32_t)number(getf("battery.%d.rate", n), (int32_t)0x80000000));
		*returned = 16;
		return 1;
	}
	if (code != IOCTL_BATTERY_QUERY_INFORMATION)
		return 0;
	switch (rd32(in, 4)) {
	case 0: { /* BatteryInformation */
		const char *chemistry = getf("battery.%d.chemistry", n);
		uint32_t full = (uint32_t)number(getf("battery.%d.full", n), 0);
		if (outsize < 32)
			return 0;
		memset(out, 0, 32);
		wr32(out, 0, 0x80000000u); /* BATTERY_SYSTEM_BATTERY */
		out[4] = (unsigned char)number(getf("battery.%d.rechargeable", n), 1);
		if (chemistry != NULL)
			memcpy(out + 8, chemistry, strlen(chemistry) < 4 ? strlen(chemistry) : 4);
		wr32(out, 12, (uint32_t)number(getf("battery.%d.design", n), 0));
		wr32(out, 16, full);
		wr32(out, 20, full / 10);
		wr32(out, 24, full / 20);
		wr32(out, 28, 0);
		if (outsize >= 36) {
			wr32(out, 32, (uint32_t)number(getf("battery.%d.cycles", n), 0));
			*returned = 36;
		} else
			*returned = 32;
		return 1;
	}
	case 1: /* BatteryGranularityInformation: one scale */
		if (outsize < 8)
			return 0;
		wr32(out, 0, 1);
		wr32(out, 4, (uint32_t)number(getf("battery.%d.design", n), 0));
		*returned = 8;
		return 1;
	case 2: /* BatteryTemperature, in tenths of a kelvin */
		if (outsize < 4 || getf("battery.%d.temperature", n) == NULL)
			return 0;
		wr32(out, 0, (uint32_t)number(getf("battery.%d.temperature", n), 0));
		*returned = 4;
		return 1;
	case 3: { /* BatteryEstimatedTime, in seconds, while discharging */
		long long rate = number(getf("battery.%d.rate", n), 0);
		long long remaining = number(getf("battery.%d.remaining", n), 0);
		if (outsize < 4)
			return 0;
		wr32(out, 0, rate < 0 ? (uint32_t)(remaining * 3600 / -rate) : 0xFFFFFFFFu);
		*returned = 4;
		return 1;
	}
	case 4:
		return (*returned = battery_string(n, "name", out, outsize)) != 0;
	case 5: { /* BatteryManufactureDate: day, month, year */
		int year, month, day;
		const char *date = getf("battery.%d.date", n);
		if (outsize < 4 || date == NULL || sscanf(date, "%d-%d-%d", &year, &month, &day) != 3)
			return 0;
		out[0] = (unsigned char)day;
		out[1] = (unsigned char)month;
		out[2] = (unsigned char)year;
		out[3] = (unsigned char)(year >> 8);
		*returned = 4;
		return 1;
	}
	case 6:
		return (*returned = battery_string(n, "manufacturer", out, outsize)) != 0;
	case 7:
		return (*returned = battery_string(n, "uniqueid", out, outsize)) != 0;
	case 8:
		return (*returned = battery_string(n, "serial", out, outsize)) != 0;
	}
	return 0;
}

/* GetSystemPowerStatus of kernel32.c asks the batteries here: AC line, battery flag, percent and
   seconds left, summed over the batteries like Windows does. Returns 0 when there is no battery. */
struct system_power_status {
	uint8_t ac_line_status, battery_flag, battery_life_percent, system_status_flag;
	int32_t battery_life_time, battery_full_life_time;
};

int nhc_power_status(struct system_power_status *s)
{
	long long full = 0, remaining = 0, rate = 0;
	int online = 0, charging = 0, count;
	pthread_mutex_lock(&lock);
	load();
	count = battery_count();
	for (int n = 0; n < count; n++) {
		full += number(getf("battery.%d.full", n), 0);
		remaining += number(getf("battery.%d.remaining", n), 0);
		rate += number(getf("battery.%d.rate", n), 0);
		online |= (int)(battery_power_state(n) & 1);
		charging |= (battery_power_state(n) & 4) != 0;
	}
	pthread_mutex_unlock(&lock);
	if (count == 0)
		return 0;
	s->ac_line_status = (uint8_t)online;
	s->battery_life_percent = full > 0 ? (uint8_t)(remaining * 100 / full > 100 ? 100 : remaining * 100 / full) : 255;
	s->battery_flag = (uint8_t)((s->battery_life_percent > 66 ? 1 : s->battery_life_percent < 5 ? 4 : s->battery_life_percent < 33 ? 2 : 0) | (charging ? 8 : 0));
	s->system_status_flag = 0;
	s->battery_life_time = rate < 0 ? (int32_t)(remaining * 3600 / -rate) : -1;
	s->battery_full_life_time = rate < 0 ? (int32_t)(full * 3600 / -rate) : -1;
	return 1;
}

/* For setupapi.c: the device node of the product's driver, listed by its enumerator; gives the
   node's physical device object name, which the driver's initialise request then names. */
int nhc_driver_device(char *pdo_name, int size)
{
	const char *device;
	int found;
	pthread_mutex_lock(&lock);
	load();
	device = get("driver.device");
	found = device != NULL;
	if (found)
		snprintf(pdo_name, size, "%s", device);
	pthread_mutex_unlock(&lock);
	return found;
}

/* ---- disks ---- */

static void ata_string(unsigned char *sector, int word, int words, const char *text)
{
	/* ATA strings are space-padded, two characters per word, the first in the high byte */
	size_t length = text != NULL ? strlen(text) : 0;
	for (int i = 0; i < words * 2; i++)
		sector[word * 2 + (i ^ 1)] = (unsigned char)(i < (int)length ? text[i] : ' ');
}

static void ata_word(unsigned char *sector, int word, uint32_t value)
{
	sector[word * 2] = (unsigned char)value;
	sector[word * 2 + 1] = (unsigned char)(value >> 8);
}

static void identify(int n, unsigned char *sector)
{
	uint64_t sectors = (uint64_t)number(getf("disk.%d.sectors", n), 0);
	int smart = (int)number(getf("disk.%d.smart", n), 0);
	int apm = (int)number(getf("disk.%d.apm", n), 0);
	int aam = (int)number(getf("disk.%d.aam", n), 0);
	memset(sector, 0, 512);
	ata_word(sector, 0, 0x0040);
	ata_word(sector, 1, 16383);
	ata_word(sector, 3, 16);
	ata_word(sector, 6, 63);
	ata_string(sector, 10, 10, getf("disk.%d.serial", n));
	ata_string(sector, 23, 4, getf("disk.%d.firmware", n));
	ata_string(sector, 27, 20, getf("disk.%d.model", n));
	ata_word(sector, 47, 0x8010);
	ata_word(sector, 49, 0x0F00);
	ata_word(sector, 53, 0x0007);
	ata_word(sector, 60, (uint32_t)(sectors > 0x0FFFFFFF ? 0x0FFFFFFF : sectors));
	ata_word(sector, 61, (uint32_t)((sectors > 0x0FFFFFFF ? 0x0FFFFFFF : sectors) >> 16));
	ata_word(sector, 80, 0x00FE);
	ata_word(sector, 82, 0x346B);                  /* bit 0: SMART */
	ata_word(sector, 83, 0x7F69 | 0x0008 | 0x0200); /* bit 3: APM, bit 9: AAM */
	ata_word(sector, 84, 0x4163);
	ata_word(sector, 85, 0x3469 | (smart ? 1 : 0));
	ata_word(sector, 86, 0x3C01 | (apm ? 0x0008 : 0) | (aam ? 0x0200 : 0));
	ata_word(sector, 87, 0x4163);
	ata_word(sector, 88, 0x203F);
	ata_word(sector, 91, (uint32_t)apm);
	ata_word(sector, 94, (uint32_t)aam | (uint32_t)number(getf("disk.%d.aam.recommended", n), 0) << 8);
	for (int i = 0; i < 4; i++)
		ata_word(sector, 100 + i, (uint32_t)(sectors >> (16 * i)));
	ata_word(sector, 255, 0xA5);
	unsigned char sum = 0;
	for (int i = 0; i < 511; i++)
		sum += sector[i];
	sector[511] = (unsigned char)-sum;
}

/* SMART READ DATA (0xD0) or READ THRESHOLDS (0xD1): 30 entries of 12 bytes from offset 2. */
static void smart_sector(int n, int thresholds, unsigned char *sector)
{
	char prefix[64];
	int count = 0;
	memset(sector, 0, 512);
	sector[0] = 0x10;
	snprintf(prefix, sizeof(prefix), "disk.%d.attr.", n);
	for (int e = 0; e < entry_count && count < 30; e++) {
		if (strncmp(entries[e].key, prefix, strlen(prefix)) != 0)
			continue;
		unsigned id = (unsigned)strtoul(entries[e].key + strlen(prefix), NULL, 16);
		unsigned char *a = sector + 2 + count * 12;
		a[0] = (unsigned char)id;
		if (thresholds)
			a[1] = (unsigned char)number(getf("disk.%d.thresh.%X", n, id), 0);
		else {
			unsigned flags = 0, value = 0, worst = 0;
			unsigned long long raw = 0;
			sscanf(entries[e].value, "%x %u %u %llu", &flags, &value, &worst, &raw);
			a[1] = (unsigned char)flags;
			a[2] = (unsigned char)(flags >> 8);
			a[3] = (unsigned char)value;
			a[4] = (unsigned char)worst;
			for (int b = 0; b < 6; b++)
				a[5 + b] = (unsigned char)(raw >> (8 * b));
		}
		count++;
	}
	if (!thresholds) {
		sector[362] = 0x82;
		sector[367] = 0x7B;
		sector[368] = 0x03;
		sector[370] = 0x01;
	}
	unsigned char sum = 0;
	for (int i = 0; i < 511; i++)
		sum += sector[i];
	sector[511] = (unsigned char)-sum;
}

/* Whether an attribute has fallen to its threshold, which RETURN SMART STATUS reports. */
static int smart_exceeded(int n)
{
	unsigned char data[512], limits[512];
	smart_sector(n, 0, data);
	smart_sector(n, 1, limits);
	for (int i = 0; i < 30; i++) {
		unsigned char *a = data + 2 + i * 12, *t = limits + 2 + i * 12;
		if (a[0] != 0 && t[1] != 0 && a[3] <= t[1])
			return 1;
	}
	return 0;
}

/* Runs one ATA command on the task file regs (feature, count, number, cylinder low and high,
   drive/head, command), leaving the output registers in regs and any data in sector. */
static int ata_command(int n, unsigned char *regs, unsigned char *sector, int *has_data)
{
	char key[64];
	*has_data = 0;
	switch (regs[6]) {
	case 0xEC: /* IDENTIFY DEVICE */
		identify(n, sector);
		*has_data = 1;
		break;
	case 0xB0: /* SMART */
		if (regs[3] != 0x4F || regs[4] != 0xC2)
			return 0;
		switch (regs[0]) {
		case 0xD8: /* ENABLE OPERATIONS */
		case 0xD9: /* DISABLE OPERATIONS */
			snprintf(key, sizeof(key), "disk.%d.smart", n);
			put(key, regs[0] == 0xD8 ? "1" : "0");
			break;
		case 0xD0:
		case 0xD1:
			if (!number(getf("disk.%d.smart", n), 0))
				return 0;
			smart_sector(n, regs[0] == 0xD1, sector);
			*has_data = 1;
			break;
		case 0xDA: /* RETURN STATUS */
			if (!number(getf("disk.%d.smart", n), 0))
				return 0;
			if (smart_exceeded(n)) {
				regs[3] = 0xF4;
				regs[4] = 0x2C;
			}
			break;
		default:
			return 0;
		}
		break;
	case 0xEF: /* SET FEATURES */
		switch (regs[0]) {
		case 0x05:
			snprintf(key, sizeof(key), "disk.%d.apm", n);
			putf(key, "%d", regs[1]);
			break;
		case 0x85:
			snprintf(key, sizeof(key), "disk.%d.apm", n);
			put(key, "0");
			break;
		case 0x42:
			snprintf(key, sizeof(key), "disk.%d.aam", n);
			putf(key, "%d", regs[1]);
			break;
		case 0xC2:
			snprintf(key, sizeof(key), "disk.%d.aam", n);
			put(key, "0");
			break;
		default:
			return 0;
		}
		break;
	case 0xE3: /* IDLE, with the standby timer in the count */
	case 0xE2: /* STANDBY, with the standby timer in the count */
		snprintf(key, sizeof(key), "disk.%d.standby", n);
		putf(key, "%d", regs[1]);
		snprintf(key, sizeof(key), "disk.%d.power", n);
		put(key, regs[6] == 0xE3 ? "255" : "0");
		break;
	case 0xE0: /* STANDBY IMMEDIATE */
	case 0xE1: /* IDLE IMMEDIATE */
		snprintf(key, sizeof(key), "disk.%d.power", n);
		put(key, regs[6] == 0xE0 ? "0" : "128");
		break;
	case 0xE5: /* CHECK POWER MODE: the mode in the count */
		regs[1] = (unsigned char)number(getf("disk.%d.power", n), 255);
		break;
	default:
		return 0;
	}
	regs[6] = 0x50; /* status: ready, seek complete */
	return 1;
}

static int disk_request(int n, uint32_t code, const unsigned char *in, uint32_t insize, unsigned char *out, uint32_t outsize, uint32_t *returned)
{
	unsigned char regs[8], sector[512];
	int has_data;
	if (n >= (int)number(get("disk.count"), 0))
		return 0;
	switch (code) {
	case IOCTL_SCSI_RESCAN_BUS:
		*returned = 0;
		return 1;
	case SMART_GET_VERSION:
		/* GETVERSIONINPARAMS: version 1.1, drive map, capabilities ATA, ATAPI and SMART */
		if (outsize < 24)
			return 0;
		memset(out, 0, 24);
		out[0] = 1;
		out[1] = 1;
		out[3] = (unsigned char)(1 << n);
		wr32(out, 4, 7);
		*returned = 24;
		return 1;
	case SMART_SEND_DRIVE_COMMAND:
	case SMART_RCV_DRIVE_DATA: {
		/* SENDCMDINPARAMS: buffer size, IDEREGS at 4, drive at 12. The reply is SENDCMDOUTPARAMS:
		   buffer size, DRIVERSTATUS (error at 4, IDE error at 5) and the data at 16, where RETURN
		   STATUS puts the output IDEREGS */
		if (insize < 13 || outsize < 16)
			return 0;
		memcpy(regs, in + 4, 8);
		memset(out, 0, outsize < 16 + 512 ? outsize : 16 + 512);
		if (!ata_command(n, regs, sector, &has_data)) {
			out[4] = 1;
			out[5] = 4;
			*returned = 16;
			return 1;
		}
		if (has_data) {
			if (outsize < 16 + 512)
				return 0;
			wr32(out, 0, 512);
			memcpy(out + 16, sector, 512);
			*returned = 16 + 512;
		} else if (outsize >= 24) {
			wr32(out, 0, 8);
			memcpy(out + 16, regs, 8);
			*returned = 24;
		} else
			*returned = 16;
		return 1;
	}
	case IOCTL_ATA_PASS_THROUGH:
	case IOCTL_ATA_PASS_THROUGH_DIRECT: {
		/* ATA_PASS_THROUGH(_DIRECT): its length first, the current task file in its last 8 bytes,
		   which come back as the output registers */
		uint32_t length = insize >= 2 ? (uint32_t)(in[0] | in[1] << 8) : 0;
		if (length < 16 || length > insize || length > outsize)
			return 0;
		memcpy(regs, in + length - 8, 8);
		if (!ata_command(n, regs, sector, &has_data))
			return 0;
		if (out != in)
			memcpy(out, in, length);
		memcpy(out + length - 8, regs, 8);
		*returned = length;
		return 1;
	}
	}
	return 0;
}

/* ---- kernel32 ---- */

static int path_index(const char *path, const char *marker)
{
	const char *at = strcasestr(path, marker);
	return at != NULL ? atoi(at + strlen(marker)) : -1;
}

static int open_path(const char *path)
{
	int n;
	pthread_mutex_lock(&lock);
	load();
	if (strcasestr(path, "{72631e54-78a4-11d0-bcf7-00aa00b7b32a}") != NULL) {
		n = path_index(path, "pnp0c0a#");
		if (n < 0 || n >= battery_count())
			n = -1;
	} else if (strcasestr(path, "PhysicalDrive") != NULL) {
		n = path_index(path, "PhysicalDrive");
		if (n < 0 || n >= (int)number(get("disk.count"), 0))
			n = -1;
	} else
		n = 0; /* the driver, under whatever name the code gives it */
	pthread_mutex_unlock(&lock);
	if (n < 0) {
		errno = ENOENT;
		return INVALID_HANDLE;
	}
	return HANDLE_BASE + n;
}

int CreateFileA(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
	return open_path(name != NULL ? name : "");
}

int CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
	char path[1024];
	int i = 0;
	for (; name != NULL && name[i] != 0 && i < (int)sizeof(path) - 1; i++)
		path[i] = name[i] < 128 ? (char)name[i] : '?';
	path[i] = 0;
	return open_path(path);
}

int CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
	return CreateFileA(name, access, share, security, disposition, flags, template_file);
}

/* Handles are passed as int or as IntPtr; only the low 32 bits are the handle. */
int DeviceIoControl(intptr_t handle, uint32_t code, void *in, uint32_t insize, void *out, uint32_t outsize, uint32_t *returned, void *overlapped)
{
	int32_t h = (int32_t)handle;
	uint32_t count = 0;
	int ok = 0;
	if (h < HANDLE_BASE || h >= HANDLE_BASE + 0x10000) {
		errno = EBADF;
		return 0;
	}
	if (in == NULL)
		insize = 0;
	if (out == NULL)
		outsize = 0;
	pthread_mutex_lock(&lock);
	load();
	int n = h - HANDLE_BASE;
	switch (code) {
	case IOCTL_DRIVER:
		ok = driver_request(in, insize, out, outsize, &count);
		break;
	case IOCTL_EVALUATE:
		ok = evaluate_request(in, insize, out, outsize, &count);
		break;
	case IOCTL_FIRMWARE:
		ok = driver_request(in, insize, out, outsize, &count);
		break;
	case IOCTL_READ_MSR: {
		/* in: the MSR; out: its low and high words, on the core the caller runs on */
		uint64_t value;
		if (insize >= 4 && outsize >= 8 && read_msr(rd32(in, 0), &value)) {
			wr32(out, 0, (uint32_t)value);
			wr32(out, 4, (uint32_t)(value >> 32));
			count = 8;
			ok = 1;
		}
		break;
	}
	case IOCTL_WRITE_MSR:
		/* in: the MSR, its low and high words */
		ok = insize >= 12 && write_msr(rd32(in, 0), (uint64_t)rd32(in, 8) << 32 | rd32(in, 4));
		break;
	case IOCTL_READ_PCI: {
		/* in: bus, device, function, offset; out: the configuration dword */
		if (insize >= 16 && outsize >= 4) {
			const char *v = getf("pci.%X.%X.%X.%X", rd32(in, 0), rd32(in, 4), rd32(in, 8), rd32(in, 12) & ~3u);
			wr32(out, 0, v != NULL ? (uint32_t)strtoul(v, NULL, 16) : 0xFFFFFFFFu);
			count = 4;
			ok = 1;
		}
		break;
	}
	case IOCTL_CPUID: {
		/* in: the leaf (and subleaf); out: eax, ebx, ecx, edx */
		uint32_t regs[4];
		if (insize >= 4 && outsize >= 16 && cpuid(rd32(in, 0), insize >= 8 ? rd32(in, 4) : 0, regs)) {
			memcpy(out, regs, 16);
			count = 16;
			ok = 1;
		}
		break;
	}
	case IOCTL_READ_PORT: {
		/* in: the port; out: the dword read */
		uint32_t value;
		if (insize >= 4 && outsize >= 4) {
			port_access(rd32(in, 0), 0, &value);
			wr32(out, 0, value);
			count = 4;
			ok = 1;
		}
		break;
	}
	case IOCTL_WRITE_PORT: {
		/* in: the port and the dword to write */
		uint32_t value;
		if (insize >= 8) {
			value = rd32(in, 4);
			port_access(rd32(in, 0), 1, &value);
			ok = 1;
		}
		break;
	}
	case IOCTL_BATTERY_QUERY_TAG:
	case IOCTL_BATTERY_QUERY_INFORMATION:
	case IOCTL_BATTERY_QUERY_STATUS:
		ok = battery_request(n, code, in, insize, out, outsize, &count);
		break;
	default:
		ok = disk_request(n, code, in, insize, out, outsize, &count);
		break;
	}
	pthread_mutex_unlock(&lock);
	if (returned != NULL)
		*returned = ok ? count : 0;
	if (!ok && errno == 0)
		errno = EINVAL;
	return ok;
}
