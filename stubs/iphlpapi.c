/* Stand-in for Windows' iphlpapi.dll under Mono on Linux (built as libiphlpapi.so).
   Only GetBestInterface, which Win32ApiCalls declares and Computer calls: the most specific
   route of /proc/net/route that covers destAddr (IPv4, same byte order as Computer passes). */
#include <stdio.h>
#include <net/if.h>

#define ERROR_NETWORK_UNREACHABLE 1231

int GetBestInterface(unsigned int destAddr, unsigned int *bestIfIndex)
{
    FILE *routes = fopen("/proc/net/route", "r");
    char line[256], iface[IF_NAMESIZE + 1], best[IF_NAMESIZE + 1] = "";
    unsigned int dest, mask, bestMask = 0;

    if (routes == NULL) return ERROR_NETWORK_UNREACHABLE;
    fgets(line, sizeof line, routes); /* header */
    while (fgets(line, sizeof line, routes) != NULL)
    {
        if (sscanf(line, "%16s %x %*x %*x %*d %*d %*d %x", iface, &dest, &mask) != 3) continue;
        if ((destAddr & mask) != dest) continue;
        if (best[0] == '\0' || __builtin_popcount(mask) > __builtin_popcount(bestMask))
        {
            snprintf(best, sizeof best, "%s", iface);
            bestMask = mask;
        }
    }
    fclose(routes);
    if (best[0] == '\0' || (*bestIfIndex = if_nametoindex(best)) == 0) return ERROR_NETWORK_UNREACHABLE;
    return 0;
}
