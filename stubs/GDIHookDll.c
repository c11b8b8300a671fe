/*
 * Stand-in for GDIHookDll.dll, the Windows system hook that posts
 * screen-update window messages. Here it accepts the calls and posts nothing.
 */
#include <stddef.h>

int InitializeHook(unsigned int threadId, unsigned int updateMsg,
                   unsigned int fullUpdateMsg, unsigned int priorUpdateMsg)
{
    (void)threadId; (void)updateMsg; (void)fullUpdateMsg; (void)priorUpdateMsg;
    return 1;
}

void UninitializeHook(void)
{
}

/* No update is ever pending: returns NULL and leaves the values alone. */
void *GetWindowUpdate(int *x1, int *y1, int *x2, int *y2)
{
    (void)x1; (void)y1; (void)x2; (void)y2;
    return NULL;
}
