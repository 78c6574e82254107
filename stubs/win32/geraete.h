/*
 * Gemeinsamer Teil der Ersatzbibliotheken kernel32.c und virtdisk.c (nur außerhalb von
 * Windows): die Geräte, die Windows sonst hätte, als Dateien in dem Ordner, den die
 * Umgebungsvariable WIN32_GERAETE nennt.
 *
 *   PhysicalDriveN.img   Platte N, ein USB-Stick (Bus USB, wechselbar), 512-Byte-Sektoren
 *   X.iso                optisches Laufwerk X mit dieser Daten-Disc
 *   X.cue (mit .bin)     optisches Laufwerk X mit dieser Audio-CD
 *   angehaengt           die angehängten Abbilder (virtdisk) und ihre Buchstaben
 *
 * Ein optisches Laufwerk X hat die Nummer X - 'A' (\\.\CdRomN), angehängte Abbilder die
 * Nummern ab 26. Jedes optische Laufwerk ist ein Volume \\?\Volume{00000000-…-N}\.
 * Die Griffe tragen Art und Nummer des Geräts in sich: Mono schließt sie mit seiner eigenen
 * Griffverwaltung, CloseHandle erreicht die Bibliothek nie.
 */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

/* Fehlercodes von Windows; Mono liest nach dem Aufruf errno als GetLastWin32Error. */
enum
{
    ERROR_INVALID_FUNCTION = 1, ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5,
    ERROR_INVALID_HANDLE = 6, ERROR_NOT_ENOUGH_MEMORY = 8, ERROR_NO_MORE_FILES = 18,
    ERROR_WRITE_PROTECT = 19, ERROR_NOT_READY = 21, ERROR_SECTOR_NOT_FOUND = 27,
    ERROR_NOT_SUPPORTED = 50, ERROR_ALREADY_ASSIGNED = 85, ERROR_INVALID_PARAMETER = 87,
    ERROR_INSUFFICIENT_BUFFER = 122, ERROR_FILENAME_EXCED_RANGE = 206, ERROR_MORE_DATA = 234,
};

#define GRIFF_PLATTE 0x71000000L   /* + Nummer der Platte */
#define GRIFF_CDROM 0x72000000L    /* + Nummer des optischen Laufwerks */
#define GRIFF_VIRTUELL 0x73000000L /* + Platz in der Liste geöffneter Abbilder (virtdisk.c) */
#define GRIFF_SUCHE 0x74000000L    /* + Platz der Volume-Suche (kernel32.c) */
#define ERSTER_ANHANG 26
#define MAX_ANHAENGE 32
#define PFAD 4096

typedef struct
{
    int nr;              /* CdRom-Nummer */
    uint32_t buchstaben; /* Bit 0 = A: */
    int pid;             /* 0: bleibt über das Prozessende (PERMANENT_LIFETIME) */
    char pfad[1024];     /* das Abbild */
} Anhang;

static const char *ordner(void)
{
    const char *o = getenv("WIN32_GERAETE");
    return o && *o ? o : NULL;
}

static void utf8(const uint16_t *w, char *aus, size_t groesse)
{
    size_t n = 0;
    while (w[n]) n++;
    char *ein = (char *)w;
    size_t rest = n * 2;
    iconv_t c = iconv_open("UTF-8", "UTF-16LE");
    aus[0] = 0;
    if (c == (iconv_t)-1) return;
    char *z = aus;
    size_t frei = groesse - 1;
    iconv(c, &ein, &rest, &z, &frei);
    *z = 0;
    iconv_close(c);
}

static void utf16(const char *a, uint16_t *w)
{
    while ((*w++ = (unsigned char)*a++)) { }
}

static long groesse(const char *pfad)
{
    struct stat s;
    return stat(pfad, &s) == 0 ? (long)s.st_size : -1;
}

/* Das Abbild im Ordner zu Laufwerk X: «X.iso» oder «X.cue»; audio sagt, welches. */
static int ordner_laufwerk(int buchstabe, char *pfad, int *audio)
{
    const char *o = ordner();
    if (!o) return 0;
    const char *endung[] = { "iso", "cue" };
    for (int i = 0; i < 2; i++)
        for (int k = 0; k < 2; k++)
        {
            snprintf(pfad, PFAD, "%s/%c.%s", o, k ? buchstabe | 0x20 : buchstabe, endung[i]);
            if (groesse(pfad) >= 0) { *audio = i; return 1; }
        }
    return 0;
}

static void anhang_datei(char *pfad, const char *name)
{
    snprintf(pfad, PFAD, "%s/%s", ordner(), name);
}

/* Die angehängten Abbilder; die eines beendeten Prozesses ohne PERMANENT_LIFETIME sind weg. */
static int anhaenge_lesen(Anhang *a)
{
    char pfad[PFAD];
    if (!ordner()) return 0;
    anhang_datei(pfad, "angehaengt");
    FILE *f = fopen(pfad, "r");
    if (!f) return 0;
    int n = 0;
    while (n < MAX_ANHAENGE &&
           fscanf(f, "%d %u %d %1023[^\n]\n", &a[n].nr, &a[n].buchstaben, &a[n].pid, a[n].pfad) == 4)
        if (a[n].pid == 0 || kill(a[n].pid, 0) == 0 || errno != ESRCH) n++;
    fclose(f);
    return n;
}

/* Schreibt die Liste neu, über eine neue Datei, damit Leser nie eine halbe sehen. */
static void anhaenge_schreiben(const Anhang *a, int n)
{
    char pfad[PFAD], neu[PFAD];
    anhang_datei(pfad, "angehaengt");
    anhang_datei(neu, "angehaengt.neu");
    FILE *f = fopen(neu, "w");
    if (!f) return;
    for (int i = 0; i < n; i++) fprintf(f, "%d %u %d %s\n", a[i].nr, a[i].buchstaben, a[i].pid, a[i].pfad);
    fclose(f);
    rename(neu, pfad);
}

/* Wer die Liste ändert, hält die Sperre, auch gegen andere Prozesse. */
static int sperren(void)
{
    char pfad[PFAD];
    anhang_datei(pfad, "angehaengt.sperre");
    int s = open(pfad, O_RDWR | O_CREAT, 0644);
    if (s >= 0) flock(s, LOCK_EX);
    return s;
}

static void entsperren(int s)
{
    if (s >= 0) close(s);
}

static uint32_t belegte_buchstaben(void)
{
    char pfad[PFAD];
    int audio;
    uint32_t maske = 0;
    for (int b = 0; b < 26; b++)
        if (ordner_laufwerk('A' + b, pfad, &audio)) maske |= 1u << b;
    Anhang a[MAX_ANHAENGE];
    int n = anhaenge_lesen(a);
    for (int i = 0; i < n; i++) maske |= a[i].buchstaben;
    return maske;
}
