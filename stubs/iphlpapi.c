/* A stand-in for Windows' iphlpapi.dll where there is none (Linux): GetIfTable alone, as Win32Lib calls it.
   Built as libiphlpapi.so beside the assemblies, which Mono loads for "iphlpapi.dll".
   One row for each interface in /proc/net/dev: bDescr is its name, dwOperStatus comes from
   /sys/class/net/<name>/operstate, the counters from /proc/net/dev. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;

/* The Win32 MIB_IFROW, 860 bytes. */
typedef struct
{
    uint16_t wszName[256];
    DWORD dwIndex, dwType, dwMtu, dwSpeed, dwPhysAddrLen;
    unsigned char bPhysAddr[8];
    DWORD dwAdminStatus, dwOperStatus, dwLastChange;
    DWORD dwInOctets, dwInUcastPkts, dwInNUcastPkts, dwInDiscards, dwInErrors, dwInUnknownProtos;
    DWORD dwOutOctets, dwOutUcastPkts, dwOutNUcastPkts, dwOutDiscards, dwOutErrors, dwOutQLen;
    DWORD dwDescrLen;
    unsigned char bDescr[256];
} MIB_IFROW;
_Static_assert(sizeof(MIB_IFROW) == 860, "MIB_IFROW keeps the Win32 layout");

#define ERROR_INSUFFICIENT_BUFFER 122
#define IF_OPER_STATUS_DISCONNECTED 2
#define IF_OPER_STATUS_OPERATIONAL 5

static int readLine(const char *name, const char *file, char *buf, int len)
{
    char path[300];
    snprintf(path, sizeof path, "/sys/class/net/%s/%s", name, file);
    FILE *f = fopen(path, "r");
    int ok = f != NULL && fgets(buf, len, f) != NULL;
    if (f != NULL)
        fclose(f);
    return ok;
}

/* Operational when operstate says up, or unknown (as loopback does) on an interface that is up. */
static DWORD operStatus(const char *name)
{
    char state[32] = "", flags[32] = "";
    readLine(name, "operstate", state, sizeof state);
    if (strncmp(state, "up", 2) == 0)
        return IF_OPER_STATUS_OPERATIONAL;
    if (strncmp(state, "unknown", 7) == 0 && readLine(name, "flags", flags, sizeof flags) && (strtoul(flags, NULL, 16) & 1))
        return IF_OPER_STATUS_OPERATIONAL;
    return IF_OPER_STATUS_DISCONNECTED;
}

/* Counts the interfaces and fills the first max rows. */
static DWORD readRows(MIB_IFROW *rows, DWORD max)
{
    char line[512];
    DWORD count = 0;
    FILE *f = fopen("/proc/net/dev", "r");
    if (f == NULL)
        return 0;

    while (fgets(line, sizeof line, f) != NULL)
    {
        char *colon = strchr(line, ':');
        unsigned long long v[16];
        if (colon == NULL || sscanf(colon + 1, "%llu %llu %llu %llu %llu %llu %llu %llu %llu %llu %llu %llu %llu %llu %llu %llu",
                                    &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7],
                                    &v[8], &v[9], &v[10], &v[11], &v[12], &v[13], &v[14], &v[15]) != 16)
            continue;

        if (count < max)
        {
            char *name = line;
            MIB_IFROW *row = &rows[count];
            *colon = '\0';
            while (*name == ' ')
                name++;

            memset(row, 0, sizeof *row);
            row->dwDescrLen = (DWORD)strlen(name);
            memcpy(row->bDescr, name, row->dwDescrLen < sizeof row->bDescr ? row->dwDescrLen : sizeof row->bDescr - 1);
            row->dwOperStatus = operStatus(name);
            row->dwInOctets = (DWORD)v[0];
            row->dwInUcastPkts = (DWORD)(v[1] - v[7]);
            row->dwInNUcastPkts = (DWORD)v[7];
            row->dwInErrors = (DWORD)v[2];
            row->dwOutOctets = (DWORD)v[8];
            row->dwOutUcastPkts = (DWORD)v[9];
            row->dwOutErrors = (DWORD)v[10];
        }
        count++;
    }

    fclose(f);
    return count;
}

DWORD GetIfTable(void *pIfTable, DWORD *pdwSize, int bOrder)
{
    DWORD max = *pdwSize < sizeof(DWORD) ? 0 : (DWORD)((*pdwSize - sizeof(DWORD)) / sizeof(MIB_IFROW));
    DWORD count = readRows(pIfTable == NULL ? NULL : (MIB_IFROW *)((char *)pIfTable + sizeof(DWORD)), pIfTable == NULL ? 0 : max);
    DWORD needed = (DWORD)(sizeof(DWORD) + count * sizeof(MIB_IFROW));
    (void)bOrder;

    if (pIfTable == NULL || *pdwSize < needed)
    {
        *pdwSize = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }

    *(DWORD *)pIfTable = count;
    return 0;
}
