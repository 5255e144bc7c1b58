/* Stand-in for Windows' powrprof.dll: the power plans of Vista and later (PowerEnumerate,
   PowerGetActiveScheme/PowerSetActiveScheme, PowerRead/WriteAC/DCValueIndex, the default indices,
   PowerReadFriendlyName), the numbered power schemes of XP with their processor policy
   (Get/SetActivePwrScheme, Read/WriteProcessorPwrScheme, CanUserWritePwrScheme) and XP's global
   power policy (Read/WriteGlobalPwrPolicy).
   They are kept in a store file, $NHC_POWRPROF_STORE or else ~/.config/nhc/powrprof.store: a write
   changes it and a read returns what is there, for every process. The first use writes Windows'
   three plans (Balanced, High performance, Power saver; processor settings: allow throttle
   states, minimum and maximum processor state, system cooling policy), XP's six schemes and a
   global policy that shows the battery meter in the tray.
   Plans, subgroups and settings are enumerated in the order of their GUIDs, as Windows lists
   them from the registry. Values outside a setting's range are refused. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

#define ACCESS_SCHEME 16
#define ACCESS_SUBGROUP 17
#define ACCESS_INDIVIDUAL_SETTING 18

#define MAX_PLANS 32
#define MAX_SETTINGS 256
#define POLICY_SIZE 156 /* MACHINE_PROCESSOR_POWER_POLICY */
#define MAX_XP 16
#define GLOBAL_SIZE 192 /* GLOBAL_POWER_POLICY: the user part (GlobalFlags at 172), the machine part */

typedef int BOOL;

struct plan {
	char guid[37];
	char name[128];
};

struct setting {
	char scheme[37], subgroup[37], setting[37];
	unsigned int ac, dc, ac_default, dc_default, min, max;
};

struct xp_scheme {
	unsigned int id;
	unsigned char policy[POLICY_SIZE];
};

struct store {
	char active[37];
	unsigned int xp_active;
	int plans, settings, xp_count;
	struct plan plan[MAX_PLANS];
	struct setting setting[MAX_SETTINGS];
	struct xp_scheme xp[MAX_XP];
	unsigned char global[GLOBAL_SIZE];
};

static const char *processor_subgroup = "54533251-82be-4824-96c1-47b60b740d00";

static const char *store_path(void)
{
	static char path[512];
	const char *env = getenv("NHC_POWRPROF_STORE");
	const char *home = getenv("HOME");
	char dir[512];
	if (env && env[0])
		return env;
	snprintf(dir, sizeof(dir), "%s/.config", home ? home : "/tmp");
	mkdir(dir, 0755);
	snprintf(dir, sizeof(dir), "%s/.config/nhc", home ? home : "/tmp");
	mkdir(dir, 0755);
	snprintf(path, sizeof(path), "%s/powrprof.store", dir);
	return path;
}

static void add_plan(struct store *s, const char *guid, const char *name)
{
	struct plan *p = &s->plan[s->plans++];
	snprintf(p->guid, sizeof(p->guid), "%s", guid);
	snprintf(p->name, sizeof(p->name), "%s", name);
}

static void add_setting(struct store *s, const char *scheme, const char *setting, unsigned int ac, unsigned int dc, unsigned int min, unsigned int max)
{
	struct setting *t = &s->setting[s->settings++];
	snprintf(t->scheme, sizeof(t->scheme), "%s", scheme);
	snprintf(t->subgroup, sizeof(t->subgroup), "%s", processor_subgroup);
	snprintf(t->setting, sizeof(t->setting), "%s", setting);
	t->ac = t->ac_default = ac;
	t->dc = t->dc_default = dc;
	t->min = min;
	t->max = max;
}

/* Windows' defaults. */
static void default_store(struct store *s)
{
	static const char *throttle = "3b04d4fd-1cc7-4f23-ab1c-d1337819c4bb";
	static const char *min_state = "893dee8e-2bef-41e0-89c6-b55d0929964c";
	static const char *cooling = "94d3a615-a899-4ac5-ae2b-e4d8f634367f";
	static const char *max_state = "bc5038f7-23e0-4960-96da-33abaf5935ec";
	static const char *balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
	static const char *high = "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c";
	static const char *saver = "a1841308-3541-4fab-bc81-f71556f20b4a";
	/* XP: Home/Office Desk, Portable/Laptop, Presentation, Always On, Minimal Power Management,
	   Max Battery; dynamic throttle AC and DC (0 none, 2 degrade, 3 adaptive). */
	static const unsigned char throttles[6][2] = { { 0, 3 }, { 3, 3 }, { 3, 2 }, { 0, 0 }, { 3, 3 }, { 3, 2 } };
	int i;
	memset(s, 0, sizeof(*s));
	add_plan(s, balanced, "Balanced");
	add_plan(s, high, "High performance");
	add_plan(s, saver, "Power saver");
	snprintf(s->active, sizeof(s->active), "%s", balanced);
	add_setting(s, balanced, throttle, 0, 0, 0, 2);
	add_setting(s, balanced, min_state, 5, 5, 0, 100);
	add_setting(s, balanced, cooling, 1, 0, 0, 1);
	add_setting(s, balanced, max_state, 100, 100, 0, 100);
	add_setting(s, high, throttle, 0, 0, 0, 2);
	add_setting(s, high, min_state, 100, 5, 0, 100);
	add_setting(s, high, cooling, 1, 1, 0, 1);
	add_setting(s, high, max_state, 100, 100, 0, 100);
	add_setting(s, saver, throttle, 0, 0, 0, 2);
	add_setting(s, saver, min_state, 5, 5, 0, 100);
	add_setting(s, saver, cooling, 0, 0, 0, 1);
	add_setting(s, saver, max_state, 100, 100, 0, 100);
	s->xp_active = 1;
	s->global[0] = 1;   /* user Revision */
	s->global[172] = 1; /* GlobalFlags: EnableSysTrayBatteryMeter */
	s->global[176] = 1; /* machine Revision */
	for (i = 0; i < 6; i++) {
		uint32_t one = 1;
		struct xp_scheme *x = &s->xp[s->xp_count++];
		x->id = (unsigned int)i;
		memcpy(x->policy, &one, 4);            /* Revision */
		memcpy(x->policy + 4, &one, 4);        /* ProcessorPolicyAc.Revision */
		x->policy[8] = throttles[i][0];        /* ProcessorPolicyAc.DynamicThrottle */
		memcpy(x->policy + 80, &one, 4);       /* ProcessorPolicyDc.Revision */
		x->policy[84] = throttles[i][1];       /* ProcessorPolicyDc.DynamicThrottle */
	}
}

static void write_store(FILE *f, const struct store *s)
{
	int i, j;
	fprintf(f, "active %s\nxpactive %u\n", s->active, s->xp_active);
	for (i = 0; i < s->plans; i++)
		fprintf(f, "plan %s %s\n", s->plan[i].guid, s->plan[i].name);
	for (i = 0; i < s->settings; i++) {
		const struct setting *t = &s->setting[i];
		fprintf(f, "setting %s %s %s %u %u %u %u %u %u\n", t->scheme, t->subgroup, t->setting,
			t->ac, t->dc, t->ac_default, t->dc_default, t->min, t->max);
	}
	for (i = 0; i < s->xp_count; i++) {
		fprintf(f, "xpscheme %u ", s->xp[i].id);
		for (j = 0; j < POLICY_SIZE; j++)
			fprintf(f, "%02x", s->xp[i].policy[j]);
		fprintf(f, "\n");
	}
	fprintf(f, "global ");
	for (j = 0; j < GLOBAL_SIZE; j++)
		fprintf(f, "%02x", s->global[j]);
	fprintf(f, "\n");
	fflush(f);
}

static void read_store(FILE *f, struct store *s)
{
	char line[1024];
	memset(s, 0, sizeof(*s));
	s->global[0] = 1;   /* the defaults, when the store has no global policy */
	s->global[172] = 1;
	s->global[176] = 1;
	while (fgets(line, sizeof(line), f)) {
		line[strcspn(line, "\n")] = 0;
		if (strncmp(line, "active ", 7) == 0)
			snprintf(s->active, sizeof(s->active), "%.36s", line + 7);
		else if (strncmp(line, "xpactive ", 9) == 0)
			s->xp_active = (unsigned int)strtoul(line + 9, NULL, 10);
		else if (strncmp(line, "plan ", 5) == 0 && s->plans < MAX_PLANS && strlen(line) > 42) {
			struct plan *p = &s->plan[s->plans++];
			snprintf(p->guid, sizeof(p->guid), "%.36s", line + 5);
			snprintf(p->name, sizeof(p->name), "%s", line + 42);
		} else if (strncmp(line, "setting ", 8) == 0 && s->settings < MAX_SETTINGS) {
			struct setting *t = &s->setting[s->settings];
			if (sscanf(line + 8, "%36s %36s %36s %u %u %u %u %u %u", t->scheme, t->subgroup, t->setting,
				&t->ac, &t->dc, &t->ac_default, &t->dc_default, &t->min, &t->max) == 9)
				s->settings++;
		} else if (strncmp(line, "xpscheme ", 9) == 0 && s->xp_count < MAX_XP) {
			struct xp_scheme *x = &s->xp[s->xp_count];
			char *hex;
			int j;
			x->id = (unsigned int)strtoul(line + 9, &hex, 10);
			while (*hex == ' ')
				hex++;
			if (strlen(hex) < POLICY_SIZE * 2)
				continue;
			for (j = 0; j < POLICY_SIZE; j++) {
				unsigned int b;
				sscanf(hex + 2 * j, "%2x", &b);
				x->policy[j] = (unsigned char)b;
			}
			s->xp_count++;
		} else if (strncmp(line, "global ", 7) == 0 && strlen(line + 7) >= GLOBAL_SIZE * 2) {
			int j;
			for (j = 0; j < GLOBAL_SIZE; j++) {
				unsigned int b;
				sscanf(line + 7 + 2 * j, "%2x", &b);
				s->global[j] = (unsigned char)b;
			}
		}
	}
}

/* Opens the store locked; creates it with the defaults when missing. */
static FILE *open_store(struct store *s, int for_write)
{
	const char *path = store_path();
	int fd = open(path, O_RDWR | O_CREAT, 0644);
	FILE *f;
	struct stat st;
	if (fd < 0)
		fd = open(path, O_RDONLY);
	if (fd < 0)
		return NULL;
	flock(fd, for_write ? LOCK_EX : LOCK_SH);
	f = fdopen(fd, for_write ? "r+" : "r");
	if (f == NULL) {
		close(fd);
		return NULL;
	}
	if (fstat(fd, &st) == 0 && st.st_size == 0) {
		default_store(s);
		if (!for_write) {
			/* upgrade to write the defaults */
			flock(fd, LOCK_UN);
			flock(fd, LOCK_EX);
			if (fstat(fd, &st) == 0 && st.st_size == 0) {
				FILE *w = fopen(path, "r+");
				if (w) {
					write_store(w, s);
					fclose(w);
				}
			} else
				read_store(f, s);
		}
		return f;
	}
	read_store(f, s);
	return f;
}

static void close_store(FILE *f)
{
	flock(fileno(f), LOCK_UN);
	fclose(f);
}

/* Reads the store into s for a caller that only reads it. */
static int load_store(struct store *s)
{
	FILE *f = open_store(s, 0);
	if (f == NULL)
		return 0;
	close_store(f);
	return 1;
}

static int save_store(FILE *f, const struct store *s)
{
	rewind(f);
	if (ftruncate(fileno(f), 0) != 0)
		return 0;
	write_store(f, s);
	return 1;
}

static void guid_text(const unsigned char *g, char *out)
{
	uint32_t d1;
	uint16_t d2, d3;
	memcpy(&d1, g, 4);
	memcpy(&d2, g + 4, 2);
	memcpy(&d3, g + 6, 2);
	snprintf(out, 37, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", d1, d2, d3,
		g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
}

static void guid_bytes(const char *text, unsigned char *g)
{
	unsigned int d1, d2, d3, b[8];
	uint32_t v1;
	uint16_t v2, v3;
	int i;
	sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3, &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]);
	v1 = d1;
	v2 = (uint16_t)d2;
	v3 = (uint16_t)d3;
	memcpy(g, &v1, 4);
	memcpy(g + 4, &v2, 2);
	memcpy(g + 6, &v3, 2);
	for (i = 0; i < 8; i++)
		g[8 + i] = (unsigned char)b[i];
}

static int find_plan(const struct store *s, const char *guid)
{
	int i;
	for (i = 0; i < s->plans; i++)
		if (strcmp(s->plan[i].guid, guid) == 0)
			return i;
	return -1;
}

static struct setting *find_setting(struct store *s, const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting)
{
	char a[37], b[37], c[37];
	int i;
	guid_text(scheme, a);
	guid_text(subgroup, b);
	guid_text(setting, c);
	for (i = 0; i < s->settings; i++)
		if (strcmp(s->setting[i].scheme, a) == 0 && strcmp(s->setting[i].subgroup, b) == 0 && strcmp(s->setting[i].setting, c) == 0)
			return &s->setting[i];
	return NULL;
}

/* Sorted distinct texts, the order of enumeration. */
static int sorted_names(char names[][37], int count, int index, char *out)
{
	int i, j;
	char tmp[37];
	for (i = 1; i < count; i++)
		for (j = i; j > 0 && strcmp(names[j - 1], names[j]) > 0; j--) {
			memcpy(tmp, names[j], 37);
			memcpy(names[j], names[j - 1], 37);
			memcpy(names[j - 1], tmp, 37);
		}
	for (i = 0, j = 0; i < count; i++) {
		if (i > 0 && strcmp(names[i], names[i - 1]) == 0)
			continue;
		if (j++ == index) {
			memcpy(out, names[i], 37);
			return 1;
		}
	}
	return 0;
}

unsigned int PowerEnumerate(void *root, const unsigned char *scheme, const unsigned char *subgroup, int access, int index, unsigned char *buffer, int *size)
{
	static struct store s;
	static char names[MAX_SETTINGS][37];
	char want_scheme[37], want_subgroup[37], found[37];
	int count = 0, i;
	if (size == NULL || index < 0)
		return ERROR_INVALID_PARAMETER;
	if (!load_store(&s))
		return ERROR_ACCESS_DENIED;
	if (access == ACCESS_SCHEME) {
		for (i = 0; i < s.plans; i++)
			memcpy(names[count++], s.plan[i].guid, 37);
	} else if (access == ACCESS_SUBGROUP || access == ACCESS_INDIVIDUAL_SETTING) {
		if (scheme == NULL || (access == ACCESS_INDIVIDUAL_SETTING && subgroup == NULL))
			return ERROR_INVALID_PARAMETER;
		guid_text(scheme, want_scheme);
		if (subgroup)
			guid_text(subgroup, want_subgroup);
		for (i = 0; i < s.settings; i++) {
			if (strcmp(s.setting[i].scheme, want_scheme) != 0)
				continue;
			if (access == ACCESS_SUBGROUP)
				memcpy(names[count++], s.setting[i].subgroup, 37);
			else if (strcmp(s.setting[i].subgroup, want_subgroup) == 0)
				memcpy(names[count++], s.setting[i].setting, 37);
		}
	} else
		return ERROR_INVALID_PARAMETER;
	if (!sorted_names(names, count, index, found))
		return ERROR_NO_MORE_ITEMS;
	if (buffer == NULL) {
		*size = 16;
		return 0;
	}
	if (*size < 16) {
		*size = 16;
		return ERROR_MORE_DATA;
	}
	guid_bytes(found, buffer);
	*size = 16;
	return 0;
}

unsigned int PowerGetActiveScheme(void *root, unsigned char **active)
{
	struct store s;
	unsigned char *g;
	if (active == NULL)
		return ERROR_INVALID_PARAMETER;
	if (!load_store(&s))
		return ERROR_ACCESS_DENIED;
	if (find_plan(&s, s.active) < 0)
		return ERROR_FILE_NOT_FOUND;
	g = malloc(16); /* freed by the caller with LocalFree */
	if (g == NULL)
		return 8;
	guid_bytes(s.active, g);
	*active = g;
	return 0;
}

unsigned int PowerSetActiveScheme(void *root, const unsigned char *scheme)
{
	struct store s;
	char guid[37];
	FILE *f;
	if (scheme == NULL)
		return ERROR_INVALID_PARAMETER;
	guid_text(scheme, guid);
	f = open_store(&s, 1);
	if (f == NULL)
		return ERROR_ACCESS_DENIED;
	if (find_plan(&s, guid) < 0) {
		close_store(f);
		return ERROR_FILE_NOT_FOUND;
	}
	snprintf(s.active, sizeof(s.active), "%s", guid);
	save_store(f, &s);
	close_store(f);
	return 0;
}

/* The plan's name in UTF-16 with its terminator. */
unsigned int PowerReadFriendlyName(void *root, const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, unsigned char *buffer, int *size)
{
	struct store s;
	char guid[37];
	int p, n, i;
	if (scheme == NULL || size == NULL || subgroup != NULL || setting != NULL)
		return ERROR_INVALID_PARAMETER;
	guid_text(scheme, guid);
	if (!load_store(&s))
		return ERROR_ACCESS_DENIED;
	p = find_plan(&s, guid);
	if (p < 0)
		return ERROR_FILE_NOT_FOUND;
	n = (int)strlen(s.plan[p].name);
	if (buffer == NULL) {
		*size = (n + 1) * 2;
		return 0;
	}
	if (*size < (n + 1) * 2) {
		*size = (n + 1) * 2;
		return ERROR_MORE_DATA;
	}
	for (i = 0; i <= n; i++) {
		buffer[2 * i] = (unsigned char)s.plan[p].name[i]; /* the names are ASCII */
		buffer[2 * i + 1] = 0;
	}
	*size = (n + 1) * 2;
	return 0;
}

enum which { AC, DC, AC_DEFAULT, DC_DEFAULT };

static unsigned int read_index(const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, int *value, enum which w)
{
	struct store s;
	struct setting *t;
	if (scheme == NULL || subgroup == NULL || setting == NULL || value == NULL)
		return ERROR_INVALID_PARAMETER;
	if (!load_store(&s))
		return ERROR_ACCESS_DENIED;
	t = find_setting(&s, scheme, subgroup, setting);
	if (t == NULL)
		return ERROR_FILE_NOT_FOUND;
	*value = (int)(w == AC ? t->ac : w == DC ? t->dc : w == AC_DEFAULT ? t->ac_default : t->dc_default);
	return 0;
}

unsigned int PowerReadACValueIndex(void *root, const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, int *value)
{
	return read_index(scheme, subgroup, setting, value, AC);
}

unsigned int PowerReadDCValueIndex(void *root, const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, int *value)
{
	return read_index(scheme, subgroup, setting, value, DC);
}

unsigned int PowerReadACDefaultIndex(void *root, const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, int *value)
{
	return read_index(scheme, subgroup, setting, value, AC_DEFAULT);
}

unsigned int PowerReadDCDefaultIndex(void *root, const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, int *value)
{
	return read_index(scheme, subgroup, setting, value, DC_DEFAULT);
}

static unsigned int write_index(const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, unsigned int value, int dc)
{
	struct store s;
	struct setting *t;
	FILE *f;
	if (scheme == NULL || subgroup == NULL || setting == NULL)
		return ERROR_INVALID_PARAMETER;
	f = open_store(&s, 1);
	if (f == NULL)
		return ERROR_ACCESS_DENIED;
	t = find_setting(&s, scheme, subgroup, setting);
	if (t == NULL) {
		close_store(f);
		return ERROR_FILE_NOT_FOUND;
	}
	if (value < t->min || value > t->max) {
		close_store(f);
		return ERROR_INVALID_PARAMETER;
	}
	if (dc)
		t->dc = value;
	else
		t->ac = value;
	save_store(f, &s);
	close_store(f);
	return 0;
}

unsigned int PowerWriteACValueIndex(void *root, const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, unsigned int value)
{
	return write_index(scheme, subgroup, setting, value, 0);
}

unsigned int PowerWriteDCValueIndex(void *root, const unsigned char *scheme, const unsigned char *subgroup, const unsigned char *setting, unsigned int value)
{
	return write_index(scheme, subgroup, setting, value, 1);
}

/* XP schemes */

BOOL CanUserWritePwrScheme(void)
{
	return access(store_path(), W_OK) == 0 || access(store_path(), F_OK) != 0;
}

BOOL GetActivePwrScheme(unsigned int *id)
{
	struct store s;
	if (id == NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	if (!load_store(&s)) {
		errno = ERROR_ACCESS_DENIED;
		return 0;
	}
	*id = s.xp_active;
	return 1;
}

static struct xp_scheme *find_xp(struct store *s, unsigned int id)
{
	int i;
	for (i = 0; i < s->xp_count; i++)
		if (s->xp[i].id == id)
			return &s->xp[i];
	return NULL;
}

BOOL SetActivePwrScheme(unsigned int id, void *global_policy, void *policy)
{
	struct store s;
	FILE *f = open_store(&s, 1);
	if (f == NULL) {
		errno = ERROR_ACCESS_DENIED;
		return 0;
	}
	if (find_xp(&s, id) == NULL) {
		close_store(f);
		errno = ERROR_FILE_NOT_FOUND;
		return 0;
	}
	s.xp_active = id;
	save_store(f, &s);
	close_store(f);
	return 1;
}

BOOL ReadProcessorPwrScheme(unsigned int id, unsigned char *policy)
{
	struct store s;
	struct xp_scheme *x;
	if (policy == NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	if (!load_store(&s)) {
		errno = ERROR_ACCESS_DENIED;
		return 0;
	}
	x = find_xp(&s, id);
	if (x == NULL) {
		errno = ERROR_FILE_NOT_FOUND;
		return 0;
	}
	memcpy(policy, x->policy, POLICY_SIZE);
	return 1;
}

BOOL WriteProcessorPwrScheme(unsigned int id, const unsigned char *policy)
{
	struct store s;
	struct xp_scheme *x;
	FILE *f;
	if (policy == NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	f = open_store(&s, 1);
	if (f == NULL) {
		errno = ERROR_ACCESS_DENIED;
		return 0;
	}
	x = find_xp(&s, id);
	if (x == NULL) {
		close_store(f);
		errno = ERROR_FILE_NOT_FOUND;
		return 0;
	}
	memcpy(x->policy, policy, POLICY_SIZE);
	save_store(f, &s);
	close_store(f);
	return 1;
}

BOOL ReadGlobalPwrPolicy(unsigned char *policy)
{
	struct store s;
	if (policy == NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	if (!load_store(&s)) {
		errno = ERROR_ACCESS_DENIED;
		return 0;
	}
	memcpy(policy, s.global, GLOBAL_SIZE);
	return 1;
}

BOOL WriteGlobalPwrPolicy(const unsigned char *policy)
{
	struct store s;
	FILE *f;
	if (policy == NULL) {
		errno = ERROR_INVALID_PARAMETER;
		return 0;
	}
	f = open_store(&s, 1);
	if (f == NULL) {
		errno = ERROR_ACCESS_DENIED;
		return 0;
	}
	memcpy(s.global, policy, GLOBAL_SIZE);
	save_store(f, &s);
	close_store(f);
	return 1;
}
