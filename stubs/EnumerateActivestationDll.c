/*
 * Stand-in for EnumerateActivestationDll.dll, the project's session DLL.
 * There is one console session, id 0, in which the user this process runs
 * as (the effective user) is logged on.
 */
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int getActiveUser(void)
{
    return 1;
}

/* Login name of the effective user, malloc'd (the caller frees it). */
char *getLoginUser(void)
{
    struct passwd pw, *res = NULL;
    char tmp[4096];
    char *name;

    if (getpwuid_r(geteuid(), &pw, tmp, sizeof tmp, &res) == 0 && res != NULL)
        return strdup(res->pw_name);
    /* No passwd entry: fall back to the numeric uid. */
    name = malloc(24);
    if (name != NULL)
        snprintf(name, 24, "%u", (unsigned int)geteuid());
    return name;
}

int DisconnectRDPSession(void)
{
    return 1;
}

int getCurrentSessionID(void)
{
    return 0;
}
