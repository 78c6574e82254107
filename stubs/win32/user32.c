/*
 * Ersatz für user32.dll unter Mono (Linux): nur die Aufrufe, die Hauptfenster und
 * WindowsEinbindung einbinden. Mono sucht libuser32.so neben TallaNex.exe.
 * Die Fenster selbst verwaltet dort Monos WinForms über X11; diese Funktionen
 * tun darum nichts und antworten, wie Windows es ohne Wirkung täte.
 */
#include <stdint.h>

/* Jede Registrierung bekommt eine eigene Nummer aus dem Bereich 0xC000–0xFFFF,
   gleiche Namen dieselbe, wie unter Windows. */
static struct { uint16_t name[64]; int nr; } meldungen[64];
static int anzahl;

static int gleich(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

int RegisterWindowMessageW(const uint16_t *name)
{
    for (int i = 0; i < anzahl; i++)
        if (gleich(meldungen[i].name, name)) return meldungen[i].nr;
    if (anzahl == 64) return 0;
    int k = 0;
    while (name[k] && k < 63) { meldungen[anzahl].name[k] = name[k]; k++; }
    meldungen[anzahl].name[k] = 0;
    meldungen[anzahl].nr = 0xC000 + anzahl;
    return meldungen[anzahl++].nr;
}

/* Mono sucht je nach Fassung den Namen mit oder ohne W; beide sind da. */
int RegisterWindowMessage(const uint16_t *name) { return RegisterWindowMessageW(name); }

int ShowWindow(intptr_t fenster, int befehl) { return 0; }
int SetForegroundWindow(intptr_t fenster) { return 0; }
intptr_t GetForegroundWindow(void) { return 0; }
int IsZoomed(intptr_t fenster) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t fenster, int meldung, intptr_t w, intptr_t l) { return 0; }
int GetSystemMetrics(int i) { return 0; }
