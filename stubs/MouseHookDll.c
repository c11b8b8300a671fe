/*
 * Stand-in for MouseHookDll.dll, the Windows mouse hook that posts
 * mouse-move window messages. Here it accepts the calls and posts nothing.
 */

int InitializeHook(unsigned int threadId, unsigned int mouseMoveMsg)
{
    (void)threadId; (void)mouseMoveMsg;
    return 1;
}

void UninitializeHook(void)
{
}
