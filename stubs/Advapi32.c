/*
 * Stand-in for advapi32.dll: GetUserName returns the login name of the
 * effective user of this process.
 */
#include <pwd.h>
#include <string.h>
#include <unistd.h>

int GetUserName(char *buf, int *size)
{
    struct passwd pw, *res = NULL;
    char tmp[4096];
    int need;

    if (size == NULL)
        return 0;
    if (getpwuid_r(geteuid(), &pw, tmp, sizeof tmp, &res) != 0 || res == NULL)
        return 0;
    need = (int)strlen(res->pw_name) + 1;
    if (buf == NULL || *size < need) {
        *size = need;
        return 0;
    }
    memcpy(buf, res->pw_name, need);
    *size = need;
    return 1;
}
