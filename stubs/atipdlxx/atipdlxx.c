/* Stand-in for ATI's PowerPlay library atipdlxx.dll, the entry points ClockControl.cs imports
   (ATIDL_GetPowerOptions/SetPowerOptions, GetPowerCaps, Get/SetPowerSavingPreference, GetClockInfo)
   for adapter 0, the ATI card of the device stand-in.
   It keeps what it is given for the life of the process: the 16-byte power options (byte 4 is
   PowerPlay on/off) and the performance state of each power source (1 AC, 2 battery, 3 low
   battery). The card offers three performance states (1, 3, 2 as the driver numbers them; PowerPlay
   starts on, AC 1, battery 3, low battery 2). The clocks are the card's: the engine and memory clock
   of its PLL registers in the device stand-in's state ($NHC_DEVICE_STATE or /dev/shm/nhc_device,
   gpu.pll.A/D/12, 27 MHz reference), in 10 kHz; the library gives no clock range (min and max 0).
   0 is success, -1 a refused request. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static unsigned char options[16] = { 16, 0, 0, 0, 1 };
static uint32_t preference[4] = { 0, 1, 3, 2 };

int ATIDL_GetPowerOptions(int index, unsigned char *data)
{
	if (index != 0 || data == NULL)
		return -1;
	memcpy(data + 4, options + 4, sizeof(options) - 4);
	return 0;
}

int ATIDL_SetPowerOptions(int index, const unsigned char *data)
{
	if (index != 0 || data == NULL)
		return -1;
	memcpy(options + 4, data + 4, sizeof(options) - 4);
	return 0;
}

int ATIDL_GetPowerCaps(int index, unsigned char *data)
{
	if (index != 0 || data == NULL)
		return -1;
	data[4] = 3;
	return 0;
}

int ATIDL_GetPowerSavingPreference(int index, int source, uint32_t *state, uint32_t *flags)
{
	if (index != 0 || source < 1 || source > 3)
		return -1;
	*state = preference[source];
	*flags = 0;
	return 0;
}

int ATIDL_SetPowerSavingPreference(int index, int source, uint32_t state, int flags)
{
	(void)flags;
	if (index != 0 || source < 1 || source > 3 || state < 1 || state > 3)
		return -1;
	preference[source] = state;
	return 0;
}

/* A PLL register of the card from the device state, or -1 when it is not there. */
static long pll(const char *name)
{
	const char *path = getenv("NHC_DEVICE_STATE");
	char line[256], key[32];
	long value = -1;
	FILE *f = fopen(path != NULL && path[0] != 0 ? path : "/dev/shm/nhc_device", "r");
	if (f == NULL)
		return -1;
	snprintf(key, sizeof(key), "gpu.pll.%s=", name);
	while (fgets(line, sizeof(line), f) != NULL)
		if (strncmp(line, key, strlen(key)) == 0)
			value = (long)strtoul(line + strlen(key), NULL, 16);
	fclose(f);
	return value;
}

int ATIDL_GetClockInfo(int index, uint32_t *data)
{
	static const uint32_t post[8] = { 1, 2, 4, 8, 3, 1, 1, 1 };
	long dividers = pll("A"), sclk = pll("D"), mclk = pll("12");
	if (index != 0 || data == NULL || dividers < 0 || sclk < 0 || mclk < 0 || (dividers & 0xFF) == 0)
		return -1;
	uint32_t reference = (uint32_t)dividers & 0xFF;
	memset(data + 1, 0, 9 * sizeof(uint32_t));
	data[2] = 2 * 2700 * (((uint32_t)dividers >> 16) & 0xFF) / (reference * post[sclk & 7]);
	data[6] = 2 * 2700 * (((uint32_t)dividers >> 8) & 0xFF) / (reference * post[mclk & 7]);
	return 0;
}
