/* Stand-in for Windows' ntdll.dll: NtQuerySystemInformation's processor performance information
   (class 8: idle, kernel and user time of each processor, in 100 ns units, from /proc/stat; kernel
   time includes idle time, as on Windows; as many processors as the buffer holds, at least one)
   and NtQueryInformationProcess's basic information for the current process (handle -1), in the
   32-bit layout (exit status, PEB, affinity, base priority, id, parent id). Other process handles
   are Mono's own and not known here: STATUS_INVALID_HANDLE. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define STATUS_SUCCESS 0
#define STATUS_INVALID_HANDLE ((int)0xC0000008)
#define STATUS_INVALID_INFO_CLASS ((int)0xC0000003)
#define STATUS_INFO_LENGTH_MISMATCH ((int)0xC0000004)

struct processor_performance {
	int64_t idle_time, kernel_time, user_time, dpc_time, interrupt_time;
	uint32_t interrupt_count;
};

int NtQuerySystemInformation(int information_class, unsigned char *buffer, unsigned int length, unsigned int *return_length)
{
	FILE *f;
	char line[512];
	unsigned int filled = 0;
	long hz = sysconf(_SC_CLK_TCK);
	int64_t unit = hz > 0 ? 10000000 / hz : 100000;
	if (information_class != 8)
		return STATUS_INVALID_INFO_CLASS;
	if (length < sizeof(struct processor_performance))
		return STATUS_INFO_LENGTH_MISMATCH;
	f = fopen("/proc/stat", "r");
	if (f == NULL)
		return STATUS_INFO_LENGTH_MISMATCH;
	while (fgets(line, sizeof(line), f) && filled + sizeof(struct processor_performance) <= length) {
		unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, irq = 0, sirq = 0;
		int cpu;
		struct processor_performance p;
		if (strncmp(line, "cpu", 3) != 0 || line[3] < '0' || line[3] > '9')
			continue;
		if (sscanf(line + 3, "%d %llu %llu %llu %llu %llu %llu %llu", &cpu, &u, &n, &s, &i, &w, &irq, &sirq) < 5)
			continue;
		memset(&p, 0, sizeof(p));
		p.idle_time = (int64_t)(i + w) * unit;
		p.kernel_time = (int64_t)(s + irq + sirq + i + w) * unit;
		p.user_time = (int64_t)(u + n) * unit;
		p.dpc_time = (int64_t)sirq * unit;
		p.interrupt_time = (int64_t)irq * unit;
		memcpy(buffer + filled, &p, sizeof(p));
		filled += sizeof(p);
	}
	fclose(f);
	if (return_length)
		*return_length = filled;
	return STATUS_SUCCESS;
}

int NtQueryInformationProcess(intptr_t process, int information_class, unsigned char *buffer, unsigned int length, unsigned int *return_length)
{
	uint32_t info[6];
	if (information_class != 0)
		return STATUS_INVALID_INFO_CLASS;
	if (process != -1)
		return STATUS_INVALID_HANDLE;
	if (length < sizeof(info))
		return STATUS_INFO_LENGTH_MISMATCH;
	memset(info, 0, sizeof(info));
	info[4] = (uint32_t)getpid();
	info[5] = (uint32_t)getppid();
	memcpy(buffer, info, sizeof(info));
	if (return_length)
		*return_length = sizeof(info);
	return STATUS_SUCCESS;
}
