/* Stands in, off Windows, for user32: ExitWindowsEx prints its arguments and shuts nothing down. */
#include <stdio.h>

int ExitWindowsEx(unsigned int flags, unsigned int reason)
{
    printf("ExitWindowsEx(flags 0x%x, reason %u)\n", flags, reason);
    fflush(stdout);
    return 1;
}
