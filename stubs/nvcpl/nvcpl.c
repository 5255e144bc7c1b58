/* Stand-in for NVIDIA's control panel library nvcpl.dll, the PowerMizer entry points
   PowerModeController.cs imports: nvGetPwrMzrLevel and nvSetPwrMzrLevel (battery level, AC level;
   1 maximum power saving, 2 balanced, 3 maximum performance). It keeps the levels it is given for
   the life of the process (they start at 1 on battery and 3 on AC) and refuses levels outside 1..3. */
#include <stdint.h>

static uint32_t battery_level = 1, ac_level = 3;

int nvGetPwrMzrLevel(uint32_t *battery, uint32_t *ac)
{
	if (battery == 0 || ac == 0)
		return 0;
	*battery = battery_level;
	*ac = ac_level;
	return 1;
}

int nvSetPwrMzrLevel(const uint32_t *battery, const uint32_t *ac)
{
	if (battery == 0 || ac == 0 || *battery < 1 || *battery > 3 || *ac < 1 || *ac > 3)
		return 0;
	battery_level = *battery;
	ac_level = *ac;
	return 1;
}
