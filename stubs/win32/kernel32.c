/*
 * Ersatz für die Gerätezugriffe von kernel32.dll unter Mono (Linux): nur die Aufrufe und
 * Steuercodes, die Hilfen, Platten, Engine.PlattenGeraet, Engine.VolumeSperre, Rippen und
 * Laufwerke senden. Platten, Sticks und optische Laufwerke sind Abbilddateien im Ordner
 * WIN32_GERAETE (siehe geraete.h); jeder Aufruf antwortet, wie Windows für ein solches Gerät
 * antwortet. Mono sucht libkernel32.so neben TallaNex.exe.
 */
#include <ctype.h>
#include <pthread.h>
#include "geraete.h"

#define ART(h) ((long)(h) & ~0xFFFFL)
#define NR(h) ((int)((long)(h) & 0xFFFF))

/* OVERLAPPED: die Stelle des Zugriffs steht in Offset und OffsetHigh. */
typedef struct
{
    intptr_t intern, internHoch;
    uint32_t stelle, stelleHoch;
    intptr_t ereignis;
} Overlapped;

/* Eine Audio-CD aus ihrem Cue-Blatt: die Spuren und die .bin-Dateien, die auf der CD einander folgen. */
typedef struct
{
    int spuren, nr[99], daten[99];
    long anfang[99]; /* Sektor (1/75 s) von INDEX 01 */
    int dateien;
    long ab[17];     /* erster Sektor je Datei; ab[dateien] ist der Lead-out */
    char datei[16][PFAD];
} Cd;

static int fehler(int code)
{
    errno = code;
    return 0;
}

/* Das Abbild hinter optischem Laufwerk nr; 0, wenn es keins gibt. */
static int cd_abbild(int nr, char *pfad, int *audio)
{
    if (nr < ERSTER_ANHANG) return ordner_laufwerk('A' + nr, pfad, audio);
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (int i = 0; i < n; i++)
        if (a[i].nr == nr) { strcpy(pfad, a[i].pfad); *audio = 0; return 1; }
    return 0;
}

static void platte_pfad(int nr, char *pfad)
{
    snprintf(pfad, PFAD, "%s/PhysicalDrive%d.img", ordner(), nr);
}

static int volume_nr(const char *v, unsigned *nr)
{
    return (!strncmp(v, "\\\\?\\", 4) || !strncmp(v, "\\\\.\\", 4))
        && sscanf(v + 4, "Volume{00000000-0000-0000-0000-%12x}", nr) == 1;
}

/* Die Buchstaben von optischem Laufwerk nr. */
static uint32_t buchstaben_von(int nr)
{
    if (nr < ERSTER_ANHANG) return 1u << nr;
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (int i = 0; i < n; i++)
        if (a[i].nr == nr) return a[i].buchstaben;
    return 0;
}

static int laufwerk_von(int b)
{
    char pfad[PFAD];
    int audio;
    if (ordner_laufwerk('A' + b, pfad, &audio)) return b;
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (int i = 0; i < n; i++)
        if (a[i].buchstaben & 1u << b) return a[i].nr;
    return -1;
}

intptr_t CreateFileW(const uint16_t *name16, uint32_t zugriff, uint32_t teilen, void *sicherheit,
    uint32_t anlage, uint32_t flags, intptr_t vorlage)
{
    char name[PFAD], pfad[PFAD];
    unsigned nr;
    int audio;
    utf8(name16, name, sizeof name);
    if (ordner() && !strncmp(name, "\\\\.\\", 4))
    {
        if (sscanf(name + 4, "PhysicalDrive%u", &nr) == 1 && nr < 0x10000)
        {
            platte_pfad(nr, pfad);
            if (groesse(pfad) >= 0) return GRIFF_PLATTE + nr;
        }
        int b = toupper((unsigned char)name[4]) - 'A';
        if (strlen(name) == 6 && name[5] == ':' && b >= 0 && b < 26 && (b = laufwerk_von(b)) >= 0)
            return GRIFF_CDROM + b;
    }
    if (ordner() && volume_nr(name, &nr) && nr < 0x10000 && cd_abbild(nr, pfad, &audio))
        return GRIFF_CDROM + nr;
    fehler(ERROR_FILE_NOT_FOUND);
    return -1;
}

/* Platten in 512-Byte-, Discs in 2048-Byte-Sektoren, ab einer Sektorgrenze, wie ungepuffert unter Windows. */
static int zugriff(intptr_t h, void *puffer, uint32_t anzahl, uint32_t *erledigt, Overlapped *ov, int schreiben)
{
    char pfad[PFAD];
    int audio = 0, sektor = 512;
    if (erledigt) *erledigt = 0;
    if (ART(h) == GRIFF_PLATTE) platte_pfad(NR(h), pfad);
    else if (ART(h) == GRIFF_CDROM && cd_abbild(NR(h), pfad, &audio)) sektor = 2048;
    else return fehler(ERROR_INVALID_HANDLE);
    if (sektor == 2048 && schreiben) return fehler(ERROR_WRITE_PROTECT);
    if (audio) return fehler(ERROR_INVALID_FUNCTION);
    if (!ov) return fehler(ERROR_INVALID_PARAMETER);
    long stelle = (long)ov->stelleHoch << 32 | ov->stelle, laenge = groesse(pfad);
    if (stelle % sektor || anzahl % sektor) return fehler(ERROR_INVALID_PARAMETER);
    if (stelle >= laenge || (schreiben && stelle + anzahl > laenge)) return fehler(ERROR_SECTOR_NOT_FOUND);
    int fd = open(pfad, schreiben ? O_WRONLY : O_RDONLY);
    if (fd < 0) return fehler(ERROR_NOT_READY);
    ssize_t n = schreiben ? pwrite(fd, puffer, anzahl, stelle) : pread(fd, puffer, anzahl, stelle);
    close(fd);
    if (n < 0) return fehler(ERROR_NOT_READY);
    if (erledigt) *erledigt = (uint32_t)n;
    return 1;
}

int ReadFile(intptr_t h, void *puffer, uint32_t anzahl, uint32_t *gelesen, Overlapped *ov)
{
    return zugriff(h, puffer, anzahl, gelesen, ov, 0);
}

int WriteFile(intptr_t h, const void *puffer, uint32_t anzahl, uint32_t *geschrieben, Overlapped *ov)
{
    return zugriff(h, (void *)puffer, anzahl, geschrieben, ov, 1);
}

int FlushFileBuffers(intptr_t h)
{
    char pfad[PFAD];
    if (ART(h) == GRIFF_CDROM) return 1;
    if (ART(h) != GRIFF_PLATTE) return fehler(ERROR_INVALID_HANDLE);
    platte_pfad(NR(h), pfad);
    int fd = open(pfad, O_WRONLY);
    int ok = fd >= 0 && fsync(fd) == 0;
    if (fd >= 0) close(fd);
    return ok ? 1 : fehler(ERROR_NOT_READY);
}

/* Liest FILE, TRACK und INDEX 01 des Cue-Blatts; die Dateien liegen neben ihm. */
static Cd *cd_lesen(const char *cue)
{
    FILE *f = fopen(cue, "r");
    if (!f) return NULL;
    Cd *c = calloc(1, sizeof(Cd));
    char zeile[PFAD], typ[32];
    const char *schraeg = strrchr(cue, '/');
    int ordnerLaenge = schraeg ? (int)(schraeg - cue + 1) : 0, nr, m, s, fr;
    while (c && fgets(zeile, sizeof zeile, f))
    {
        char *z = zeile;
        while (*z == ' ' || *z == '\t') z++;
        if (!strncmp(z, "FILE ", 5) && c->dateien < 16)
        {
            char *name = z + 5, *ende;
            if (*name == '"') ende = strchr(++name, '"');
            else ende = strchr(name, ' ');
            if (!ende) continue;
            *ende = 0;
            snprintf(c->datei[c->dateien], PFAD, "%.*s%s", ordnerLaenge, cue, name);
            long l = groesse(c->datei[c->dateien]);
            c->ab[c->dateien + 1] = c->ab[c->dateien] + (l > 0 ? l / 2352 : 0);
            c->dateien++;
        }
        else if (sscanf(z, "TRACK %d %31s", &nr, typ) == 2 && c->dateien > 0 && c->spuren < 99)
        {
            c->nr[c->spuren] = nr;
            c->daten[c->spuren] = strcmp(typ, "AUDIO") != 0;
            c->anfang[c->spuren++] = c->ab[c->dateien - 1];
        }
        else if (sscanf(z, "INDEX 01 %d:%d:%d", &m, &s, &fr) == 3 && c->spuren > 0)
            c->anfang[c->spuren - 1] = c->ab[c->dateien - 1] + (m * 60L + s) * 75 + fr;
    }
    fclose(f);
    return c;
}

static void msf(uint8_t *eintrag, long sektor)
{
    sektor += 150;
    eintrag[5] = sektor / 4500;
    eintrag[6] = sektor / 75 % 60;
    eintrag[7] = sektor % 75;
}

/* CDROM_TOC: Länge, erste und letzte Spur, je Spur Control/ADR, Nummer und Anfang, dann der Lead-out (0xAA). */
static uint32_t toc(const Cd *c, long isoSektoren, uint8_t *o, uint32_t ausLaenge)
{
    int n = c ? c->spuren : 1;
    uint32_t laenge = 4 + 8 * (n + 1);
    if (ausLaenge < laenge) return 0;
    memset(o, 0, laenge);
    o[0] = (laenge - 2) >> 8;
    o[1] = (laenge - 2) & 0xFF;
    o[2] = c ? c->nr[0] : 1;
    o[3] = c ? c->nr[n - 1] : 1;
    for (int i = 0; i <= n; i++)
    {
        uint8_t *e = o + 4 + 8 * i;
        int k = i < n ? i : n - 1;
        e[1] = 0x10 | (!c || c->daten[k] ? 4 : 0);
        e[2] = i == n ? 0xAA : c ? c->nr[i] : 1;
        msf(e, i == n ? (c ? c->ab[c->dateien] : isoSektoren) : c ? c->anfang[i] : 0);
    }
    return laenge;
}

/* Sektoren zu 2352 Bytes aus den .bin-Dateien. */
static int cd_roh(const Cd *c, long sektor, uint32_t anzahl, uint8_t *o)
{
    for (uint32_t i = 0; i < anzahl; i++, sektor++, o += 2352)
    {
        int d = 0;
        while (d < c->dateien && sektor >= c->ab[d + 1]) d++;
        if (sektor < 0 || d == c->dateien) return 0;
        int fd = open(c->datei[d], O_RDONLY);
        ssize_t n = fd < 0 ? -1 : pread(fd, o, 2352, (sektor - c->ab[d]) * 2352L);
        if (fd >= 0) close(fd);
        if (n != 2352) return 0;
    }
    return 1;
}

/* STORAGE_DEVICE_DESCRIPTOR eines USB-Sticks; als Produkt steht der Name der Abbilddatei. */
static uint32_t stick(int nr, uint8_t *o, uint32_t ausLaenge)
{
    char produkt[32];
    snprintf(produkt, sizeof produkt, "PhysicalDrive%d.img", nr);
    uint32_t laenge = 40 + strlen(produkt) + 1, *w = (uint32_t *)o;
    if (ausLaenge < laenge) return 0;
    memset(o, 0, laenge);
    w[0] = w[1] = laenge; /* Version, Size */
    o[10] = 1;            /* RemovableMedia */
    w[4] = 40;            /* ProductIdOffset */
    w[7] = 7;             /* BusType: USB */
    strcpy((char *)o + 40, produkt);
    return laenge;
}

/* Ein Steuercode an Gerät h; gibt den Fehlercode zurück, 0 bei Erfolg. */
static int steuern(intptr_t h, uint32_t code, const uint8_t *ein, uint32_t einLaenge,
    uint8_t *o, uint32_t ausLaenge, uint32_t *n)
{
    char pfad[PFAD];
    int audio = 0, nr = NR(h), platte = ART(h) == GRIFF_PLATTE;
    if (platte) platte_pfad(nr, pfad);
    else if (ART(h) != GRIFF_CDROM || !cd_abbild(nr, pfad, &audio)) return ERROR_INVALID_HANDLE;
    long laenge = groesse(pfad);
    uint32_t *w = (uint32_t *)o;
    Cd *c = audio ? cd_lesen(pfad) : NULL;
    int f = 0;
    if (audio && !c) return ERROR_NOT_READY;
    switch (code)
    {
    case 0x002D1080: /* IOCTL_STORAGE_GET_DEVICE_NUMBER: Geräteart, Nummer, Partition */
        if (ausLaenge < 12) { f = ERROR_INSUFFICIENT_BUFFER; break; }
        w[0] = platte ? 7 : 2; /* FILE_DEVICE_DISK, FILE_DEVICE_CD_ROM */
        w[1] = nr;
        w[2] = platte ? 0 : 0xFFFFFFFF;
        *n = 12;
        break;
    case 0x002D1400: /* IOCTL_STORAGE_QUERY_PROPERTY: StorageDeviceProperty, PropertyStandardQuery */
        if (!platte) f = ERROR_INVALID_FUNCTION;
        else if (einLaenge < 8 || ((const uint32_t *)ein)[0] || ((const uint32_t *)ein)[1]) f = ERROR_NOT_SUPPORTED;
        else if (!(*n = stick(nr, o, ausLaenge))) f = ERROR_INSUFFICIENT_BUFFER;
        break;
    case 0x000700A0: /* IOCTL_DISK_GET_DRIVE_GEOMETRY_EX: DISK_GEOMETRY und DiskSize */
        if (!platte) { f = ERROR_INVALID_FUNCTION; break; }
        if (ausLaenge < 32) { f = ERROR_INSUFFICIENT_BUFFER; break; }
        memset(o, 0, 32);
        *(int64_t *)o = laenge / (255 * 63 * 512);
        w[2] = 11; /* RemovableMedia */
        w[3] = 255;
        w[4] = 63;
        w[5] = 512;
        *(int64_t *)(o + 24) = laenge;
        *n = 32;
        break;
    case 0x0007405C: /* IOCTL_DISK_GET_LENGTH_INFO; eine Audio-CD meldet ihre Kapazität in 2048er-Sektoren */
        if (ausLaenge < 8) { f = ERROR_INSUFFICIENT_BUFFER; break; }
        *(int64_t *)o = c ? c->ab[c->dateien] * 2048 : laenge;
        *n = 8;
        break;
    case 0x00070140: /* IOCTL_DISK_UPDATE_PROPERTIES */
    case 0x00090018: /* FSCTL_LOCK_VOLUME */
    case 0x0009001C: /* FSCTL_UNLOCK_VOLUME */
    case 0x00090020: /* FSCTL_DISMOUNT_VOLUME */
    case 0x00090083: /* FSCTL_ALLOW_EXTENDED_DASD_IO */
        break;
    case 0x00024000: /* IOCTL_CDROM_READ_TOC */
        if (platte) f = ERROR_INVALID_FUNCTION;
        else if (c && c->spuren == 0) f = ERROR_NOT_READY;
        else if (!(*n = toc(c, laenge / 2048, o, ausLaenge))) f = ERROR_INSUFFICIENT_BUFFER;
        break;
    case 0x0002403E: /* IOCTL_CDROM_RAW_READ: RAW_READ_INFO (Stelle in 2048er-Sektoren, Anzahl, 2 = CDDA) */
    {
        if (!c || einLaenge < 16 || ((const int32_t *)ein)[3] != 2) { f = ERROR_INVALID_FUNCTION; break; }
        uint32_t anzahl = ((const uint32_t *)ein)[2];
        if (ausLaenge < anzahl * 2352) f = ERROR_INSUFFICIENT_BUFFER;
        else if (!cd_roh(c, *(const int64_t *)ein / 2048, anzahl, o)) f = ERROR_SECTOR_NOT_FOUND;
        else *n = anzahl * 2352;
        break;
    }
    case 0x00335140: /* IOCTL_DVD_READ_STRUCTURE, Copyright-Descriptor: eine Abbilddatei trägt keinen Schutz */
        if (platte || c || einLaenge < 24 || ((const int32_t *)ein)[2] != 1) { f = ERROR_INVALID_FUNCTION; break; }
        if (ausLaenge < 8) { f = ERROR_INSUFFICIENT_BUFFER; break; }
        memset(o, 0, 8);
        o[1] = 6;
        *n = 8;
        break;
    default: /* auch IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS: das Volume einer Disc liegt auf keiner Platte */
        f = ERROR_INVALID_FUNCTION;
    }
    free(c);
    return f;
}

int DeviceIoControl(intptr_t h, uint32_t code, const void *ein, uint32_t einLaenge, void *aus,
    uint32_t ausLaenge, uint32_t *geliefert, void *ov)
{
    uint32_t n = 0;
    int f = steuern(h, code, ein, einLaenge, aus, ausLaenge, &n);
    if (geliefert) *geliefert = n;
    return f ? fehler(f) : 1;
}

/* Volume-Suchen: jede hält die Nummern der Laufwerke, wie sie beim Anfang waren. */
static struct { int benutzt, anzahl, pos, nr[ERSTER_ANHANG + MAX_ANHAENGE]; } suchen[16];
static pthread_mutex_t suchSperre = PTHREAD_MUTEX_INITIALIZER;

int FindNextVolumeW(intptr_t h, uint16_t *puffer, int laenge)
{
    int s = NR(h);
    if (ART(h) != GRIFF_SUCHE || s >= 16 || !suchen[s].benutzt) return fehler(ERROR_INVALID_HANDLE);
    if (suchen[s].pos == suchen[s].anzahl) return fehler(ERROR_NO_MORE_FILES);
    char name[64];
    snprintf(name, sizeof name, "\\\\?\\Volume{00000000-0000-0000-0000-%012x}\\", suchen[s].nr[suchen[s].pos]);
    if ((int)strlen(name) >= laenge) return fehler(ERROR_FILENAME_EXCED_RANGE);
    utf16(name, puffer);
    suchen[s].pos++;
    return 1;
}

int FindVolumeClose(intptr_t h)
{
    if (ART(h) != GRIFF_SUCHE || NR(h) >= 16) return fehler(ERROR_INVALID_HANDLE);
    suchen[NR(h)].benutzt = 0;
    return 1;
}

intptr_t FindFirstVolumeW(uint16_t *puffer, int laenge)
{
    char pfad[PFAD];
    int audio, s;
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    pthread_mutex_lock(&suchSperre);
    for (s = 0; s < 16 && suchen[s].benutzt; s++) { }
    if (s < 16)
    {
        suchen[s].anzahl = suchen[s].pos = 0;
        for (int b = 0; b < 26; b++)
            if (ordner_laufwerk('A' + b, pfad, &audio)) suchen[s].nr[suchen[s].anzahl++] = b;
        for (int i = 0; i < n; i++) suchen[s].nr[suchen[s].anzahl++] = a[i].nr;
        suchen[s].benutzt = suchen[s].anzahl > 0;
    }
    pthread_mutex_unlock(&suchSperre);
    if (s == 16) { fehler(ERROR_NOT_ENOUGH_MEMORY); return -1; }
    if (!suchen[s].benutzt) { fehler(ERROR_NO_MORE_FILES); return -1; }
    if (!FindNextVolumeW(GRIFF_SUCHE + s, puffer, laenge)) { suchen[s].benutzt = 0; return -1; }
    return GRIFF_SUCHE + s;
}

/* Die Buchstaben des Volumes als «X:\», jede mit Null, am Ende noch eine Null. */
int GetVolumePathNamesForVolumeNameW(const uint16_t *volume, uint16_t *namen, int laenge, int *noetig)
{
    char v[PFAD], pfad[PFAD];
    unsigned nr;
    int audio, k = 0;
    utf8(volume, v, sizeof v);
    if (!volume_nr(v, &nr) || nr >= 0x10000 || !cd_abbild(nr, pfad, &audio)) return fehler(ERROR_FILE_NOT_FOUND);
    uint32_t maske = buchstaben_von(nr);
    uint16_t liste[26 * 4 + 1];
    for (int b = 0; b < 26; b++)
        if (maske & 1u << b)
        {
            liste[k++] = 'A' + b;
            liste[k++] = ':';
            liste[k++] = '\\';
            liste[k++] = 0;
        }
    liste[k++] = 0;
    if (noetig) *noetig = k;
    if (k > laenge) return fehler(ERROR_MORE_DATA);
    memcpy(namen, liste, k * sizeof(uint16_t));
    return 1;
}

/* «X:\» → Nummer des Buchstabens, sonst -1. */
static int buchstabe(const uint16_t *punkt16)
{
    char p[PFAD];
    utf8(punkt16, p, sizeof p);
    int b = toupper((unsigned char)p[0]) - 'A';
    return strlen(p) == 3 && p[1] == ':' && p[2] == '\\' && b >= 0 && b < 26 ? b : -1;
}

/* Nur angehängte Abbilder bekommen Buchstaben; die Laufwerke im Ordner tragen ihren Namen. */
int SetVolumeMountPointW(const uint16_t *punkt, const uint16_t *volume)
{
    char v[PFAD];
    unsigned nr;
    int b = buchstabe(punkt), i, f = 0;
    utf8(volume, v, sizeof v);
    if (b < 0 || !volume_nr(v, &nr)) return fehler(ERROR_INVALID_PARAMETER);
    int s = sperren();
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (i = 0; i < n && a[i].nr != (int)nr; i++) { }
    if (i == n) f = ERROR_INVALID_PARAMETER;
    else if (belegte_buchstaben() & 1u << b) f = ERROR_ALREADY_ASSIGNED;
    else
    {
        a[i].buchstaben |= 1u << b;
        anhaenge_schreiben(a, n);
    }
    entsperren(s);
    return f ? fehler(f) : 1;
}

int DeleteVolumeMountPointW(const uint16_t *punkt)
{
    int b = buchstabe(punkt), f = ERROR_INVALID_PARAMETER;
    if (b < 0) return fehler(f);
    int s = sperren();
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (int i = 0; i < n; i++)
        if (a[i].buchstaben & 1u << b)
        {
            a[i].buchstaben &= ~(1u << b);
            anhaenge_schreiben(a, n);
            f = 0;
        }
    entsperren(s);
    return f ? fehler(f) : 1;
}

uint32_t GetLogicalDrives(void)
{
    return belegte_buchstaben();
}
