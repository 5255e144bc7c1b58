/* Stand-in for Windows' advapi32.dll service control manager (SCM): the entry points the code calls
   to install, start, query, stop and delete services. Installed services are kept in a small store
   file, one line each (name, display name, type, start type, executable path, process id), shared
   by every process of the machine. StartService runs the service's registered executable under
   Mono's service host (mono-service.exe, as `mono-service --no-daemon` runs it; the script itself
   cannot pass a service name with spaces), detached from the caller; SERVICE_CONTROL_STOP
   sends it SIGTERM, which mono-service turns into the service's OnStop. A service is start-pending
   while its process lives but mono-service has not yet run OnStart and caught SIGTERM (the
   process's caught-signal mask in /proc), and running from then until the process ends. Errors are returned as Windows error codes in errno, which Mono reads as
   the last Win32 error of a [DllImport(SetLastError = true)] call. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define STORE_PATH "/dev/shm/nhc_scm"
#define MONO_SERVICE_EXE "/usr/lib/mono/4.5/mono-service.exe"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_NAME 123
#define ERROR_SERVICE_REQUEST_TIMEOUT 1053
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_CANNOT_ACCEPT_CTRL 1061
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_EXISTS 1073

#define SERVICE_CONTROL_STOP 1
#define SERVICE_CONTROL_INTERROGATE 4
#define SERVICE_STOPPED 1
#define SERVICE_START_PENDING 2
#define SERVICE_RUNNING 4
#define SERVICE_ACCEPT_STOP 1
#define SERVICE_WIN32_OWN_PROCESS 0x10

#define FIELD 1024

typedef struct {
	uint32_t dwServiceType;
	uint32_t dwCurrentState;
	uint32_t dwControlsAccepted;
	uint32_t dwWin32ExitCode;
	uint32_t dwServiceSpecificExitCode;
	uint32_t dwCheckPoint;
	uint32_t dwWaitHint;
} SERVICE_STATUS;

typedef struct {
	char name[FIELD];
	char display[FIELD];
	unsigned type, start;
	char path[FIELD];
	long pid;
} service;

typedef struct {
	int is_manager;
	char name[FIELD];
} handle;

/* ---- the store ---- */

static int lock_store(void)
{
	int fd = open(STORE_PATH, O_RDWR | O_CREAT, 0666);
	if (fd >= 0)
		flock(fd, LOCK_EX);
	return fd;
}

static void unlock_store(int fd)
{
	if (fd >= 0) {
		flock(fd, LOCK_UN);
		close(fd);
	}
}

/* Reads all services; returns their count (at most max). */
static int read_store(service *list, int max)
{
	FILE *f = fopen(STORE_PATH, "r");
	char line[5 * FIELD];
	int n = 0;
	if (f == NULL)
		return 0;
	while (n < max && fgets(line, sizeof(line), f) != NULL) {
		char *fields[6];
		char *p = line;
		int i;
		line[strcspn(line, "\n")] = 0;
		for (i = 0; i < 6; i++) {
			fields[i] = p;
			p = strchr(p, '\t');
			if (p == NULL)
				break;
			*p++ = 0;
		}
		if (i < 5)
			continue;
		memset(&list[n], 0, sizeof(service));
		snprintf(list[n].name, FIELD, "%s", fields[0]);
		snprintf(list[n].display, FIELD, "%s", fields[1]);
		list[n].type = (unsigned)strtoul(fields[2], NULL, 10);
		list[n].start = (unsigned)strtoul(fields[3], NULL, 10);
		snprintf(list[n].path, FIELD, "%s", fields[4]);
		list[n].pid = strtol(fields[5], NULL, 10);
		n++;
	}
	fclose(f);
	return n;
}

static void write_store(service *list, int n)
{
	char tmp[] = STORE_PATH ".new";
	FILE *f = fopen(tmp, "w");
	int i;
	if (f == NULL)
		return;
	for (i = 0; i < n; i++)
		fprintf(f, "%s\t%s\t%u\t%u\t%s\t%ld\n", list[i].name, list[i].display, list[i].type,
			list[i].start, list[i].path, list[i].pid);
	fclose(f);
	chmod(tmp, 0666);
	rename(tmp, STORE_PATH);
}

#define MAX_SERVICES 256
static service store[MAX_SERVICES];

static int find(service *list, int n, const char *name)
{
	int i;
	for (i = 0; i < n; i++)
		if (strcasecmp(list[i].name, name) == 0)
			return i;
	return -1;
}

/* A process that has ended (or is a zombie) no longer runs the service. */
static int alive(long pid)
{
	char path[64], state = 0;
	FILE *f;
	if (pid <= 0 || kill((pid_t)pid, 0) != 0)
		return 0;
	snprintf(path, sizeof(path), "/proc/%ld/stat", pid);
	f = fopen(path, "r");
	if (f != NULL) {
		if (fscanf(f, "%*d (%*[^)]) %c", &state) != 1)
			state = 0;
		fclose(f);
	}
	return state != 'Z' && state != 'X';
}

/* mono-service catches SIGTERM right after the service's OnStart has returned. */
static int started(long pid)
{
	char path[64], line[256];
	unsigned long long caught = 0;
	FILE *f;
	snprintf(path, sizeof(path), "/proc/%ld/status", pid);
	f = fopen(path, "r");
	if (f == NULL)
		return 0;
	while (fgets(line, sizeof(line), f) != NULL)
		if (strncmp(line, "SigCgt:", 7) == 0)
			caught = strtoull(line + 7, NULL, 16);
	fclose(f);
	return (caught >> (SIGTERM - 1)) & 1;
}

static uint32_t state_of(service *s)
{
	if (!alive(s->pid))
		return SERVICE_STOPPED;
	return started(s->pid) ? SERVICE_RUNNING : SERVICE_START_PENDING;
}

static void fill_status(service *s, SERVICE_STATUS *status)
{
	if (status == NULL)
		return;
	memset(status, 0, sizeof(*status));
	status->dwServiceType = s->type;
	status->dwCurrentState = state_of(s);
	status->dwControlsAccepted = status->dwCurrentState == SERVICE_RUNNING ? SERVICE_ACCEPT_STOP : 0;
}

/* ---- handles ---- */

static handle *new_handle(int is_manager, const char *name)
{
	handle *h = calloc(1, sizeof(handle));
	if (h == NULL)
		return NULL;
	h->is_manager = is_manager;
	if (name != NULL)
		snprintf(h->name, FIELD, "%s", name);
	return h;
}

void *OpenSCManager(const char *machine, const char *database, uint32_t access)
{
	return new_handle(1, NULL);
}

int CloseServiceHandle(void *h)
{
	if (h == NULL) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	free(h);
	return 1;
}

void *CreateService(void *manager, const char *name, const char *display, uint32_t access,
		    uint32_t type, uint32_t start, uint32_t error_control, const char *path,
		    const char *group, uint32_t *tag, const char *dependencies, const char *account,
		    const char *password)
{
	int fd, n;
	handle *h = NULL;
	if (manager == NULL || !((handle *)manager)->is_manager) {
		errno = ERROR_INVALID_HANDLE;
		return NULL;
	}
	if (name == NULL || name[0] == 0) {
		errno = ERROR_INVALID_NAME;
		return NULL;
	}
	if (path == NULL || path[0] == 0) {
		errno = ERROR_INVALID_PARAMETER;
		return NULL;
	}
	fd = lock_store();
	n = read_store(store, MAX_SERVICES);
	if (find(store, n, name) >= 0) {
		errno = ERROR_SERVICE_EXISTS;
	} else if (n < MAX_SERVICES) {
		memset(&store[n], 0, sizeof(service));
		snprintf(store[n].name, FIELD, "%s", name);
		snprintf(store[n].display, FIELD, "%s", display != NULL ? display : name);
		store[n].type = type;
		store[n].start = start;
		snprintf(store[n].path, FIELD, "%s", path);
		write_store(store, n + 1);
		h = new_handle(0, name);
	}
	unlock_store(fd);
	return h;
}

void *OpenService(void *manager, const char *name, uint32_t access)
{
	int fd, n, found;
	if (manager == NULL || !((handle *)manager)->is_manager) {
		errno = ERROR_INVALID_HANDLE;
		return NULL;
	}
	if (name == NULL || name[0] == 0) {
		errno = ERROR_SERVICE_DOES_NOT_EXIST;
		return NULL;
	}
	fd = lock_store();
	n = read_store(store, MAX_SERVICES);
	found = find(store, n, name);
	unlock_store(fd);
	if (found < 0) {
		errno = ERROR_SERVICE_DOES_NOT_EXIST;
		return NULL;
	}
	return new_handle(0, name);
}

/* Looks up the service of a handle in the locked store; sets errno when it is gone. */
static int lookup(void *h, int *count)
{
	int i;
	if (h == NULL || ((handle *)h)->is_manager) {
		errno = ERROR_INVALID_HANDLE;
		return -1;
	}
	*count = read_store(store, MAX_SERVICES);
	i = find(store, *count, ((handle *)h)->name);
	if (i < 0)
		errno = ERROR_SERVICE_DOES_NOT_EXIST;
	return i;
}

int QueryServiceStatus(void *h, SERVICE_STATUS *status)
{
	int fd = lock_store(), n, i = lookup(h, &n);
	if (i >= 0)
		fill_status(&store[i], status);
	unlock_store(fd);
	return i >= 0;
}

/* The registered path as a file name: quotes dropped, Windows separators turned round. */
static void exe_path(const char *registered, char *out)
{
	const char *p = registered;
	size_t len;
	char *c;
	if (*p == '"')
		p++;
	snprintf(out, FIELD, "%s", p);
	len = strcspn(out, "\"");
	out[len] = 0;
	for (c = out; *c; c++)
		if (*c == '\\')
			*c = '/';
}

/* Runs mono-service.exe on the executable in a grandchild that init adopts;
   returns the service process id. */
static long launch(service *s, const char *exe)
{
	char dir[FIELD], lock[FIELD], name_arg[FIELD + 3], dir_arg[FIELD + 3], lock_arg[FIELD + 3];
	char *slash, *c;
	int fds[2];
	long pid = -1;
	pid_t child;
	snprintf(dir, FIELD, "%s", exe);
	slash = strrchr(dir, '/');
	if (slash != NULL)
		*slash = 0;
	else
		snprintf(dir, FIELD, ".");
	snprintf(lock, FIELD, "/dev/shm/nhc_scm_%s.lock", s->name);
	for (c = lock + strlen("/dev/shm/nhc_scm_"); *c; c++)
		if (!((*c >= 'a' && *c <= 'z') || (*c >= 'A' && *c <= 'Z') || (*c >= '0' && *c <= '9') || *c == '.'))
			*c = '_';
	unlink(lock);
	snprintf(dir_arg, sizeof(dir_arg), "-d:%s", dir);
	snprintf(lock_arg, sizeof(lock_arg), "-l:%s", lock);
	snprintf(name_arg, sizeof(name_arg), "-n:%s", s->name);
	if (pipe(fds) != 0)
		return -1;
	child = fork();
	if (child == 0) {
		pid_t grandchild;
		close(fds[0]);
		setsid();
		grandchild = fork();
		if (grandchild == 0) {
			int null = open("/dev/null", O_RDWR);
			if (null >= 0) {
				dup2(null, 0);
				dup2(null, 1);
				dup2(null, 2);
			}
			if (chdir(dir) != 0) {
				/* mono-service's -d: reports it */
			}
			for (int fd = 3; fd < 1024; fd++)
				close(fd);
			execlp("mono", "mono", MONO_SERVICE_EXE, dir_arg, lock_arg, name_arg, exe, (char *)NULL);
			_exit(127);
		}
		pid = (long)grandchild;
		if (write(fds[1], &pid, sizeof(pid)) != sizeof(pid))
			_exit(1);
		_exit(0);
	}
	close(fds[1]);
	if (child > 0) {
		if (read(fds[0], &pid, sizeof(pid)) != sizeof(pid))
			pid = -1;
		waitpid(child, NULL, 0);
	}
	close(fds[0]);
	return pid;
}

int StartService(void *h, uint32_t argc, const char **argv)
{
	char exe[FIELD];
	int fd = lock_store(), n, i = lookup(h, &n), ok = 0;
	if (i >= 0) {
		exe_path(store[i].path, exe);
		if (alive(store[i].pid)) {
			errno = ERROR_SERVICE_ALREADY_RUNNING;
		} else if (access(exe, R_OK) != 0) {
			errno = ERROR_FILE_NOT_FOUND;
		} else {
			store[i].pid = launch(&store[i], exe);
			if (store[i].pid > 0) {
				write_store(store, n);
				ok = 1;
			} else {
				errno = ERROR_SERVICE_REQUEST_TIMEOUT;
			}
		}
	}
	unlock_store(fd);
	return ok;
}

int ControlService(void *h, uint32_t control, SERVICE_STATUS *status)
{
	int fd = lock_store(), n, i = lookup(h, &n), ok = 0, waited;
	if (i >= 0) {
		if (control == SERVICE_CONTROL_STOP || control == SERVICE_CONTROL_INTERROGATE) {
			if (!alive(store[i].pid)) {
				errno = ERROR_SERVICE_NOT_ACTIVE;
			} else {
				ok = 1;
				if (control == SERVICE_CONTROL_STOP) {
					/* A service still starting takes the stop once it runs. */
					for (waited = 0; waited < 200 && state_of(&store[i]) == SERVICE_START_PENDING; waited++)
						usleep(50000);
					kill((pid_t)store[i].pid, SIGTERM);
					/* mono-service runs OnStop and exits; Windows waits for the stop too. */
					for (waited = 0; waited < 200 && alive(store[i].pid); waited++)
						usleep(50000);
					if (!alive(store[i].pid)) {
						store[i].pid = 0;
						write_store(store, n);
					}
				}
			}
		} else {
			errno = ERROR_SERVICE_CANNOT_ACCEPT_CTRL;
		}
		fill_status(&store[i], status);
	}
	unlock_store(fd);
	return ok;
}

int DeleteService(void *h)
{
	int fd = lock_store(), n, i = lookup(h, &n);
	if (i >= 0) {
		memmove(&store[i], &store[i + 1], (size_t)(n - i - 1) * sizeof(service));
		write_store(store, n - 1);
	}
	unlock_store(fd);
	return i >= 0;
}
