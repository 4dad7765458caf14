/* Plain stand-in of Windows' advapi32 InitiateShutdown for the agent programs' stand-ins under Mono on Linux (the
   plug-in's WindowsServerRestarter calls it on the agent's machine): this machine is not restarted; the request is
   written to standard error and accepted (0, as Windows answers when a restart begins). */
#include <stdio.h>

unsigned int InitiateShutdown(const void *machineName, const void *message, unsigned int gracePeriod, unsigned int shutdownFlags, unsigned int reason)
{
    fprintf(stderr, "InitiateShutdown: restart of this machine requested (grace period %u s, flags 0x%x): not carried out.\n", gracePeriod, shutdownFlags);
    return 0;
}
