/* Stand-in for Windows' user32.dll on Linux: only the calls the launcher makes
 * (GameRunner: GetForegroundWindow, GetWindowThreadProcessId; Win32: ShowWindow,
 * FlashWindowEx). No window ever has the foreground here; the window calls are
 * accepted and said on stderr. Built as user32.dll.so, which .NET loads for
 * DllImport("user32.dll"). */
#include <stdint.h>
#include <stdio.h>

typedef struct {
    uint32_t size;
    intptr_t window;
    uint32_t flags;
    uint32_t count;
    uint32_t timeout;
} FLASHWINFO;

intptr_t GetForegroundWindow(void) { return 0; }

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process_id)
{
    (void)window;
    if (process_id) *process_id = 0;
    return 0;
}

int ShowWindow(intptr_t window, int command)
{
    fprintf(stderr, "user32 stand-in: ShowWindow(0x%lx, %d)\n", (long)window, command);
    return 1;
}

int FlashWindowEx(const FLASHWINFO *info)
{
    fprintf(stderr, "user32 stand-in: FlashWindowEx(0x%lx, flags 0x%x)\n", (long)info->window, info->flags);
    return 1;
}
