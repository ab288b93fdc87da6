/* Stand-in for the PC/SC service (pcscd/libpcsclite.so.1) and the reader devices behind it; loaded only through LD_LIBRARY_PATH, configured by PCSC_STANDIN_READERS (readers file) and PCSC_STANDIN_OUT (output folder). */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

typedef unsigned long DWORD;
typedef long LONG;
typedef LONG SCARDCONTEXT;
typedef LONG SCARDHANDLE;
typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState, dwEventState, cbAtr;
    unsigned char rgbAtr[33];
} SCARD_READERSTATE;
typedef struct { unsigned long dwProtocol, cbPciLength; } SCARD_IO_REQUEST;

EXPORT const SCARD_IO_REQUEST g_rgSCardT0Pci = {1, 16}, g_rgSCardT1Pci = {2, 16}, g_rgSCardRawPci = {4, 16};

#define OK 0
#define E_CANCELLED ((LONG)0x80100002)
#define E_INVALID_HANDLE ((LONG)0x80100003)
#define E_INVALID_PARAMETER ((LONG)0x80100004)
#define E_INSUFFICIENT_BUFFER ((LONG)0x80100008)
#define E_UNKNOWN_READER ((LONG)0x80100009)
#define E_TIMEOUT ((LONG)0x8010000A)
#define E_SHARING_VIOLATION ((LONG)0x8010000B)
#define E_NO_SMARTCARD ((LONG)0x8010000C)
#define E_PROTO_MISMATCH ((LONG)0x8010000F)
#define E_INVALID_VALUE ((LONG)0x80100011)
#define E_NOT_TRANSACTED ((LONG)0x80100016)
#define E_READER_UNAVAILABLE ((LONG)0x80100017)
#define E_UNSUPPORTED_FEATURE ((LONG)0x8010001F)
#define E_NO_READERS_AVAILABLE ((LONG)0x8010002E)
#define W_REMOVED_CARD ((LONG)0x80100069)

enum { SHARE_EXCLUSIVE = 1, SHARE_DIRECT = 3, PROTO_T0 = 1, PROTO_T1 = 2, DISP_RESET = 1, DISP_UNPOWER = 2, DISP_EJECT = 3 };
enum { ST_IGNORE = 0x1, ST_CHANGED = 0x2, ST_UNKNOWN = 0x4, ST_UNAVAILABLE = 0x8, ST_EMPTY = 0x10, ST_PRESENT = 0x20 };
enum { CARD_ABSENT = 0x2, CARD_CONNECTED = 0x4 | 0x10 | 0x40 /* PRESENT | POWERED | SPECIFIC */ };
#define AUTOALLOCATE ((DWORD)-1)
#define CTL_ESCAPE (0x42000000 + 3500)
#define ATTR_VENDOR_NAME 0x10100
#define ATTR_ATR_STRING 0x90303
#define PNP_NAME "\\\\?PnP?\\Notification"
#define RESTART_MS 1000

static const unsigned char SE_ATR[] = {0x3B, 0x95, 0x96, 0x80, 0xB1, 0xFE, 0x55, 0x1F, 0xC7, 0x47, 0x72, 0x61, 0x63, 0x65, 0x13};
static const unsigned char LOADER_ATR[] = {0x3B, 0xDA, 0x96, 0xFF, 0x80, 0x31, 0xFE, 0x45, 0x53, 0x6E,
                                           0x6D, 0x70, 0x4C, 0x6F, 0x61, 0x64, 0x65, 0x72, 0xA8};

/* An attribute stored by SCardSetAttrib. */
typedef struct attr { struct attr *next; DWORD id, len; unsigned char data[]; } attr_t;

/* What PC/SC sees as a reader: slot 0 is the reader itself, slot 1 its SE processor. */
typedef struct { unsigned events, card_id; attr_t *attrs; } slot_t;

typedef struct reader {
    struct reader *next;
    char name[256], sename[272], vendor[128], platform[128], serial[128], product[128], fbase[128];
    unsigned char atr[33];        /* the card from the file */
    DWORD atrlen;                 /* 0 = no card */
    int in_file, restarting;      /* listed in the file; absent until back_at */
    long long back_at;
    unsigned gen;                 /* instance number, bumped when the reader leaves */
    unsigned char items[9];       /* items 10..18 */
    int se_on, se_pending, se_loader, se_loader_pending;
    unsigned char *upg;           /* upgrade session buffer */
    size_t upglen;
    int upg_open;
    slot_t slot[2];
} reader_t;

typedef struct context { struct context *next; LONG id; unsigned cancel; } context_t;

typedef struct handle {
    struct handle *next;
    LONG id, ctx;
    reader_t *r;
    int s;
    unsigned gen, card_id;
    DWORD mode, proto;
} handle_t;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static reader_t *readers;
static context_t *contexts;
static handle_t *handles;
static LONG next_id = 0x5C01;
static unsigned pnp;              /* readers-list change counter */
static char *applied;             /* readers file content last applied */

/* ---- helpers ---- */

static long long now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

static void wait_ms(long long ms) {
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    t.tv_nsec += ms * 1000000;
    t.tv_sec += t.tv_nsec / 1000000000;
    t.tv_nsec %= 1000000000;
    pthread_cond_timedwait(&cv, &mu, &t);
}

static void bump(slot_t *s) {
    s->events = (s->events + 1) & 0xFFFF;
    if (!s->events) s->events = 1;
}

/* Hands n bytes to a caller buffer: NULL reports the length, AUTOALLOCATE allocates. */
static LONG put(void *dst, DWORD *plen, const void *src, DWORD n) {
    if (!plen) return E_INVALID_PARAMETER;
    if (dst && *plen == AUTOALLOCATE) {
        void *m = malloc(n ? n : 1);
        if (!m) return E_INVALID_PARAMETER;
        memcpy(m, src, n);
        *(void **)dst = m;
    } else if (dst) {
        if (*plen < n) {
            *plen = n;
            return E_INSUFFICIENT_BUFFER;
        }
        memcpy(dst, src, n);
    }
    *plen = n;
    return OK;
}

static char *slurp(const char *path) {
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    char *b = NULL, *nb;
    size_t n = 0, cap = 0, k;
    if (!f) return NULL;
    do {
        if (n + 4097 > cap) {
            if (!(nb = realloc(b, cap = n + 8192))) break;
            b = nb;
        }
        n += k = fread(b + n, 1, 4096, f);
    } while (k > 0);
    fclose(f);
    if (b) b[n] = 0;
    return b;
}

/* Opens <OUT>/<serial>.<ext>, creating OUT like mkdir -p; NULL when OUT is unset. */
static FILE *out_open(reader_t *r, const char *ext, const char *mode) {
    const char *dir = getenv("PCSC_STANDIN_OUT"); char p[4096], *q;
    if (!dir || !*dir) return NULL;
    snprintf(p, sizeof p, "%s", dir);
    for (q = p + 1; *q; q++)
        if (*q == '/') {
            *q = 0;
            mkdir(p, 0777);
            *q = '/';
        }
    mkdir(p, 0777);
    snprintf(p, sizeof p, "%s/%s.%s", dir, r->fbase, ext);
    return fopen(p, mode);
}

static void out_put(reader_t *r, const char *ext, const char *mode, const void *data, size_t n) {
    FILE *f = out_open(r, ext, mode);
    if (!f) return;
    fwrite(data, 1, n, f);
    fclose(f);
}

/* Items 10..18 live in <OUT>/<serial>.items, like a device's non-volatile memory. */
static void items_load(reader_t *r) {
    FILE *f = out_open(r, "items", "r"); unsigned a, b;
    if (!f) return;
    while (fscanf(f, " %x=%x", &a, &b) == 2)
        if (a >= 0x10 && a <= 0x18) r->items[a - 0x10] = (unsigned char)b;
    fclose(f);
}

static void items_save(reader_t *r) {
    FILE *f = out_open(r, "items", "w"); int i;
    if (!f) return;
    for (i = 0; i < 9; i++) fprintf(f, "%02X=%02X\n", 0x10 + i, r->items[i]);
    fclose(f);
}

/* ---- readers ---- */

static const char *slot_name(reader_t *r, int s) { return s ? r->sename : r->name; }

static int visible(reader_t *r, int s) { return r->in_file && !r->restarting && (!s || r->se_on); }

/* The card in a slot: returns the ATR length, 0 = no card. */
static DWORD card(reader_t *r, int s, const unsigned char **atr) {
    if (!s) {
        *atr = r->atr;
        return r->atrlen;
    }
    *atr = r->se_loader ? LOADER_ATR : SE_ATR;
    return r->se_loader ? sizeof LOADER_ATR : sizeof SE_ATR;
}

static reader_t *find_slot(const char *name, int *s) {
    reader_t *r;
    for (r = readers; name && r; r = r->next)
        if (!strcmp(r->name, name) || !strcmp(r->sename, name)) {
            *s = strcmp(r->name, name) != 0;
            return r;
        }
    return NULL;
}

static void arrive(reader_t *r) {
    bump(&r->slot[0]);
    pnp++;
    if (r->se_on) {
        bump(&r->slot[1]);
        pnp++;
    }
    pnp &= 0xFFFF;
    pthread_cond_broadcast(&cv);
}

/* The reader goes away: its handles go stale, an upgrade session is dropped. */
static void depart(reader_t *r) {
    if (r->in_file && !r->restarting) pnp = (pnp + (r->se_on ? 2 : 1)) & 0xFFFF;
    r->gen++;
    r->upg_open = 0;
    r->upglen = 0;
    pthread_cond_broadcast(&cv);
}

static void restart(reader_t *r) {
    depart(r);
    r->restarting = 1;
    r->back_at = now_ms() + RESTART_MS;
    r->se_on = r->se_pending;
    if (r->se_loader_pending) r->se_loader = 1; /* the SE card is re-powered too */
}

static void reset(reader_t *r, int s) {
    const unsigned char *a;
    if (!card(r, s, &a)) return;
    if (s && r->se_loader_pending) r->se_loader = 1;
    bump(&r->slot[s]);
    pthread_cond_broadcast(&cv);
}

static char *trim(char *s) {
    char *e;
    while (*s == ' ' || *s == '\t' || *s == '\r') s++;
    for (e = s + strlen(s); e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r'); e--) {}
    *e = 0;
    return s;
}

static DWORD parse_hex(const char *s, unsigned char *out) {
    DWORD n = 0; int hi = -1, v;
    for (; *s && n < 33; s++) {
        if (*s >= '0' && *s <= '9') v = *s - '0';
        else if (*s >= 'a' && *s <= 'f') v = *s - 'a' + 10;
        else if (*s >= 'A' && *s <= 'F') v = *s - 'A' + 10;
        else if (*s == ' ' || *s == '\t' || *s == ':') continue;
        else break;
        if (hi < 0) hi = v;
        else out[n++] = (unsigned char)(hi << 4 | v), hi = -1;
    }
    return n;
}

/* Applies the readers file: arrivals, departures and card changes; the list follows the file's order. */
static void apply(const char *text) {
    char *buf = strdup(text), *save = NULL, *line, *f[6], *p, nil[1] = "", *c;
    reader_t *old = readers, *head = NULL, **tail = &head, *r, **pp;
    unsigned char atr[33];
    DWORD atrlen;
    int k, was, created;
    for (line = buf ? strtok_r(buf, "\n", &save) : NULL; line; line = strtok_r(NULL, "\n", &save)) {
        line = trim(line);
        if (!*line || *line == '#') continue;
        for (k = 0, p = line; k < 6; k++) {
            f[k] = p ? p : nil;
            if (p && (p = strchr(p, '|'))) *p++ = 0;
        }
        for (k = 0; k < 6; k++) f[k] = trim(f[k]);
        if (!*f[0]) continue;
        for (pp = &old; *pp && strcmp((*pp)->name, f[0]); pp = &(*pp)->next) {}
        if ((created = !(r = *pp))) {
            for (r = head; r && strcmp(r->name, f[0]); r = r->next) {}
            if (r || !(r = calloc(1, sizeof *r))) continue; /* a duplicate line */
            snprintf(r->name, sizeof r->name, "%s", f[0]);
            snprintf(r->sename, sizeof r->sename, "%s SE Processor", r->name);
            r->gen = 1;
        } else
            *pp = r->next;
        r->next = NULL;
        *tail = r;
        tail = &r->next;
        snprintf(r->vendor, sizeof r->vendor, "%s", f[1]);
        snprintf(r->platform, sizeof r->platform, "%s", f[2]);
        snprintf(r->serial, sizeof r->serial, "%s", f[3]);
        snprintf(r->product, sizeof r->product, "%s", f[4]);
        snprintf(r->fbase, sizeof r->fbase, "%s", *f[3] ? f[3] : f[0]);
        for (c = r->fbase; *c; c++)
            if (*c == '/') *c = '_';
        if (created) items_load(r);
        atrlen = parse_hex(f[5], atr);
        was = r->in_file;
        r->in_file = 1;
        if (atrlen != r->atrlen || memcmp(atr, r->atr, atrlen)) { /* card inserted, removed or changed */
            memcpy(r->atr, atr, atrlen);
            r->atrlen = atrlen;
            r->slot[0].card_id++;
            if (was) bump(&r->slot[0]);
        }
        if (!was && !r->restarting) arrive(r);
    }
    *tail = old; /* readers gone from the file stay known: handles may point at them */
    for (r = old; r; r = r->next)
        if (r->in_file) depart(r), r->in_file = 0;
    readers = head;
    free(buf);
}

static char *read_readers(void) {
    char *t = slurp(getenv("PCSC_STANDIN_READERS"));
    return t ? t : strdup("");
}

/* Picks up readers file changes and finished restarts; called with the lock held. The whole
   (small) file is compared rather than its mtime, which is too coarse for quick rewrites. */
static void refresh(void) {
    struct timespec pause = {0, 5000000};
    char *t = read_readers(), *u;
    long long now;
    reader_t *r;
    int i, same;
    if (t && strcmp(t, applied ? applied : "")) {
        for (i = 0; i < 20; i++) { /* let a writer finish: apply once two reads agree */
            nanosleep(&pause, NULL);
            u = read_readers();
            same = u && !strcmp(t, u);
            free(t);
            if (!(t = u) || same) break;
        }
        if (t) {
            apply(t);
            free(applied);
            applied = t, t = NULL;
        }
    }
    free(t);
    now = now_ms();
    for (r = readers; r; r = r->next)
        if (r->restarting && now >= r->back_at) {
            r->restarting = 0;
            if (r->in_file) arrive(r);
        }
}

static void enter(void) {
    pthread_mutex_lock(&mu);
    refresh();
}

static LONG leave(LONG rv) {
    pthread_mutex_unlock(&mu);
    return rv;
}

static context_t *find_ctx(SCARDCONTEXT id) {
    context_t *c;
    for (c = contexts; c && c->id != id; c = c->next) {}
    return c;
}

/* Finds a handle: E_INVALID_HANDLE if unknown, E_READER_UNAVAILABLE if its reader has left since. */
static LONG get_handle(SCARDHANDLE id, handle_t **ph) {
    handle_t *h;
    for (h = handles; h && h->id != id; h = h->next) {}
    if (!(*ph = h)) return E_INVALID_HANDLE;
    return h->gen == h->r->gen ? OK : E_READER_UNAVAILABLE;
}

static void drop_handle(handle_t *h) {
    handle_t **pp;
    for (pp = &handles; *pp != h; pp = &(*pp)->next) {}
    *pp = h->next;
    free(h);
}

/* A Shared/Exclusive handle whose card was removed or replaced. */
static int removed(handle_t *h) {
    const unsigned char *a;
    return h->mode != SHARE_DIRECT && (h->card_id != h->r->slot[h->s].card_id || !card(h->r, h->s, &a));
}

/* Sharing, card and protocol rules of Connect and Reconnect. */
static LONG admit(reader_t *r, int s, DWORD mode, DWORD prefs, handle_t *self, DWORD *proto) {
    const unsigned char *a; handle_t *h;
    if (mode < SHARE_EXCLUSIVE || mode > SHARE_DIRECT) return E_INVALID_VALUE;
    for (h = handles; h; h = h->next)
        if (h != self && h->r == r && h->s == s && h->gen == r->gen &&
            (mode == SHARE_EXCLUSIVE || h->mode == SHARE_EXCLUSIVE))
            return E_SHARING_VIOLATION;
    *proto = 0;
    if (mode == SHARE_DIRECT) return OK;
    if (!card(r, s, &a)) return E_NO_SMARTCARD;
    if (!(prefs & (PROTO_T0 | PROTO_T1))) return E_PROTO_MISMATCH;
    *proto = prefs & PROTO_T1 ? PROTO_T1 : PROTO_T0;
    return OK;
}

/* ---- the device ---- */

static DWORD sw(unsigned char *o, DWORD k, int w) {
    o[k] = (unsigned char)(w >> 8);
    o[k + 1] = (unsigned char)w;
    return k + 2;
}

/* Finds a command APDU's data (short or extended Lc); 0 if malformed. */
static int body(const unsigned char *c, DWORD n, const unsigned char **d, DWORD *lc) {
    *d = c + 5;
    *lc = 0;
    if (n <= 5 || (n == 7 && !c[4])) return n >= 4; /* no data, maybe Le (extended when byte 4 is 00) */
    if (c[4]) return (*lc = c[4]) + 5 <= n;
    if (n < 7) return 0;
    *d = c + 7;
    *lc = (DWORD)c[5] << 8 | c[6];
    return 7 + *lc <= n;
}

/* The SE processor card: CLA other than FF on slot 1. */
static DWORD se_card(reader_t *r, const unsigned char *c, DWORD n, unsigned char *o) {
    const unsigned char *d; DWORD lc;
    if (n >= 4 && c[0] == 0x80 && !c[2] && !c[3])
        switch (c[1]) {
        case 0xE0: /* backup internal store */
        case 0xE2: /* persistent initialization */
            return sw(o, 0, 0x9000);
        case 0xE4: /* SNMP loader, from the next card reset on */
            r->se_loader_pending = 1;
            return sw(o, 0, 0x9000);
        case 0xE6: /* delete assemblies */
            out_put(r, "assemblies", "wb", c, 0);
            return sw(o, 0, 0x9000);
        case 0xE8: /* load assembly data */
            if (!body(c, n, &d, &lc)) return sw(o, 0, 0x6700);
            out_put(r, "assemblies", "ab", d, lc);
            return sw(o, 0, 0x9000);
        }
    out_put(r, "se-firmware", "ab", c, n);
    return sw(o, 0, 0x9000);
}

/* One command to slot s of reader r; returns the response length, sets *rs when the reader must restart. */
static DWORD device(reader_t *r, int s, const unsigned char *c, DWORD n, unsigned char *o, int *rs) {
    const unsigned char *d; const char *v; DWORD lc;
    if (!n) return sw(o, 0, 0x6700);
    if (c[0] != 0xFF) return s ? se_card(r, c, n, o) : sw(o, 0, 0x6E00);
    if (!body(c, n, &d, &lc)) return sw(o, 0, 0x6700);
    if (c[1] != 0x9A) return sw(o, 0, 0x6D00);
    if (c[2] == 0x01) { /* get item */
        v = c[3] == 1 ? r->platform : c[3] == 2 ? r->serial : c[3] == 3 ? r->product : NULL;
        if (v) return sw(o, (DWORD)strlen(strcpy((char *)o, v)), 0x9000);
        if (c[3] < 0x10 || c[3] > 0x18) return sw(o, 0, 0x6A88);
        o[0] = r->items[c[3] - 0x10];
        return sw(o, 1, 0x9000);
    }
    if (c[2] == 0x02) { /* set item */
        if (c[3] < 0x10 || c[3] > 0x18) return sw(o, 0, 0x6A88);
        if (lc != 1) return sw(o, 0, 0x6A80);
        r->items[c[3] - 0x10] = d[0];
        items_save(r);
        return sw(o, 0, 0x9000);
    }
    if (c[2] != 0x03) return sw(o, 0, 0x6B00);
    switch (c[3]) {
    case 0x01: /* start upgrade */
        r->upg_open = 1;
        r->upglen = 0;
        return sw(o, 0, 0x9000);
    case 0x02:
    case 0x03: /* upgrade data */
        if (!r->upg_open) return sw(o, 0, 0x6985);
        if (lc) {
            unsigned char *nb = realloc(r->upg, r->upglen + lc);
            if (!nb) return sw(o, 0, 0x6F00);
            memcpy(nb + r->upglen, d, lc);
            r->upg = nb;
            r->upglen += lc;
        }
        return sw(o, 0, 0x9000);
    case 0x04:
    case 0x05: /* finish firmware / configuration upgrade */
        if (!r->upg_open) return sw(o, 0, 0x6985);
        out_put(r, c[3] == 0x04 ? "firmware" : "configuration", "wb", r->upg, r->upglen);
        r->upg_open = 0;
        *rs = 1;
        return sw(o, 0, 0x9000);
    case 0x06: /* apply settings and restart */
        *rs = 1;
        return sw(o, 0, 0x9000);
    case 0x07: /* apply settings without reset */
        return sw(o, 0, 0x9000);
    case 0x08: /* SE processor interface state, from the next restart on */
        if (lc != 1 || d[0] > 1) return sw(o, 0, 0x6A80);
        r->se_pending = d[0];
        return sw(o, 0, 0x9000);
    }
    return sw(o, 0, 0x6B00);
}

/* Runs a command on a handle's slot and hands back the response. */
static LONG run(handle_t *h, const void *in, DWORD n, void *out, DWORD cap, DWORD *ret) {
    unsigned char o[512];
    int rs = 0;
    DWORD k = device(h->r, h->s, in, n, o, &rs);
    LONG rv = OK;
    if (ret) *ret = k;
    if (out && cap < k) rv = E_INSUFFICIENT_BUFFER;
    else if (out) memcpy(out, o, k);
    if (rs) restart(h->r); /* the answer goes first, then the reader restarts */
    return rv;
}

/* ---- the PC/SC API ---- */

EXPORT LONG SCardEstablishContext(DWORD dwScope, const void *r1, const void *r2, SCARDCONTEXT *phContext) {
    context_t *c;
    (void)dwScope, (void)r1, (void)r2;
    if (!phContext) return E_INVALID_PARAMETER;
    enter();
    if (!(c = malloc(sizeof *c))) return leave(E_INVALID_PARAMETER);
    *c = (context_t){contexts, next_id++, 0};
    contexts = c;
    *phContext = c->id;
    return leave(OK);
}

EXPORT LONG SCardReleaseContext(SCARDCONTEXT hContext) {
    context_t **pc, *c; handle_t *h, *n;
    pthread_mutex_lock(&mu);
    for (pc = &contexts; *pc && (*pc)->id != hContext; pc = &(*pc)->next) {}
    if (!(c = *pc)) return leave(E_INVALID_HANDLE);
    *pc = c->next;
    free(c);
    for (h = handles; h; h = n) {
        n = h->next;
        if (h->ctx == hContext) drop_handle(h);
    }
    pthread_cond_broadcast(&cv); /* a GetStatusChange blocked on it returns E_CANCELLED */
    return leave(OK);
}

EXPORT LONG SCardIsValidContext(SCARDCONTEXT hContext) {
    pthread_mutex_lock(&mu);
    return leave(find_ctx(hContext) ? OK : E_INVALID_HANDLE);
}

EXPORT LONG SCardFreeMemory(SCARDCONTEXT hContext, const void *pvMem) {
    (void)hContext;
    free((void *)pvMem);
    return OK;
}

EXPORT LONG SCardListReaders(SCARDCONTEXT hContext, const char *mszGroups, char *mszReaders, DWORD *pcchReaders) {
    reader_t *r; size_t n = 0; char *m, *p; int s; LONG rv;
    (void)mszGroups;
    enter();
    if (!find_ctx(hContext)) return leave(E_INVALID_HANDLE);
    if (!pcchReaders) return leave(E_INVALID_PARAMETER);
    for (r = readers; r; r = r->next)
        for (s = 0; s < 2; s++)
            if (visible(r, s)) n += strlen(slot_name(r, s)) + 1;
    if (!n) return leave(E_NO_READERS_AVAILABLE);
    if (!(p = m = malloc(n + 1))) return leave(E_INVALID_PARAMETER);
    for (r = readers; r; r = r->next)
        for (s = 0; s < 2; s++)
            if (visible(r, s)) p += strlen(strcpy(p, slot_name(r, s))) + 1;
    *p = 0;
    rv = put(mszReaders, pcchReaders, m, n + 1);
    free(m);
    return leave(rv);
}

EXPORT LONG SCardCancel(SCARDCONTEXT hContext) {
    context_t *c;
    pthread_mutex_lock(&mu);
    if (!(c = find_ctx(hContext))) return leave(E_INVALID_HANDLE);
    c->cancel++;
    pthread_cond_broadcast(&cv);
    return leave(OK);
}

/* Fills the event states; returns 1 if any entry differs from what the caller knows. */
static int scan(SCARD_READERSTATE *rs, DWORD n) {
    const unsigned char *a; DWORD i, w, cur, mask, len; reader_t *r; int s, any = 0;
    for (i = 0; i < n; i++) {
        if ((cur = rs[i].dwCurrentState) & ST_IGNORE) continue;
        rs[i].cbAtr = 0;
        if (rs[i].szReader && !strcmp(rs[i].szReader, PNP_NAME)) {
            w = (DWORD)pnp << 16;
            mask = 0xFFFF0000;
        } else {
            /* the event counter is compared only when the caller passes one back */
            mask = ST_UNKNOWN | ST_UNAVAILABLE | ST_EMPTY | ST_PRESENT | ((cur & 0xFFFF0000) ? 0xFFFF0000 : 0);
            if (!(r = find_slot(rs[i].szReader, &s)) || !visible(r, s)) {
                w = ST_UNKNOWN | ST_UNAVAILABLE;
            } else {
                len = card(r, s, &a);
                w = (len ? ST_PRESENT : ST_EMPTY) | (DWORD)r->slot[s].events << 16;
                memcpy(rs[i].rgbAtr, a, len);
                rs[i].cbAtr = len;
            }
        }
        if ((w ^ cur) & mask) w |= ST_CHANGED, any = 1;
        rs[i].dwEventState = w;
    }
    return any;
}

EXPORT LONG SCardGetStatusChange(SCARDCONTEXT hContext, DWORD dwTimeout, SCARD_READERSTATE *rgReaderStates,
                                 DWORD cReaders) {
    int forever = dwTimeout >= 0xFFFFFFFFUL;
    long long end = now_ms() + (forever ? 0 : (long long)dwTimeout), left;
    context_t *c;
    unsigned cancel;
    enter();
    if (!(c = find_ctx(hContext))) return leave(E_INVALID_HANDLE);
    if (cReaders && !rgReaderStates) return leave(E_INVALID_PARAMETER);
    cancel = c->cancel;
    for (;;) {
        if (scan(rgReaderStates, cReaders)) return leave(OK);
        left = forever ? 50 : end - now_ms();
        if (left <= 0) return leave(E_TIMEOUT);
        wait_ms(left < 50 ? left : 50); /* short slices: restarts end by time */
        if (!(c = find_ctx(hContext)) || c->cancel != cancel) return leave(E_CANCELLED);
        refresh();
    }
}

EXPORT LONG SCardConnect(SCARDCONTEXT hContext, const char *szReader, DWORD dwShareMode, DWORD dwPreferredProtocols,
                         SCARDHANDLE *phCard, DWORD *pdwActiveProtocol) {
    reader_t *r; handle_t *h; DWORD proto; LONG rv; int s;
    enter();
    if (!find_ctx(hContext)) return leave(E_INVALID_HANDLE);
    if (!szReader || !phCard) return leave(E_INVALID_PARAMETER);
    if (!(r = find_slot(szReader, &s)) || !r->in_file || (s && !r->se_on)) return leave(E_UNKNOWN_READER);
    if (r->restarting) return leave(E_READER_UNAVAILABLE);
    if ((rv = admit(r, s, dwShareMode, dwPreferredProtocols, NULL, &proto))) return leave(rv);
    if (!(h = malloc(sizeof *h))) return leave(E_INVALID_PARAMETER);
    *h = (handle_t){handles, next_id++, hContext, r, s, r->gen, r->slot[s].card_id, dwShareMode, proto};
    handles = h;
    *phCard = h->id;
    if (pdwActiveProtocol) *pdwActiveProtocol = proto;
    return leave(OK);
}

EXPORT LONG SCardReconnect(SCARDHANDLE hCard, DWORD dwShareMode, DWORD dwPreferredProtocols, DWORD dwInitialization,
                           DWORD *pdwActiveProtocol) {
    handle_t *h; DWORD proto; LONG rv;
    enter();
    if ((rv = get_handle(hCard, &h))) return leave(rv);
    if (dwInitialization > DISP_EJECT) return leave(E_INVALID_VALUE);
    if ((rv = admit(h->r, h->s, dwShareMode, dwPreferredProtocols, h, &proto))) return leave(rv);
    h->mode = dwShareMode;
    h->proto = proto;
    h->card_id = h->r->slot[h->s].card_id;
    if (dwInitialization == DISP_RESET || dwInitialization == DISP_UNPOWER) reset(h->r, h->s);
    if (pdwActiveProtocol) *pdwActiveProtocol = proto;
    return leave(OK);
}

EXPORT LONG SCardDisconnect(SCARDHANDLE hCard, DWORD dwDisposition) {
    handle_t *h; LONG rv;
    enter();
    if ((rv = get_handle(hCard, &h)) == E_INVALID_HANDLE) return leave(rv);
    if (!rv && (dwDisposition == DISP_RESET || dwDisposition == DISP_UNPOWER)) reset(h->r, h->s);
    drop_handle(h);
    return leave(rv ? E_INVALID_HANDLE : OK); /* a stale handle is freed all the same */
}

EXPORT LONG SCardStatus(SCARDHANDLE hCard, char *szReaderName, DWORD *pcchReaderLen, DWORD *pdwState,
                        DWORD *pdwProtocol, unsigned char *pbAtr, DWORD *pcbAtrLen) {
    const unsigned char *a; const char *name; handle_t *h; LONG rv, rv2 = OK; DWORD n;
    enter();
    if ((rv = get_handle(hCard, &h))) return leave(rv);
    if (removed(h)) return leave(W_REMOVED_CARD);
    n = card(h->r, h->s, &a);
    name = slot_name(h->r, h->s);
    if (pdwState) *pdwState = n ? CARD_CONNECTED : CARD_ABSENT;
    if (pdwProtocol) *pdwProtocol = h->proto;
    if (pcchReaderLen) rv = put(szReaderName, pcchReaderLen, name, strlen(name) + 1);
    if (pcbAtrLen) rv2 = put(pbAtr, pcbAtrLen, a, n);
    return leave(rv ? rv : rv2);
}

EXPORT LONG SCardControl(SCARDHANDLE hCard, DWORD dwControlCode, const void *pbSendBuffer, DWORD cbSendLength,
                         void *pbRecvBuffer, DWORD cbRecvLength, DWORD *lpBytesReturned) {
    handle_t *h; LONG rv;
    enter();
    if ((rv = get_handle(hCard, &h))) return leave(rv);
    if (dwControlCode != CTL_ESCAPE) return leave(E_UNSUPPORTED_FEATURE);
    if (!pbSendBuffer && cbSendLength) return leave(E_INVALID_PARAMETER);
    return leave(run(h, pbSendBuffer, cbSendLength, pbRecvBuffer, cbRecvLength, lpBytesReturned));
}

EXPORT LONG SCardTransmit(SCARDHANDLE hCard, const SCARD_IO_REQUEST *pioSendPci, const unsigned char *pbSendBuffer,
                          DWORD cbSendLength, SCARD_IO_REQUEST *pioRecvPci, unsigned char *pbRecvBuffer,
                          DWORD *pcbRecvLength) {
    handle_t *h; LONG rv;
    enter();
    if ((rv = get_handle(hCard, &h))) return leave(rv);
    if (!pioSendPci || !pbSendBuffer || !cbSendLength || !pcbRecvLength) return leave(E_INVALID_PARAMETER);
    if (h->mode == SHARE_DIRECT) return leave(E_PROTO_MISMATCH);
    if (removed(h)) return leave(W_REMOVED_CARD);
    if (pioSendPci->dwProtocol != h->proto) return leave(E_PROTO_MISMATCH);
    if (pioRecvPci) {
        pioRecvPci->dwProtocol = h->proto;
        pioRecvPci->cbPciLength = sizeof *pioRecvPci;
    }
    return leave(run(h, pbSendBuffer, cbSendLength, pbRecvBuffer, *pcbRecvLength, pcbRecvLength));
}

static attr_t **find_attr(slot_t *s, DWORD id) {
    attr_t **pa;
    for (pa = &s->attrs; *pa && (*pa)->id != id; pa = &(*pa)->next) {}
    return pa;
}

EXPORT LONG SCardGetAttrib(SCARDHANDLE hCard, DWORD dwAttrId, unsigned char *pbAttr, DWORD *pcbAttrLen) {
    const unsigned char *a; handle_t *h; attr_t *at; LONG rv; DWORD n;
    enter();
    if ((rv = get_handle(hCard, &h))) return leave(rv);
    if (dwAttrId == ATTR_VENDOR_NAME) return leave(put(pbAttr, pcbAttrLen, h->r->vendor, strlen(h->r->vendor)));
    if (dwAttrId == ATTR_ATR_STRING) {
        n = card(h->r, h->s, &a);
        return leave(n ? put(pbAttr, pcbAttrLen, a, n) : E_NO_SMARTCARD);
    }
    if (!(at = *find_attr(&h->r->slot[h->s], dwAttrId))) return leave(E_UNSUPPORTED_FEATURE);
    return leave(put(pbAttr, pcbAttrLen, at->data, at->len));
}

EXPORT LONG SCardSetAttrib(SCARDHANDLE hCard, DWORD dwAttrId, const unsigned char *pbAttr, DWORD cbAttrLen) {
    attr_t **pa, *at; handle_t *h; LONG rv;
    enter();
    if ((rv = get_handle(hCard, &h))) return leave(rv);
    if (!pbAttr && cbAttrLen) return leave(E_INVALID_PARAMETER);
    if (dwAttrId == ATTR_VENDOR_NAME || dwAttrId == ATTR_ATR_STRING) return leave(E_UNSUPPORTED_FEATURE); /* read-only */
    if (!(at = malloc(sizeof *at + cbAttrLen))) return leave(E_INVALID_PARAMETER);
    at->id = dwAttrId;
    at->len = cbAttrLen;
    if (cbAttrLen) memcpy(at->data, pbAttr, cbAttrLen);
    pa = find_attr(&h->r->slot[h->s], dwAttrId);
    at->next = *pa ? (*pa)->next : NULL;
    free(*pa);
    *pa = at;
    return leave(OK);
}

EXPORT LONG SCardBeginTransaction(SCARDHANDLE hCard) {
    handle_t *h;
    enter();
    return leave(get_handle(hCard, &h));
}

EXPORT LONG SCardEndTransaction(SCARDHANDLE hCard, DWORD dwDisposition) {
    handle_t *h;
    (void)dwDisposition;
    enter();
    return leave(get_handle(hCard, &h));
}

EXPORT const char *pcsc_stringify_error(const LONG pcscError) {
    static const struct { LONG code; const char *text; } t[] = {
        {OK, "Command successful."},
        {E_CANCELLED, "Command cancelled."},
        {E_INVALID_HANDLE, "Invalid handle."},
        {E_INVALID_PARAMETER, "Invalid parameter given."},
        {E_INSUFFICIENT_BUFFER, "Insufficient buffer."},
        {E_UNKNOWN_READER, "Unknown reader specified."},
        {E_TIMEOUT, "Command timeout."},
        {E_SHARING_VIOLATION, "Sharing violation."},
        {E_NO_SMARTCARD, "No smart card inserted."},
        {E_PROTO_MISMATCH, "Card protocol mismatch."},
        {E_INVALID_VALUE, "Invalid value given."},
        {E_NOT_TRANSACTED, "Transaction failed."},
        {E_READER_UNAVAILABLE, "Reader is unavailable."},
        {E_UNSUPPORTED_FEATURE, "Feature not supported."},
        {E_NO_READERS_AVAILABLE, "Cannot find a smart card reader."},
        {W_REMOVED_CARD, "Card was removed."},
    };
    size_t i;
    for (i = 0; i < sizeof t / sizeof t[0]; i++)
        if ((t[i].code & 0xFFFFFFFF) == (pcscError & 0xFFFFFFFF)) return t[i].text;
    return "Unknown error.";
}
