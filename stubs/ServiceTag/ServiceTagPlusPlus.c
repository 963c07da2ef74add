/* Stand-in for the native ServiceTagPlusPlus.dll (Windows): it reads the device's service tag.
 * Here the tag is this machine's own id (/etc/machine-id, else the D-Bus machine id); the "plus"
 * form adds the host name. Results are BSTRs laid out the way Mono on Linux reads and frees them:
 * a 4-byte byte-length prefix, then UTF-16 chars and a terminating 0, the pointer pointing at the
 * chars, the block allocated with malloc (Mono frees it with g_free(ptr - 4)). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>

static uint16_t *to_bstr(const char *s)
{
    size_t n = strlen(s);
    uint32_t *block = malloc(4 + (n + 1) * 2);
    uint16_t *chars = (uint16_t *)(block + 1);
    block[0] = (uint32_t)(n * 2);
    for (size_t i = 0; i <= n; i++) chars[i] = (unsigned char)s[i];
    return chars;
}

static void machine_id(char *buf, size_t len)
{
    const char *files[] = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
    buf[0] = 0;
    for (int i = 0; i < 2 && !buf[0]; i++) {
        FILE *f = fopen(files[i], "r");
        if (!f) continue;
        if (!fgets(buf, (int)len, f)) buf[0] = 0;
        fclose(f);
        buf[strcspn(buf, "\r\n")] = 0;
    }
}

uint16_t *_GetServiceTag(void)
{
    char id[128];
    machine_id(id, sizeof id);
    return to_bstr(id);
}

uint16_t *_GetServiceTagPlus(void)
{
    char id[128], host[128], out[260];
    machine_id(id, sizeof id);
    if (gethostname(host, sizeof host) != 0) host[0] = 0;
    host[sizeof host - 1] = 0;
    snprintf(out, sizeof out, "%s:%s", id, host);
    return to_bstr(out);
}
