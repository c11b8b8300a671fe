/*
 * Stand-in for VideoSupport.dll, the project's video DLL. There is no
 * hardware acceleration setting to refresh here; reports success.
 */

int refreshHardwareAcceleration(void)
{
    return 1;
}
