/*
 * Ersatz für shell32.dll unter Mono (Linux): die Aufrufe von Hauptfenster
 * (App-Leiste des Mini-Players) und WindowsEinbindung (Änderungsmeldung an den
 * Explorer). Es gibt keine Windows-Shell: SHAppBarMessage antwortet 0 (nichts
 * reserviert, das Rechteck bleibt, wie es kam), SHChangeNotify tut nichts.
 */
#include <stdint.h>

uintptr_t SHAppBarMessage(int meldung, void *daten) { return 0; }
void SHChangeNotify(int ereignis, unsigned int flags, intptr_t eins, intptr_t zwei) { }
