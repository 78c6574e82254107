/*
 * Ersatz für dwmapi.dll unter Mono (Linux): ohne Desktop Window Manager gibt es
 * weder runde Ecken noch einen ausgedehnten Rahmen. Beide Aufrufe melden
 * E_NOTIMPL, wie Windows ohne DWM; Hauptfenster wertet das Ergebnis nicht aus.
 */
#include <stdint.h>

#define E_NOTIMPL ((int32_t)0x80004001)

int32_t DwmSetWindowAttribute(intptr_t fenster, int attribut, const void *wert, int groesse) { return E_NOTIMPL; }
int32_t DwmExtendFrameIntoClientArea(intptr_t fenster, const void *raender) { return E_NOTIMPL; }
