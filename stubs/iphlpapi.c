/* Stand-in for the two iphlpapi.dll calls the program makes (Windows' IP Helper), for running under
   Mono on Linux: GetExtendedTcpTable with the owner-PID table (class 5) and GetBestInterface.
   Built as libiphlpapi.so beside DalroTec.exe; Mono's DllImport("iphlpapi.dll") finds it there.
   The rows come from this machine's /proc/net/tcp and tcp6; the owner PID of each socket from
   /proc/<pid>/fd. Row layouts are those Terminals.ParseTable4 and ParseTable6 read. */
#include <dirent.h>
#include <net/if.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <stdint.h>
#include <arpa/inet.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50
#define ERROR_NOT_FOUND 1168

typedef struct { unsigned long inode; int pid; } Owner;

/* Socket inode -> PID, from the links "socket:[inode]" in /proc/<pid>/fd. */
static Owner *owners(size_t *n) {
    size_t cap = 256, cnt = 0;
    Owner *r = malloc(cap * sizeof(Owner));
    DIR *proc = opendir("/proc");
    struct dirent *p;
    while (proc && (p = readdir(proc))) {
        int pid = atoi(p->d_name);
        if (pid <= 0) continue;
        char dir[64];
        snprintf(dir, sizeof dir, "/proc/%d/fd", pid);
        DIR *fd = opendir(dir);
        struct dirent *f;
        while (fd && (f = readdir(fd))) {
            char path[320], link[64];
            snprintf(path, sizeof path, "%s/%s", dir, f->d_name);
            ssize_t len = readlink(path, link, sizeof link - 1);
            if (len <= 0) continue;
            link[len] = 0;
            unsigned long inode;
            if (sscanf(link, "socket:[%lu]", &inode) != 1) continue;
            if (cnt == cap) r = realloc(r, (cap *= 2) * sizeof(Owner));
            r[cnt].inode = inode; r[cnt].pid = pid; cnt++;
        }
        if (fd) closedir(fd);
    }
    if (proc) closedir(proc);
    *n = cnt;
    return r;
}

static int owner(Owner *o, size_t n, unsigned long inode) {
    for (size_t i = 0; i < n; i++) if (o[i].inode == inode) return o[i].pid;
    return 0;
}

/* Linux TCP states (1..11) -> MIB_TCP_STATE (ESTAB 5, LISTEN 2, ...). */
static uint32_t state(int s) {
    static const uint32_t map[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };
    return s > 0 && s < 12 ? map[s] : 1;
}

/* The hex words of /proc/net/tcp* are 32-bit values in host order, so written back as uint32 they
   give the bytes in network order, as Windows keeps them. */
static void addr(const char *hex, uint32_t *out, int words) {
    for (int i = 0; i < words; i++) {
        char w[9];
        memcpy(w, hex + i * 8, 8); w[8] = 0;
        out[i] = (uint32_t)strtoul(w, NULL, 16);
    }
}

uint32_t GetExtendedTcpTable(void *table, int *size, int sort, int af, int tblClass, uint32_t reserved) {
    (void)sort; (void)reserved;
    if (tblClass != 5 || (af != 2 && af != 23)) return ERROR_NOT_SUPPORTED;
    int v6 = af == 23, rowSize = v6 ? 56 : 24;
    FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    size_t cap = 64, cnt = 0, nown;
    uint8_t *rows = malloc(cap * rowSize);
    Owner *own = owners(&nown);
    char line[512];
    if (f && fgets(line, sizeof line, f)) {
        while (fgets(line, sizeof line, f)) {
            char la[33], ra[33];
            unsigned lp, rp, st;
            unsigned long inode;
            if (sscanf(line, "%*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                       la, &lp, ra, &rp, &st, &inode) != 6) continue;
            if (cnt == cap) rows = realloc(rows, (cap *= 2) * rowSize);
            uint32_t *r = (uint32_t *)(rows + cnt * rowSize);
            memset(r, 0, rowSize);
            int pid = owner(own, nown, inode);
            if (v6) {
                addr(la, r, 4); r[5] = htons(lp);
                addr(ra, r + 6, 4); r[11] = htons(rp);
                r[12] = state(st); r[13] = pid;
            } else {
                r[0] = state(st);
                addr(la, r + 1, 1); r[2] = htons(lp);
                addr(ra, r + 3, 1); r[4] = htons(rp);
                r[5] = pid;
            }
            cnt++;
        }
    }
    if (f) fclose(f);
    free(own);
    int need = 4 + (int)cnt * rowSize;
    uint32_t rc = 0;
    if (table == NULL || *size < need) rc = ERROR_INSUFFICIENT_BUFFER;
    else {
        uint32_t c = (uint32_t)cnt;
        memcpy(table, &c, 4);
        memcpy((uint8_t *)table + 4, rows, cnt * rowSize);
    }
    *size = need;
    free(rows);
    return rc;
}

/* The interface of the longest matching route in /proc/net/route; 127.x goes through lo. */
int GetBestInterface(uint32_t dest, uint32_t *ifIndex) {
    char best[IFNAMSIZ] = "";
    int bestBits = -1;
    if ((dest & 0xFF) == 127) strcpy(best, "lo");
    FILE *f = fopen("/proc/net/route", "r");
    char line[512];
    if (f && !best[0] && fgets(line, sizeof line, f)) {
        while (fgets(line, sizeof line, f)) {
            char name[IFNAMSIZ];
            unsigned net, mask, flags;
            if (sscanf(line, "%15s %x %*x %x %*d %*d %*d %x", name, &net, &flags, &mask) != 4) continue;
            if (!(flags & 1) || (dest & mask) != net) continue;
            int bits = __builtin_popcount(mask);
            if (bits > bestBits) { bestBits = bits; strcpy(best, name); }
        }
    }
    if (f) fclose(f);
    unsigned idx = best[0] ? if_nametoindex(best) : 0;
    if (idx == 0) return ERROR_NOT_FOUND;
    *ifIndex = idx;
    return 0;
}
