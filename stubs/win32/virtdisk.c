/*
 * Ersatz für virtdisk.dll unter Mono (Linux): nur die Aufrufe, mit denen Laufwerke Abbilder
 * anhängt. Ein angehängtes ISO wird ein neues optisches Laufwerk \\.\CdRomN mit seinem
 * Volume (siehe geraete.h); den Buchstaben vergibt Laufwerke über SetVolumeMountPointW.
 * Was mit ATTACH_VIRTUAL_DISK_FLAG_PERMANENT_LIFETIME angehängt ist, steht mit seinen
 * Buchstaben in «angehaengt» im Ordner WIN32_GERAETE und überdauert den Prozess wie unter
 * Windows. VHD und VHDX kennt der Ersatz nicht. Mono sucht libvirtdisk.so neben TallaNex.exe.
 */
#include <pthread.h>
#include "geraete.h"

/* Die Codes, die Laufwerke prüft. */
#define FEHLER_KEIN_ABBILD 0xC03A0005u
#define FEHLER_SCHON_ANGEHAENGT 0xC03A0011u
#define FEHLER_NICHT_ANGEHAENGT 0xC03A0014u

typedef struct
{
    uint32_t geraet; /* 1: ISO */
    uint8_t hersteller[16];
} Speichertyp;

/* Die geöffneten Abbilder; der Griff ist ihr Platz in dieser Liste. */
static char geoeffnet[256][1024];
static int anzahl;
static pthread_mutex_t sperre = PTHREAD_MUTEX_INITIALIZER;

static const char *abbild(intptr_t griff)
{
    long i = griff - GRIFF_VIRTUELL;
    return i >= 0 && i < anzahl ? geoeffnet[i] : NULL;
}

/* Ein Abbild trägt im 16. Sektor die Kennung von ISO 9660 oder UDF. */
static int ist_abbild(const char *pfad)
{
    char kennung[5];
    int fd = open(pfad, O_RDONLY);
    ssize_t n = fd < 0 ? -1 : pread(fd, kennung, 5, 16 * 2048 + 1);
    if (fd >= 0) close(fd);
    return n == 5 && (!memcmp(kennung, "CD001", 5) || !memcmp(kennung, "BEA01", 5));
}

uint32_t OpenVirtualDisk(const Speichertyp *typ, const uint16_t *pfad16, uint32_t zugriff, uint32_t flags,
    void *param, intptr_t *griff)
{
    char pfad[PFAD], echt[PFAD];
    *griff = 0;
    if (typ->geraet != 1) return ERROR_NOT_SUPPORTED;
    utf8(pfad16, pfad, sizeof pfad);
    if (!realpath(pfad, echt)) return ERROR_FILE_NOT_FOUND;
    if (!ist_abbild(echt)) return FEHLER_KEIN_ABBILD;
    pthread_mutex_lock(&sperre);
    int i = 0;
    while (i < anzahl && strcmp(geoeffnet[i], echt)) i++;
    int frei = i < anzahl || (anzahl < 256 && strlen(echt) < sizeof geoeffnet[0]);
    if (i == anzahl && frei) strcpy(geoeffnet[anzahl++], echt);
    pthread_mutex_unlock(&sperre);
    if (!frei) return ERROR_NOT_ENOUGH_MEMORY;
    *griff = GRIFF_VIRTUELL + i;
    return 0;
}

/* Ohne ATTACH_VIRTUAL_DISK_FLAG_NO_DRIVE_LETTER (2) vergibt Windows den ersten freien Buchstaben ab D. */
uint32_t AttachVirtualDisk(intptr_t griff, void *sd, uint32_t flags, uint32_t anbieter, void *param, void *ov)
{
    const char *pfad = abbild(griff);
    if (!pfad) return ERROR_INVALID_HANDLE;
    if (!ordner()) return ERROR_NOT_READY;
    int s = sperren(), nr = ERSTER_ANHANG;
    uint32_t f = 0;
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (int i = 0; i < n; i++)
        if (!strcmp(a[i].pfad, pfad)) f = FEHLER_SCHON_ANGEHAENGT;
    for (int i = 0; i < n; i++)
        if (a[i].nr == nr) { nr++; i = -1; }
    if (!f && n == MAX_ANHAENGE) f = ERROR_NOT_ENOUGH_MEMORY;
    if (!f)
    {
        uint32_t belegt = belegte_buchstaben();
        a[n] = (Anhang){ .nr = nr, .pid = flags & 4 ? 0 : getpid() };
        strcpy(a[n].pfad, pfad);
        for (int b = 3; !(flags & 2) && b < 26; b++)
            if (!(belegt & 1u << b)) { a[n].buchstaben = 1u << b; break; }
        anhaenge_schreiben(a, n + 1);
    }
    entsperren(s);
    return f;
}

uint32_t DetachVirtualDisk(intptr_t griff, uint32_t flags, uint32_t anbieter)
{
    const char *pfad = abbild(griff);
    if (!pfad) return ERROR_INVALID_HANDLE;
    uint32_t f = FEHLER_NICHT_ANGEHAENGT;
    int s = sperren();
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (int i = 0; i < n; i++)
        if (!strcmp(a[i].pfad, pfad))
        {
            a[i] = a[--n];
            anhaenge_schreiben(a, n);
            f = 0;
            break;
        }
    entsperren(s);
    return f;
}

/* «\\.\CdRomN» des angehängten Abbilds; groesse zählt Bytes. */
uint32_t GetVirtualDiskPhysicalPath(intptr_t griff, uint32_t *groesse, uint16_t *pfad16)
{
    const char *pfad = abbild(griff);
    if (!pfad) return ERROR_INVALID_HANDLE;
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (int i = 0; i < n; i++)
        if (!strcmp(a[i].pfad, pfad))
        {
            char name[32];
            snprintf(name, sizeof name, "\\\\.\\CdRom%d", a[i].nr);
            uint32_t noetig = (strlen(name) + 1) * 2;
            if (*groesse < noetig) { *groesse = noetig; return ERROR_INSUFFICIENT_BUFFER; }
            utf16(name, pfad16);
            return 0;
        }
    return FEHLER_NICHT_ANGEHAENGT;
}
