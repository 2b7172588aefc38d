/* Stand-in for the user32 call that the program makes under Mono, built as
 * libuser32.so and found through LD_LIBRARY_PATH. Linux has no device notifications to
 * register for, so the registration only hands back a handle; the program rescans when
 * WndProc receives WM_DEVICECHANGE. */
#include <stdint.h>

static int registration;

void *RegisterDeviceNotificationW(void *recipient, void *filter, uint32_t flags)
{
    (void)recipient;
    (void)filter;
    (void)flags;
    return &registration;
}
