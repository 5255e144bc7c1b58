/* Stand-in for Windows' kernel32.dll (all of it but CreateFile and DeviceIoControl, which device.c
   writes): named semaphores, mutexes and file mappings shared between processes (POSIX shared
   memory, so garvetra and nhcservice see the same objects), waits, memory status from
   /proc/meminfo, CPU times from /proc/stat, power status, affinity with sched_setaffinity,
   VirtualAlloc (below 2 GB, as in the 32-bit process the code was written for), LocalFree, and the
   SMBIOS firmware table from /sys/firmware/dmi/tables when readable.
   Handles made here are 0x7A000000 + slot; CloseHandle of any other handle returns TRUE.
   A named object lives while some process holds a handle or view of it: each object's header
   counts them per process, and the counts of processes that ended without closing them (killed)
   are dropped when the object is next opened or created, as Windows closes a process's handles.
   Strings: the plain and A names take UTF-8, the W names UTF-16. Handle and size parameters are
   32-bit, as the C# declarations pass them. Errors are left in errno, which Mono reads for
   SetLastError = true, as Windows' error codes. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <sched.h>
#include <semaphore.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <dirent.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_NAME 123
#define ERROR_ALREADY_EXISTS 183
#define ERROR_TOO_MANY_POSTS 298
#define ERROR_NOT_OWNER 288
#define ERROR_NOT_FOUND 1168

#define WAIT_OBJECT_0 0u
#define WAIT_ABANDONED 0x80u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

#define HANDLE_BASE 0x7A000000
#define MAX_HANDLES 1024
#define MAX_VIEWS 256
#define HEADER 4096 /* the shared header in front of every object's data */
#define MAGIC 0x4E484331u
#define HOLDERS 128

typedef int BOOL;

enum kind { FREE_SLOT, SEMAPHORE, MUTEX, MAPPING };

/* The shared part of an object, at the start of its POSIX shared memory. */
struct shared {
	volatile uint32_t magic;
	volatile int32_t refs; /* handles and views of all processes */
	uint32_t kind;
	int32_t max_count;
	uint64_t size;
	sem_t sem;
	pthread_mutex_t mutex;
	volatile int32_t lock; /* guards refs and holders: the pid of the process that holds it, else 0 */
	struct {
		int32_t pid, count; /* a process and its handles and views */
		uint64_t start; /* its start time, which tells it from a later process with the same pid */
	} holders[HOLDERS];
};

struct handle {
	enum kind kind;
	int fd;
	char name[256]; /* shm name, empty when unnamed */
	struct shared *sh;
};

struct view {
	void *base;
	size_t length;
	struct shared *sh;
	char name[256];
};

static struct handle handles[MAX_HANDLES];
static struct view views[MAX_VIEWS];
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned anon_counter;

static void set_error(int code)
{
	errno = code;
}

unsigned int GetLastError(void)
{
	return (unsigned int)errno;
}

void SetLastError(unsigned int code)
{
	errno = (int)code;
}

/* UTF-16 to UTF-8 */
static void from_wide(const uint16_t *w, char *out, size_t size)
{
	size_t o = 0;
	if (w == NULL) {
		out[0] = 0;
		return;
	}
	for (; *w && o + 4 < size; w++) {
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00);
			w++;
		}
		if (c < 0x80)
			out[o++] = (char)c;
		else if (c < 0x800) {
			out[o++] = (char)(0xC0 | (c >> 6));
			out[o++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			out[o++] = (char)(0xE0 | (c >> 12));
			out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[o++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[o++] = (char)(0xF0 | (c >> 18));
			out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
			out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[o++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[o] = 0;
}

/* The shm name of a Windows object name; one namespace for all kinds, as on Windows. A name
   without characters is no name. */
static int shm_name(const char *name, char *out, size_t size)
{
	size_t o;
	if (name == NULL || name[0] == 0)
		return 0;
	o = (size_t)snprintf(out, size, "/nhc-obj-");
	for (; *name && o + 1 < size && o < 200; name++)
		out[o++] = (*name == '/') ? '|' : *name;
	out[o] = 0;
	return 1;
}

static int new_slot(void)
{
	int i;
	for (i = 0; i < MAX_HANDLES; i++)
		if (handles[i].kind == FREE_SLOT)
			return i;
	return -1;
}

static struct handle *lookup(unsigned int h, enum kind kind)
{
	unsigned int i = h - HANDLE_BASE;
	if (h < HANDLE_BASE || i >= MAX_HANDLES || handles[i].kind == FREE_SLOT)
		return NULL;
	if (kind != FREE_SLOT && handles[i].kind != kind)
		return NULL;
	return &handles[i];
}

/* A lock that a process killed while holding it leaves to the others. */
static void lock_header(struct shared *sh)
{
	int32_t holder;
	while ((holder = __sync_val_compare_and_swap(&sh->lock, 0, (int32_t)getpid())) != 0) {
		if (kill(holder, 0) != 0 && errno == ESRCH)
			__sync_bool_compare_and_swap(&sh->lock, holder, 0);
		else
			usleep(100);
	}
}

static void unlock_header(struct shared *sh)
{
	__sync_lock_release(&sh->lock);
}

/* Whether process pid runs; its start time (field 22 of /proc/pid/stat) in *start. */
static int process_start(int pid, uint64_t *start)
{
	char path[64], buf[1024], *p;
	FILE *f;
	size_t n;
	int i;
	snprintf(path, sizeof(path), "/proc/%d/stat", pid);
	f = fopen(path, "r");
	if (f == NULL)
		return 0;
	n = fread(buf, 1, sizeof(buf) - 1, f);
	fclose(f);
	buf[n] = 0;
	p = strrchr(buf, ')');
	if (p == NULL || p[1] != ' ' || p[2] == 'Z' || p[2] == 'X')
		return 0;
	for (i = 0; i < 20 && p != NULL; i++)
		p = strchr(p + 1, ' ');
	*start = p ? strtoull(p + 1, NULL, 10) : 0;
	return 1;
}

/* Adds delta (1 or -1) to this process's handles and views of the object (header locked).
   Returns the references of all processes. */
static int32_t count_ref(struct shared *sh, int delta)
{
	static uint64_t own_start;
	int pid = (int)getpid(), i, free_entry = -1;
	for (i = 0; i < HOLDERS && sh->holders[i].pid != pid; i++)
		if (free_entry < 0 && sh->holders[i].count == 0)
			free_entry = i;
	if (i == HOLDERS && delta > 0 && free_entry >= 0) {
		if (own_start == 0)
			process_start(pid, &own_start);
		i = free_entry;
		sh->holders[i].pid = pid;
		sh->holders[i].start = own_start;
	}
	if (i < HOLDERS && (sh->holders[i].count += delta) <= 0) {
		sh->holders[i].count = 0;
		sh->holders[i].pid = 0;
	}
	return sh->refs += delta;
}

/* Drops the references of processes that ended without closing them (header locked). Returns
   the references left. */
static int32_t drop_dead(struct shared *sh)
{
	uint64_t start;
	int i;
	for (i = 0; i < HOLDERS; i++)
		if (sh->holders[i].count > 0 && (!process_start(sh->holders[i].pid, &start) || start != sh->holders[i].start)) {
			sh->refs -= sh->holders[i].count;
			sh->holders[i].count = 0;
			sh->holders[i].pid = 0;
		}
	return sh->refs;
}

static void drop_ref(struct shared *sh, size_t length, const char *name)
{
	lock_header(sh);
	if (count_ref(sh, -1) == 0 && name[0])
		shm_unlink(name);
	unlock_header(sh);
	munmap(sh, length);
}

/* Opens (create = 0), creates or opens (create = 1) the object. Returns the handle, 0 on failure;
   *existed tells whether it was there already. */
static unsigned int open_object(enum kind kind, const char *name, int create, uint64_t size,
	void (*init)(struct shared *, void *), void *arg, int *existed)
{
	char shm[256];
	int named = shm_name(name, shm, sizeof(shm));
	int fd = -1, slot, created = 0, attempts = 0, removed;
	struct shared *sh;
	struct stat st;
	size_t length = HEADER;

again:
	*existed = 0;
	if (!named && !create) {
		set_error(name == NULL ? ERROR_INVALID_PARAMETER : ERROR_INVALID_NAME);
		return 0;
	}
	if (!named) {
		char anon[64];
		snprintf(anon, sizeof(anon), "/nhc-anon-%d-%u", (int)getpid(), __sync_add_and_fetch(&anon_counter, 1));
		fd = shm_open(anon, O_RDWR | O_CREAT | O_EXCL, 0600);
		if (fd >= 0)
			shm_unlink(anon);
		created = 1;
		shm[0] = 0;
	} else {
		if (create) {
			fd = shm_open(shm, O_RDWR | O_CREAT | O_EXCL, 0666);
			if (fd >= 0)
				created = 1;
		}
		if (fd < 0) {
			fd = shm_open(shm, O_RDWR, 0666);
			if (fd < 0) {
				if (create && ++attempts < 100) /* its last handle closed meanwhile */
					goto again;
				set_error(ERROR_FILE_NOT_FOUND);
				return 0;
			}
		}
	}
	if (fd < 0) {
		set_error(ERROR_NOT_ENOUGH_MEMORY);
		return 0;
	}
	if (created) {
		if (kind == MAPPING)
			length = HEADER + (size_t)size;
		if (ftruncate(fd, (off_t)length) != 0) {
			close(fd);
			if (named)
				shm_unlink(shm);
			set_error(ERROR_NOT_ENOUGH_MEMORY);
			return 0;
		}
	} else {
		/* Waits for the creator to size and fill the header. */
		int tries;
		for (tries = 0; tries < 1000; tries++) {
			if (fstat(fd, &st) == 0 && st.st_size >= HEADER)
				break;
			usleep(1000);
		}
		if (tries == 1000) { /* its creator ended before sizing it */
			shm_unlink(shm);
			goto gone;
		}
	}
	sh = mmap(NULL, HEADER, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
	if (sh == MAP_FAILED) {
		close(fd);
		set_error(ERROR_NOT_ENOUGH_MEMORY);
		return 0;
	}
	if (created) {
		memset(sh, 0, sizeof(*sh));
		sh->kind = kind;
		sh->size = size;
		count_ref(sh, 1);
		if (init)
			init(sh, arg);
		__sync_synchronize();
		sh->magic = MAGIC;
	} else {
		int tries;
		for (tries = 0; tries < 1000 && sh->magic != MAGIC; tries++)
			usleep(1000);
		if (sh->magic != MAGIC) { /* its creator ended before filling it */
			munmap(sh, HEADER);
			shm_unlink(shm);
			goto gone;
		}
		lock_header(sh);
		removed = fstat(fd, &st) == 0 && st.st_nlink == 0;
		if (removed || drop_dead(sh) == 0) {
			/* Its last handle closed meanwhile, or only ended processes held it. */
			if (!removed)
				shm_unlink(shm);
			unlock_header(sh);
			munmap(sh, HEADER);
			goto gone;
		}
		if (sh->kind != (uint32_t)kind) {
			unlock_header(sh);
			munmap(sh, HEADER);
			close(fd);
			set_error(ERROR_INVALID_HANDLE);
			return 0;
		}
		count_ref(sh, 1);
		unlock_header(sh);
		*existed = 1;
	}
	pthread_mutex_lock(&table_lock);
	slot = new_slot();
	if (slot < 0) {
		pthread_mutex_unlock(&table_lock);
		drop_ref(sh, HEADER, shm);
		close(fd);
		set_error(ERROR_NOT_ENOUGH_MEMORY);
		return 0;
	}
	handles[slot].kind = kind;
	handles[slot].fd = fd;
	handles[slot].sh = sh;
	snprintf(handles[slot].name, sizeof(handles[slot].name), "%s", shm);
	pthread_mutex_unlock(&table_lock);
	set_error(*existed ? ERROR_ALREADY_EXISTS : 0);
	return HANDLE_BASE + (unsigned int)slot;

gone:
	/* The object is gone, as on Windows: made anew, or not found. */
	close(fd);
	if (create && ++attempts < 100)
		goto again;
	set_error(ERROR_FILE_NOT_FOUND);
	return 0;
}

/* Semaphores */

struct sem_init_args {
	int initial, max;
};

static void init_semaphore(struct shared *sh, void *arg)
{
	struct sem_init_args *a = arg;
	sem_init(&sh->sem, 1, (unsigned int)a->initial);
	sh->max_count = a->max;
}

static unsigned int create_semaphore(int initial, int max, const char *name)
{
	struct sem_init_args a;
	int existed;
	if (max <= 0 || initial < 0 || initial > max) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	a.initial = initial;
	a.max = max;
	return open_object(SEMAPHORE, name, 1, 0, init_semaphore, &a, &existed);
}

unsigned int CreateSemaphoreA(void *attributes, int initial, int max, const char *name)
{
	return create_semaphore(initial, max, name);
}

unsigned int CreateSemaphore(void *attributes, int initial, int max, const char *name)
{
	return create_semaphore(initial, max, name);
}

unsigned int CreateSemaphoreW(void *attributes, int initial, int max, const uint16_t *name)
{
	char n[256];
	from_wide(name, n, sizeof(n));
	return create_semaphore(initial, max, name ? n : NULL);
}

static unsigned int open_existing(enum kind kind, const char *name)
{
	int existed;
	return open_object(kind, name, 0, 0, NULL, NULL, &existed);
}

unsigned int OpenSemaphoreA(unsigned int access, BOOL inherit, const char *name)
{
	return open_existing(SEMAPHORE, name);
}

unsigned int OpenSemaphore(unsigned int access, BOOL inherit, const char *name)
{
	return open_existing(SEMAPHORE, name);
}

unsigned int OpenSemaphoreW(unsigned int access, BOOL inherit, const uint16_t *name)
{
	char n[256];
	from_wide(name, n, sizeof(n));
	return open_existing(SEMAPHORE, name ? n : NULL);
}

BOOL ReleaseSemaphore(unsigned int h, int count, int *previous)
{
	struct handle *hd = lookup(h, SEMAPHORE);
	int value = 0, i;
	if (hd == NULL) {
		set_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	if (count <= 0) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	sem_getvalue(&hd->sh->sem, &value);
	if (value + count > hd->sh->max_count) {
		set_error(ERROR_TOO_MANY_POSTS);
		return 0;
	}
	if (previous)
		*previous = value;
	for (i = 0; i < count; i++)
		sem_post(&hd->sh->sem);
	set_error(0);
	return 1;
}

/* Mutexes: robust and recursive, so a dead owner's mutex is handed on as abandoned. */

static void init_mutex(struct shared *sh, void *arg)
{
	pthread_mutexattr_t attr;
	pthread_mutexattr_init(&attr);
	pthread_mutexattr_setpshared(&attr, PTHREAD_PROCESS_SHARED);
	pthread_mutexattr_setrobust(&attr, PTHREAD_MUTEX_ROBUST);
	pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(&sh->mutex, &attr);
	pthread_mutexattr_destroy(&attr);
	if (*(BOOL *)arg)
		pthread_mutex_lock(&sh->mutex);
}

static unsigned int create_mutex(BOOL owner, const char *name)
{
	int existed;
	/* Ownership goes to the caller only when it makes the mutex, as on Windows. */
	return open_object(MUTEX, name, 1, 0, init_mutex, &owner, &existed);
}

unsigned int CreateMutexA(void *attributes, BOOL owner, const char *name)
{
	return create_mutex(owner, name);
}

unsigned int CreateMutex(void *attributes, BOOL owner, const char *name)
{
	return create_mutex(owner, name);
}

unsigned int CreateMutexW(void *attributes, BOOL owner, const uint16_t *name)
{
	char n[256];
	from_wide(name, n, sizeof(n));
	return create_mutex(owner, name ? n : NULL);
}

unsigned int OpenMutexA(unsigned int access, BOOL inherit, const char *name)
{
	return open_existing(MUTEX, name);
}

unsigned int OpenMutex(unsigned int access, BOOL inherit, const char *name)
{
	return open_existing(MUTEX, name);
}

unsigned int OpenMutexW(unsigned int access, BOOL inherit, const uint16_t *name)
{
	char n[256];
	from_wide(name, n, sizeof(n));
	return open_existing(MUTEX, name ? n : NULL);
}

BOOL ReleaseMutex(unsigned int h)
{
	struct handle *hd = lookup(h, MUTEX);
	if (hd == NULL) {
		set_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	if (pthread_mutex_unlock(&hd->sh->mutex) != 0) {
		set_error(ERROR_NOT_OWNER);
		return 0;
	}
	set_error(0);
	return 1;
}

/* Waits */

static struct timespec deadline(unsigned int ms)
{
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	ts.tv_sec += ms / 1000;
	ts.tv_nsec += (long)(ms % 1000) * 1000000L;
	if (ts.tv_nsec >= 1000000000L) {
		ts.tv_sec++;
		ts.tv_nsec -= 1000000000L;
	}
	return ts;
}

unsigned int WaitForSingleObject(unsigned int h, unsigned int ms)
{
	struct handle *hd = lookup(h, FREE_SLOT);
	int r;
	if (hd == NULL || hd->kind == MAPPING) {
		set_error(ERROR_INVALID_HANDLE);
		return WAIT_FAILED;
	}
	if (hd->kind == SEMAPHORE) {
		if (ms == INFINITE) {
			while ((r = sem_wait(&hd->sh->sem)) != 0 && errno == EINTR)
				;
		} else if (ms == 0) {
			r = sem_trywait(&hd->sh->sem);
		} else {
			struct timespec ts = deadline(ms);
			while ((r = sem_timedwait(&hd->sh->sem, &ts)) != 0 && errno == EINTR)
				;
		}
		if (r == 0)
			return WAIT_OBJECT_0;
		if (errno == EAGAIN || errno == ETIMEDOUT)
			return WAIT_TIMEOUT;
		set_error(ERROR_INVALID_HANDLE);
		return WAIT_FAILED;
	}
	if (ms == INFINITE)
		r = pthread_mutex_lock(&hd->sh->mutex);
	else if (ms == 0)
		r = pthread_mutex_trylock(&hd->sh->mutex);
	else {
		struct timespec ts = deadline(ms);
		r = pthread_mutex_timedlock(&hd->sh->mutex, &ts);
	}
	if (r == 0)
		return WAIT_OBJECT_0;
	if (r == EOWNERDEAD) {
		pthread_mutex_consistent(&hd->sh->mutex);
		return WAIT_ABANDONED;
	}
	if (r == EBUSY || r == ETIMEDOUT)
		return WAIT_TIMEOUT;
	set_error(ERROR_INVALID_HANDLE);
	return WAIT_FAILED;
}

/* File mappings (backed by the paging file only: hFile must be INVALID_HANDLE_VALUE) */

static unsigned int create_mapping(unsigned int file, unsigned int size_high, unsigned int size_low, const char *name)
{
	uint64_t size = ((uint64_t)size_high << 32) | size_low;
	int existed;
	if (file != 0xFFFFFFFFu || size == 0) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	return open_object(MAPPING, name, 1, size, NULL, NULL, &existed);
}

unsigned int CreateFileMappingA(unsigned int file, void *attributes, unsigned int protect, unsigned int size_high, unsigned int size_low, const char *name)
{
	return create_mapping(file, size_high, size_low, name);
}

unsigned int CreateFileMapping(unsigned int file, void *attributes, unsigned int protect, unsigned int size_high, unsigned int size_low, const char *name)
{
	return create_mapping(file, size_high, size_low, name);
}

unsigned int CreateFileMappingW(unsigned int file, void *attributes, unsigned int protect, unsigned int size_high, unsigned int size_low, const uint16_t *name)
{
	char n[256];
	from_wide(name, n, sizeof(n));
	return create_mapping(file, size_high, size_low, name ? n : NULL);
}

unsigned int OpenFileMappingA(unsigned int access, BOOL inherit, const char *name)
{
	return open_existing(MAPPING, name);
}

unsigned int OpenFileMapping(unsigned int access, BOOL inherit, const char *name)
{
	return open_existing(MAPPING, name);
}

unsigned int OpenFileMappingW(unsigned int access, BOOL inherit, const uint16_t *name)
{
	char n[256];
	from_wide(name, n, sizeof(n));
	return open_existing(MAPPING, name ? n : NULL);
}

/* Maps length bytes (a multiple of the page size) below 2 GB when there is room there, so that
   the code's 32-bit address arithmetic holds. */
static void *map_low(size_t length, int fd)
{
	static uintptr_t next = 0x10000000;
	uintptr_t hint;
	int flags = fd < 0 ? MAP_PRIVATE | MAP_ANONYMOUS : MAP_SHARED;
	void *p;
	for (hint = next; hint + length < 0x7FFF0000u; hint += 0x10000) {
		p = mmap((void *)hint, length, PROT_READ | PROT_WRITE, flags | MAP_FIXED_NOREPLACE, fd, 0);
		if (p == MAP_FAILED)
			continue;
		if (p != (void *)hint) { /* a kernel without MAP_FIXED_NOREPLACE */
			munmap(p, length);
			continue;
		}
		next = hint + ((length + 0xFFFF) & ~(uintptr_t)0xFFFF);
		return p;
	}
	p = mmap(NULL, length, PROT_READ | PROT_WRITE, flags, fd, 0);
	return p == MAP_FAILED ? NULL : p;
}

void *MapViewOfFile(unsigned int h, unsigned int access, unsigned int offset_high, unsigned int offset_low, unsigned int bytes)
{
	struct handle *hd = lookup(h, MAPPING);
	uint64_t offset = ((uint64_t)offset_high << 32) | offset_low;
	size_t length;
	char *base;
	int i;
	if (hd == NULL) {
		set_error(ERROR_INVALID_HANDLE);
		return NULL;
	}
	if (offset % 65536 != 0 || offset >= hd->sh->size || (bytes != 0 && offset + bytes > hd->sh->size)) {
		set_error(ERROR_INVALID_PARAMETER);
		return NULL;
	}
	length = HEADER + (size_t)hd->sh->size;
	pthread_mutex_lock(&table_lock);
	for (i = 0; i < MAX_VIEWS && views[i].base != NULL; i++)
		;
	if (i == MAX_VIEWS || (base = map_low((length + 4095) & ~(size_t)4095, hd->fd)) == NULL) {
		pthread_mutex_unlock(&table_lock);
		set_error(ERROR_NOT_ENOUGH_MEMORY);
		return NULL;
	}
	views[i].base = base;
	views[i].length = (length + 4095) & ~(size_t)4095;
	views[i].sh = (struct shared *)base; /* the view maps the header too, so it outlives the handle */
	snprintf(views[i].name, sizeof(views[i].name), "%s", hd->name);
	lock_header(hd->sh);
	count_ref(hd->sh, 1);
	unlock_header(hd->sh);
	pthread_mutex_unlock(&table_lock);
	set_error(0);
	return base + HEADER + offset;
}

BOOL UnmapViewOfFile(void *address)
{
	int i;
	pthread_mutex_lock(&table_lock);
	for (i = 0; i < MAX_VIEWS; i++) {
		if (views[i].base != NULL && (char *)address >= (char *)views[i].base + HEADER
			&& (char *)address < (char *)views[i].base + views[i].length) {
			struct view v = views[i];
			views[i].base = NULL;
			pthread_mutex_unlock(&table_lock);
			drop_ref(v.sh, v.length, v.name);
			set_error(0);
			return 1;
		}
	}
	pthread_mutex_unlock(&table_lock);
	set_error(ERROR_INVALID_PARAMETER);
	return 0;
}

BOOL CloseHandle(int h)
{
	struct handle *hd;
	struct handle copy;
	pthread_mutex_lock(&table_lock);
	hd = lookup((unsigned int)h, FREE_SLOT);
	if (hd == NULL) {
		/* Not made here (the device's handles): nothing of ours to close. */
		pthread_mutex_unlock(&table_lock);
		return 1;
	}
	copy = *hd;
	hd->kind = FREE_SLOT;
	pthread_mutex_unlock(&table_lock);
	drop_ref(copy.sh, HEADER, copy.name);
	close(copy.fd);
	set_error(0);
	return 1;
}

/* Windows closes a process's handles when it ends. */
__attribute__((destructor)) static void close_all(void)
{
	int i;
	for (i = 0; i < MAX_VIEWS; i++)
		if (views[i].base != NULL)
			UnmapViewOfFile((char *)views[i].base + HEADER);
	for (i = 0; i < MAX_HANDLES; i++)
		if (handles[i].kind != FREE_SLOT)
			CloseHandle(HANDLE_BASE + i);
}

/* Memory */

void *VirtualAlloc(void *address, size_t size, unsigned int type, unsigned int protect)
{
	void *p;
	if (address != NULL || size == 0 || (type & 0x1000) == 0) {
		set_error(ERROR_INVALID_PARAMETER);
		return NULL;
	}
	p = map_low((size + 4095) & ~(size_t)4095, -1);
	if (p == NULL)
		set_error(ERROR_NOT_ENOUGH_MEMORY);
	return p;
}

BOOL VirtualFree(void *address, size_t size, unsigned int type)
{
	/* MEM_RELEASE takes size 0; the mapping's length is found from /proc/self/maps. */
	FILE *f;
	char line[512];
	if (address == NULL || type != 0x8000 || size != 0) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	f = fopen("/proc/self/maps", "r");
	if (f == NULL)
		return 0;
	while (fgets(line, sizeof(line), f)) {
		unsigned long start, end;
		if (sscanf(line, "%lx-%lx", &start, &end) == 2 && start == (unsigned long)address) {
			fclose(f);
			return munmap(address, end - start) == 0;
		}
	}
	fclose(f);
	set_error(ERROR_INVALID_PARAMETER);
	return 0;
}

void RtlZeroMemory(void *destination, size_t length)
{
	memset(destination, 0, length);
}

/* Memory from LocalAlloc and the buffers powrprof hands out, which the caller frees here. */
void *LocalAlloc(unsigned int flags, size_t bytes)
{
	return (flags & 0x40) ? calloc(1, bytes ? bytes : 1) : malloc(bytes ? bytes : 1);
}

void *LocalFree(void *memory)
{
	free(memory);
	return NULL;
}

static int meminfo(const char *key, uint64_t *value)
{
	FILE *f = fopen("/proc/meminfo", "r");
	char line[256];
	size_t n = strlen(key);
	int found = 0;
	if (f == NULL)
		return 0;
	while (fgets(line, sizeof(line), f)) {
		if (strncmp(line, key, n) == 0 && line[n] == ':') {
			*value = strtoull(line + n + 1, NULL, 10) * 1024;
			found = 1;
			break;
		}
	}
	fclose(f);
	return found;
}

struct memory_status_ex {
	uint32_t length;
	uint32_t memory_load;
	uint64_t total_phys, avail_phys, total_page_file, avail_page_file, total_virtual, avail_virtual, avail_extended_virtual;
};

static int fill_memory_status(struct memory_status_ex *m)
{
	uint64_t total = 0, avail = 0, swap_total = 0, swap_free = 0, vm = 0;
	FILE *f;
	char line[256];
	if (!meminfo("MemTotal", &total))
		return 0;
	if (!meminfo("MemAvailable", &avail))
		meminfo("MemFree", &avail);
	meminfo("SwapTotal", &swap_total);
	meminfo("SwapFree", &swap_free);
	f = fopen("/proc/self/status", "r");
	if (f != NULL) {
		while (fgets(line, sizeof(line), f))
			if (strncmp(line, "VmSize:", 7) == 0)
				vm = strtoull(line + 7, NULL, 10) * 1024;
		fclose(f);
	}
	m->memory_load = total ? (uint32_t)((total - avail) * 100 / total) : 0;
	m->total_phys = total;
	m->avail_phys = avail;
	m->total_page_file = total + swap_total;
	m->avail_page_file = avail + swap_free;
	m->total_virtual = 0x7FFFFFFE0000ull; /* the user address space of a 64-bit process, as Mono runs here */
	m->avail_virtual = vm < m->total_virtual ? m->total_virtual - vm : 0;
	m->avail_extended_virtual = 0;
	return 1;
}

BOOL GlobalMemoryStatusEx(struct memory_status_ex *m)
{
	if (m == NULL || m->length != sizeof(*m)) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	if (!fill_memory_status(m)) {
		set_error(ERROR_NOT_FOUND);
		return 0;
	}
	return 1;
}

/* MEMORYSTATUS: SIZE_T fields, 4 bytes each in the 32-bit layout (length 32) that a C# uint
   declaration gives, 8 bytes each in the 64-bit one (length 56). Values above 4 GB are clipped
   to 4 GB - 1 in the 32-bit layout, as Windows does. */
void GlobalMemoryStatus(uint32_t *m)
{
	struct memory_status_ex x;
	uint64_t v[6];
	int i;
	if (m == NULL || !fill_memory_status(&x))
		return;
	v[0] = x.total_phys;
	v[1] = x.avail_phys;
	v[2] = x.total_page_file;
	v[3] = x.avail_page_file;
	v[4] = x.total_virtual;
	v[5] = x.avail_virtual;
	m[1] = x.memory_load;
	if (m[0] == 56) {
		uint64_t *w = (uint64_t *)(m + 2);
		for (i = 0; i < 6; i++)
			w[i] = v[i];
	} else {
		m[0] = 32;
		for (i = 0; i < 6; i++)
			m[2 + i] = v[i] > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t)v[i];
	}
}

/* CPU times, in 100 ns units. Kernel time includes idle time, as on Windows. */
int nhc_cpu_times(int cpu, uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
	FILE *f = fopen("/proc/stat", "r");
	char line[512], want[32];
	unsigned long long u, n, s, i, w, irq, sirq, st;
	long hz = sysconf(_SC_CLK_TCK);
	uint64_t unit = hz > 0 ? 10000000ull / (uint64_t)hz : 100000ull;
	int found = 0;
	if (f == NULL)
		return 0;
	if (cpu < 0)
		snprintf(want, sizeof(want), "cpu ");
	else
		snprintf(want, sizeof(want), "cpu%d ", cpu);
	while (fgets(line, sizeof(line), f)) {
		if (strncmp(line, want, strlen(want)) != 0)
			continue;
		u = n = s = i = w = irq = sirq = st = 0;
		if (sscanf(line + strlen(want), "%llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &sirq, &st) >= 4) {
			*idle = (i + w) * unit;
			*kernel = (s + irq + sirq + i + w) * unit;
			*user = (u + n) * unit;
			found = 1;
		}
		break;
	}
	fclose(f);
	return found;
}

BOOL GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
	uint64_t a, b, c;
	if (!nhc_cpu_times(-1, &a, &b, &c)) {
		set_error(ERROR_NOT_FOUND);
		return 0;
	}
	if (idle)
		*idle = a;
	if (kernel)
		*kernel = b;
	if (user)
		*user = c;
	return 1;
}

/* Power status: the simulated notebook's battery when the device stand-in in this library
   provides nhc_power_status, otherwise Linux's power supplies. */
struct system_power_status {
	uint8_t ac_line_status, battery_flag, battery_life_percent, system_status_flag;
	int32_t battery_life_time, battery_full_life_time;
};

__attribute__((weak)) int nhc_power_status(struct system_power_status *s);

static int read_sys(const char *dir, const char *file, char *out, size_t size)
{
	char path[512];
	FILE *f;
	size_t n;
	snprintf(path, sizeof(path), "/sys/class/power_supply/%s/%s", dir, file);
	f = fopen(path, "r");
	if (f == NULL)
		return 0;
	n = fread(out, 1, size - 1, f);
	fclose(f);
	out[n] = 0;
	while (n > 0 && (out[n - 1] == '\n' || out[n - 1] == ' '))
		out[--n] = 0;
	return 1;
}

BOOL GetSystemPowerStatus(struct system_power_status *s)
{
	DIR *d;
	struct dirent *e;
	char buf[64];
	int have_mains = 0, online = 0, batteries = 0, charging = 0, percent_sum = 0;
	long long energy = 0, power = 0;
	if (s == NULL) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	if (nhc_power_status != NULL && nhc_power_status(s))
		return 1;
	s->ac_line_status = 255;
	s->battery_flag = 255;
	s->battery_life_percent = 255;
	s->system_status_flag = 0;
	s->battery_life_time = -1;
	s->battery_full_life_time = -1;
	d = opendir("/sys/class/power_supply");
	if (d == NULL)
		return 1;
	while ((e = readdir(d)) != NULL) {
		if (e->d_name[0] == '.' || !read_sys(e->d_name, "type", buf, sizeof(buf)))
			continue;
		if (strcmp(buf, "Mains") == 0 || strcmp(buf, "USB") == 0) {
			have_mains = 1;
			if (read_sys(e->d_name, "online", buf, sizeof(buf)) && atoi(buf) == 1)
				online = 1;
		} else if (strcmp(buf, "Battery") == 0) {
			if (read_sys(e->d_name, "present", buf, sizeof(buf)) && atoi(buf) == 0)
				continue;
			batteries++;
			if (read_sys(e->d_name, "capacity", buf, sizeof(buf)))
				percent_sum += atoi(buf);
			if (read_sys(e->d_name, "status", buf, sizeof(buf)) && strcmp(buf, "Charging") == 0)
				charging = 1;
			if (read_sys(e->d_name, "energy_now", buf, sizeof(buf)) || read_sys(e->d_name, "charge_now", buf, sizeof(buf)))
				energy += atoll(buf);
			if (read_sys(e->d_name, "power_now", buf, sizeof(buf)) || read_sys(e->d_name, "current_now", buf, sizeof(buf)))
				power += atoll(buf);
		}
	}
	closedir(d);
	if (have_mains)
		s->ac_line_status = online ? 1 : 0;
	if (batteries == 0) {
		s->battery_flag = 128;
		return 1;
	}
	s->battery_life_percent = (uint8_t)(percent_sum / batteries);
	s->battery_flag = s->battery_life_percent > 66 ? 1 : (s->battery_life_percent < 5 ? 4 : (s->battery_life_percent < 33 ? 2 : 0));
	if (charging)
		s->battery_flag |= 8;
	if (have_mains && !online && power > 0)
		s->battery_life_time = (int32_t)(energy * 3600 / power);
	return 1;
}

/* Affinity: the pseudo handles of the current process (-1) and thread (-2). */

uintptr_t GetCurrentProcess(void)
{
	return (uintptr_t)-1;
}

uintptr_t GetCurrentThread(void)
{
	return (uintptr_t)-2;
}

static uint64_t mask_of(cpu_set_t *set)
{
	uint64_t m = 0;
	int i;
	for (i = 0; i < 64; i++)
		if (CPU_ISSET(i, set))
			m |= 1ull << i;
	return m;
}

static void set_of(uint64_t m, cpu_set_t *set)
{
	int i;
	CPU_ZERO(set);
	for (i = 0; i < 64; i++)
		if (m & (1ull << i))
			CPU_SET(i, set);
}

static uint64_t system_mask(void)
{
	long n = sysconf(_SC_NPROCESSORS_CONF);
	return n >= 64 ? ~0ull : ((1ull << n) - 1);
}

/* Thread affinity: the calling thread's (0 to sched_setaffinity). Returns the previous mask. */
uintptr_t SetThreadAffinityMask(uintptr_t thread, uintptr_t mask)
{
	cpu_set_t set;
	uint64_t previous;
	if (thread != (uintptr_t)-2 || mask == 0 || (mask & ~system_mask()) != 0) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	if (sched_getaffinity(0, sizeof(set), &set) != 0)
		return 0;
	previous = mask_of(&set);
	set_of(mask, &set);
	if (sched_setaffinity(0, sizeof(set), &set) != 0) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	return (uintptr_t)previous;
}

/* Process affinity: every thread of this process. */
BOOL SetProcessAffinityMask(uintptr_t process, uintptr_t mask)
{
	cpu_set_t set;
	DIR *d;
	struct dirent *e;
	if (process != (uintptr_t)-1 || mask == 0 || (mask & ~system_mask()) != 0) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	set_of(mask, &set);
	d = opendir("/proc/self/task");
	if (d == NULL)
		return sched_setaffinity(0, sizeof(set), &set) == 0;
	while ((e = readdir(d)) != NULL)
		if (e->d_name[0] != '.')
			sched_setaffinity(atoi(e->d_name), sizeof(set), &set);
	closedir(d);
	return 1;
}

BOOL GetProcessAffinityMask(uintptr_t process, uintptr_t *process_mask, uintptr_t *system)
{
	cpu_set_t set;
	if (process != (uintptr_t)-1 || sched_getaffinity(getpid(), sizeof(set), &set) != 0) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	if (process_mask)
		*process_mask = (uintptr_t)mask_of(&set);
	if (system)
		*system = (uintptr_t)system_mask();
	return 1;
}

/* SMBIOS: provider 'RSMB' gives RawSMBIOSData (calling method, major, minor, DMI revision, length,
   then the table) from Linux's copy of the firmware's table. */

static unsigned char *read_file(const char *path, size_t *length)
{
	FILE *f = fopen(path, "rb");
	unsigned char *data = NULL;
	size_t size = 0, n;
	if (f == NULL)
		return NULL;
	for (;;) {
		unsigned char *more = realloc(data, size + 65536);
		if (more == NULL) {
			free(data);
			fclose(f);
			return NULL;
		}
		data = more;
		n = fread(data + size, 1, 65536, f);
		size += n;
		if (n < 65536)
			break;
	}
	fclose(f);
	*length = size;
	return data;
}

unsigned int GetSystemFirmwareTable(unsigned int provider, unsigned int id, unsigned char *buffer, unsigned int size)
{
	unsigned char *entry, *table;
	size_t entry_length = 0, table_length = 0;
	unsigned int needed;
	unsigned char major = 0, minor = 0, revision = 0;
	if (provider != 0x52534D42u) { /* 'RSMB' */
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	entry = read_file("/sys/firmware/dmi/tables/smbios_entry_point", &entry_length);
	table = read_file("/sys/firmware/dmi/tables/DMI", &table_length);
	if (entry == NULL || table == NULL || table_length == 0) {
		free(entry);
		free(table);
		set_error(ERROR_NOT_FOUND);
		return 0;
	}
	if (entry_length >= 8 && memcmp(entry, "_SM_", 4) == 0) {
		major = entry[6];
		minor = entry[7];
		revision = entry_length > 10 ? entry[10] : 0;
	} else if (entry_length >= 10 && memcmp(entry, "_SM3_", 5) == 0) {
		major = entry[7];
		minor = entry[8];
		revision = entry[10];
	}
	free(entry);
	needed = 8 + (unsigned int)table_length;
	if (buffer != NULL && size >= needed) {
		buffer[0] = 0;
		buffer[1] = major;
		buffer[2] = minor;
		buffer[3] = revision;
		memcpy(buffer + 4, &(uint32_t){ (uint32_t)table_length }, 4);
		memcpy(buffer + 8, table, table_length);
	} else {
		set_error(ERROR_INSUFFICIENT_BUFFER);
	}
	free(table);
	return needed;
}

unsigned int EnumSystemFirmwareTables(unsigned int provider, unsigned char *buffer, unsigned int size)
{
	size_t length;
	unsigned char *table;
	if (provider != 0x52534D42u) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	table = read_file("/sys/firmware/dmi/tables/DMI", &length);
	if (table == NULL) {
		set_error(ERROR_NOT_FOUND);
		return 0;
	}
	free(table);
	if (buffer != NULL && size >= 4)
		memset(buffer, 0, 4);
	return 4;
}
