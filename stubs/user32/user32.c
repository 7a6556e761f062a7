/*
 * Stand-in for Windows' user32.dll under Mono, built as libuser32.so beside AutoTwitter.exe: only
 * GetWindowLong and SetWindowLong, keeping each window's values in memory.
 */
#include <stddef.h>

#define SLOTS 256

static struct { void *window; int index; int value; } slots[SLOTS];
static int used;

static int *find(void *window, int index, int create)
{
    for (int i = 0; i < used; i++)
        if (slots[i].window == window && slots[i].index == index)
            return &slots[i].value;
    if (!create || used == SLOTS)
        return NULL;
    slots[used].window = window;
    slots[used].index = index;
    slots[used].value = 0;
    return &slots[used++].value;
}

int GetWindowLong(void *window, int index)
{
    int *value = find(window, index, 0);
    return value ? *value : 0;
}

/* Returns the previous value, as user32 does. */
int SetWindowLong(void *window, int index, int value)
{
    int *slot = find(window, index, 1);
    int previous = 0;
    if (slot)
    {
        previous = *slot;
        *slot = value;
    }
    return previous;
}
