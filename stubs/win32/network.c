/* Stand-in (stubs/win32) for the IP Helper neighbour table (iphlpapi.dll GetIpNetTable) and the WLAN API
   (wlanapi.dll) that the desktop host's NativeNetwork calls. The IPv4 neighbour table is the kernel's ARP
   table (/proc/net/arp). Linux has no WLAN AutoConfig service: the WLAN API answers as Windows does when
   that service is not running (ERROR_SERVICE_NOT_ACTIVE). */
#include <arpa/inet.h>
#include <net/if.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

typedef struct { DWORD index, length; unsigned char address[8]; DWORD ip, type; } NeighborRow;

static int by_address(const void *left, const void *right)
{
    uint32_t a = ntohl(((const NeighborRow *)left)->ip), b = ntohl(((const NeighborRow *)right)->ip);
    return a < b ? -1 : a > b;
}

/* MIB_IPNETTABLE: a count, then rows of MIB_IPNETROW. Returns the error code itself: 122 with the size
   needed when the buffer is short, 232 (ERROR_NO_DATA) for an empty table. */
EXPORT DWORD GetIpNetTable(void *table, DWORD *size, BOOL order)
{
    if (size == NULL) return 87;
    FILE *file = fopen("/proc/net/arp", "r");
    if (file == NULL) return 50;
    NeighborRow *rows = NULL;
    DWORD count = 0, capacity = 0;
    char line[512], ip[64], mac[64], device[IF_NAMESIZE + 16];
    unsigned type, flags;
    if (fgets(line, sizeof line, file) == NULL) line[0] = 0; /* header */
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, "%63s %x %x %63s %*s %31s", ip, &type, &flags, mac, device) != 5) continue;
        NeighborRow row;
        memset(&row, 0, sizeof row);
        if (inet_pton(AF_INET, ip, &row.ip) != 1) continue;
        unsigned b[6];
        if (sscanf(mac, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) == 6) {
            row.length = 6;
            for (int i = 0; i < 6; i++) row.address[i] = (unsigned char)b[i];
        }
        row.index = if_nametoindex(device);
        /* ATF_PERM (0x4): static; ATF_COM (0x2): complete, dynamic; else incomplete: invalid. */
        row.type = (flags & 0x4) ? 4 : (flags & 0x2) ? 3 : 2;
        if (count == capacity) {
            capacity = capacity ? capacity * 2 : 64;
            NeighborRow *grown = realloc(rows, capacity * sizeof *rows);
            if (grown == NULL) { free(rows); fclose(file); return 8; }
            rows = grown;
        }
        rows[count++] = row;
    }
    fclose(file);
    DWORD needed = sizeof(DWORD) + count * sizeof(NeighborRow);
    DWORD result = 0;
    if (count == 0) result = 232;
    else if (table == NULL || *size < needed) { *size = needed; result = 122; }
    else {
        if (order) qsort(rows, count, sizeof *rows, by_address);
        memcpy(table, &count, sizeof count);
        memcpy((char *)table + sizeof count, rows, count * sizeof *rows);
        *size = needed;
    }
    free(rows);
    return result;
}

EXPORT DWORD WlanOpenHandle(DWORD version, void *reserved, DWORD *negotiated, HANDLE *handle)
{
    if (handle) *handle = NULL;
    return 1062;
}
EXPORT DWORD WlanQueryInterface(HANDLE handle, const void *id, int opcode, void *reserved, DWORD *size, void **data, int *type)
{
    return 6; /* no handle was ever opened */
}
EXPORT DWORD WlanCloseHandle(HANDLE handle, void *reserved) { return 6; }
EXPORT void WlanFreeMemory(void *memory) {}
