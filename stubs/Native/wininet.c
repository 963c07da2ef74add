/* Stand-in for the Windows internet library wininet.dll: InternetGetConnectedState and
   InternetCheckConnection (the URL arrives as UTF-16, CharSet.Unicode), answered from this machine:
   connected over a LAN when a non-loopback interface is up with an address; a connection check is a
   real TCP connect to the URL's host and port with a 5 second limit. Built as libwininet.so, the
   name Mono's DllImport probing finds for "wininet.dll". */
#include <errno.h>
#include <fcntl.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netdb.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define CONNECTION_LAN 0x02
#define CONNECTION_PROXY 0x04
#define CONNECTION_OFFLINE 0x20
#define CONNECTION_CONFIGURED 0x40

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *i;
    int configured = 0, up = 0;
    (void)reserved;
    if (getifaddrs(&list) != 0) { if (flags) *flags = CONNECTION_OFFLINE; return 0; }
    for (i = list; i; i = i->ifa_next) {
        if ((i->ifa_flags & IFF_LOOPBACK) || !i->ifa_addr) continue;
        if (i->ifa_addr->sa_family != AF_INET && i->ifa_addr->sa_family != AF_INET6) continue;
        configured = 1;
        if ((i->ifa_flags & IFF_UP) && (i->ifa_flags & IFF_RUNNING)) up = 1;
    }
    freeifaddrs(list);
    if (flags) {
        *flags = (configured ? CONNECTION_CONFIGURED : 0) | (up ? CONNECTION_LAN : CONNECTION_OFFLINE);
        if (getenv("http_proxy") || getenv("HTTP_PROXY") || getenv("https_proxy") || getenv("HTTPS_PROXY")) *flags |= CONNECTION_PROXY;
    }
    return up;
}

static int connect_with_timeout(const struct addrinfo *a, int timeout_ms)
{
    int s = socket(a->ai_family, a->ai_socktype, a->ai_protocol), ok = 0, err = 0;
    socklen_t len = sizeof err;
    struct pollfd p;
    if (s < 0) return 0;
    fcntl(s, F_SETFL, fcntl(s, F_GETFL) | O_NONBLOCK);
    if (connect(s, a->ai_addr, a->ai_addrlen) == 0) ok = 1;
    else if (errno == EINPROGRESS) {
        p.fd = s; p.events = POLLOUT;
        if (poll(&p, 1, timeout_ms) == 1 && getsockopt(s, SOL_SOCKET, SO_ERROR, &err, &len) == 0 && err == 0) ok = 1;
        else if (err) errno = err; else errno = ETIMEDOUT;
    }
    close(s);
    return ok;
}

/* url: "scheme://[user@]host[:port][/path]"; only the host and port matter. */
int InternetCheckConnection(const uint16_t *url, int flags, int reserved)
{
    char text[2048], host[1024], port[16];
    const char *p, *end;
    size_t n = 0, h;
    struct addrinfo hints, *found, *a;
    int ok = 0;
    (void)flags; (void)reserved;
    if (!url) { errno = EINVAL; return 0; }
    for (; url[n] && n < sizeof text - 1; n++) text[n] = url[n] < 128 ? (char)url[n] : '?';
    text[n] = 0;
    p = strstr(text, "://");
    if (!p) { errno = EINVAL; return 0; }
    strcpy(port, strncmp(text, "https", 5) == 0 ? "443" : strncmp(text, "ftp", 3) == 0 ? "21" : "80");
    p += 3;
    end = p + strcspn(p, "/?#");
    if (memchr(p, '@', end - p)) p = (const char *)memchr(p, '@', end - p) + 1;
    h = strcspn(p, ":/?#");
    if (h == 0 || h >= sizeof host) { errno = EINVAL; return 0; }
    memcpy(host, p, h); host[h] = 0;
    if (p[h] == ':') snprintf(port, sizeof port, "%.*s", (int)(end - p - h - 1), p + h + 1);
    memset(&hints, 0, sizeof hints);
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &found) != 0) { errno = EHOSTUNREACH; return 0; }
    for (a = found; a && !ok; a = a->ai_next) ok = connect_with_timeout(a, 5000);
    freeaddrinfo(found);
    if (ok) errno = 0;
    return ok;
}
