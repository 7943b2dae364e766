/*
 * Stand-in for WinPcap's wpcap.dll: the functions that 002_FCAT (src/ECAT/Adaptor.cs) P/Invokes,
 * with WinPcap's signatures, handing on to Debian's libpcap (libpcap.so.0.8, package libpcap0.8,
 * loaded at the first call). Mono maps "wpcap" to this library through the <dllmap> in
 * FCAT.exe.config (002_FCAT/App.config). Three calls differ from libpcap and are written here:
 * WinPcap's pcap_open (with its PCAP_OPENFLAG_* flags) and pcap_setbuff, which libpcap lacks, and
 * pcap_next_ex, whose header on Windows has a timestamp of two 32-bit fields.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <poll.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>

#define PCAP_ERRBUF_SIZE 256
#define PCAP_OPENFLAG_PROMISCUOUS 1
#define PCAP_OPENFLAG_NOCAPTURE_LOCAL 8
#define PCAP_OPENFLAG_MAX_RESPONSIVENESS 16
#define PCAP_D_IN 1

typedef struct pcap pcap_t;   /* libpcap's handle, handed out as it is */
struct pcap_pkthdr { struct timeval ts; unsigned int caplen, len; };   /* libpcap's header */
struct win_pkthdr { unsigned int sec, usec, caplen, len; };   /* WinPcap's header: 16 bytes */

static struct {
    int (*findalldevs)(void **, char *);
    void (*freealldevs)(void *);
    pcap_t *(*create)(const char *, char *);
    int (*set_snaplen)(pcap_t *, int);
    int (*set_promisc)(pcap_t *, int);
    int (*set_timeout)(pcap_t *, int);
    int (*set_immediate_mode)(pcap_t *, int);
    int (*activate)(pcap_t *);
    int (*setdirection)(pcap_t *, int);
    int (*setnonblock)(pcap_t *, int, char *);
    int (*get_selectable_fd)(pcap_t *);
    char *(*geterr)(pcap_t *);
    void (*close)(pcap_t *);
    int (*compile)(pcap_t *, void *, const char *, int, unsigned int);
    int (*setfilter)(pcap_t *, void *);
    void (*freecode)(void *);
    int (*sendpacket)(pcap_t *, const unsigned char *, int);
    int (*next_ex)(pcap_t *, struct pcap_pkthdr **, const unsigned char **);
    const char *(*lib_version)(void);
} lp;

/* Loads libpcap once; 0 when it is there, else -1 with the reason in errbuf (if given). */
static int load(char *errbuf)
{
    static void *h;
    if (h) return 0;
    void *l = dlopen("libpcap.so.0.8", RTLD_NOW | RTLD_LOCAL);
    if (!l) {
        if (errbuf) snprintf(errbuf, PCAP_ERRBUF_SIZE, "%s", dlerror());
        return -1;
    }
#define GET(f) *(void **)&lp.f = dlsym(l, "pcap_" #f)
    GET(findalldevs); GET(freealldevs); GET(create); GET(set_snaplen); GET(set_promisc);
    GET(set_timeout); GET(set_immediate_mode); GET(activate); GET(setdirection); GET(setnonblock);
    GET(get_selectable_fd); GET(geterr);
    GET(close); GET(compile); GET(setfilter); GET(freecode); GET(sendpacket); GET(next_ex);
    GET(lib_version);
#undef GET
    h = l;
    return 0;
}

/* The read timeout of each open handle: libpcap on Linux waits on an empty capture for good, so
 * pcap_next_ex keeps WinPcap's timeout itself. */
static struct { pcap_t *p; int timeout; } opens[16];

static int timeout_of(pcap_t *p)
{
    for (int i = 0; i < 16; i++) if (opens[i].p == p) return opens[i].timeout;
    return 0;
}

static void set_timeout_of(pcap_t *p, pcap_t *was, int timeout)
{
    for (int i = 0; i < 16; i++) if (opens[i].p == was) { opens[i].p = p; opens[i].timeout = timeout; return; }
}

/* The devices: libpcap's list (pcap_if_t has the same layout), named as Linux names them. */
int pcap_findalldevs(void **alldevs, char *errbuf)
{
    if (load(errbuf)) return -1;
    return lp.findalldevs(alldevs, errbuf);
}

void pcap_freealldevs(void *alldevs) { if (!load(NULL)) lp.freealldevs(alldevs); }

/*
 * WinPcap's pcap_open on a local device ("rpcap://" before the name is allowed): a live capture of
 * snaplen bytes with the read timeout in milliseconds. PROMISCUOUS sets promiscuous mode,
 * MAX_RESPONSIVENESS hands each packet on at once (immediate mode), NOCAPTURE_LOCAL leaves out the
 * packets this host sends (direction in only). Remote capture (auth) is not served. The handle
 * does not block: pcap_next_ex waits for the read timeout.
 */
pcap_t *pcap_open(const char *source, int snaplen, int flags, int read_timeout, void *auth, char *errbuf)
{
    (void)auth;
    if (load(errbuf)) return NULL;
    if (strncmp(source, "rpcap://", 8) == 0) source += 8;
    pcap_t *p = lp.create(source, errbuf);
    if (!p) return NULL;
    lp.set_snaplen(p, snaplen);
    lp.set_promisc(p, (flags & PCAP_OPENFLAG_PROMISCUOUS) != 0);
    lp.set_timeout(p, read_timeout);
    if (flags & PCAP_OPENFLAG_MAX_RESPONSIVENESS) lp.set_immediate_mode(p, 1);
    if (lp.activate(p) < 0 || ((flags & PCAP_OPENFLAG_NOCAPTURE_LOCAL) && lp.setdirection(p, PCAP_D_IN) != 0)
        || lp.setnonblock(p, 1, errbuf) != 0) {
        snprintf(errbuf, PCAP_ERRBUF_SIZE, "%s", lp.geterr(p));
        lp.close(p);
        return NULL;
    }
    set_timeout_of(p, NULL, read_timeout);
    return p;
}

/*
 * WinPcap sizes the kernel buffer here. Linux sizes it when pcap_open activates the capture
 * (libpcap's default, 2 MiB, is more than FCAT asks for) and cannot change it later, so a size of
 * zero or more is taken as it is.
 */
int pcap_setbuff(pcap_t *p, int dim) { return p && dim >= 0 ? 0 : -1; }

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* The next packet: 1 read, 0 none within the read timeout (0: wait for one), -1 error. The header
 * is WinPcap's, valid on this thread until its next call. */
int pcap_next_ex(pcap_t *p, struct win_pkthdr **header, const unsigned char **data)
{
    static __thread struct win_pkthdr wh;
    struct pcap_pkthdr *h;
    int timeout = timeout_of(p);
    long long end = now_ms() + timeout;
    int rc = lp.next_ex(p, &h, data);
    /* A packet left out (one this host sent) also wakes poll: wait again for the time left. */
    while (rc == 0) {
        long long left = timeout > 0 ? end - now_ms() : -1;
        if (timeout > 0 && left <= 0) break;
        struct pollfd pfd = { lp.get_selectable_fd(p), POLLIN, 0 };
        if (poll(&pfd, 1, (int)left) < 0) break;
        rc = lp.next_ex(p, &h, data);
    }
    if (rc == 1) {
        wh.sec = (unsigned int)h->ts.tv_sec;
        wh.usec = (unsigned int)h->ts.tv_usec;
        wh.caplen = h->caplen;
        wh.len = h->len;
        *header = &wh;
    }
    return rc;
}

int pcap_sendpacket(pcap_t *p, const unsigned char *buf, int size) { return lp.sendpacket(p, buf, size); }
int pcap_compile(pcap_t *p, void *fp, const char *str, int optimize, unsigned int netmask) { return lp.compile(p, fp, str, optimize, netmask); }
int pcap_setfilter(pcap_t *p, void *fp) { return lp.setfilter(p, fp); }
void pcap_freecode(void *fp) { lp.freecode(fp); }
char *pcap_geterr(pcap_t *p) { return lp.geterr(p); }
void pcap_close(pcap_t *p) { set_timeout_of(NULL, p, 0); lp.close(p); }
const char *pcap_lib_version(void) { return load(NULL) ? "libpcap.so.0.8 not found" : lp.lib_version(); }
