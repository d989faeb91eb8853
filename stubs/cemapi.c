/* Stand-in for the Windows Mobile device's cemapi.dll, built to libcemapi.so: it prints which
   account it was asked to sync and syncs nothing. */
#include <stdio.h>

int MailSyncMessages(const char *account, unsigned int flags)
{
    printf("MailSyncMessages %s %x\n", account, flags);
    fflush(stdout);
    return 0;
}
