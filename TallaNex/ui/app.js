'use strict';
// TallaNex: die Seite. Schlichtes HTML und JavaScript ohne Rahmenwerk.
// Nachrichten an das Fenster: {id, m, p}; Antworten {id, ok, d} oder {id, ok:false, fehler};
// Ereignisse {e, d}. «fenster.*» beantwortet das Fenster selbst, alles andere der Dienst.

const wv = window.chrome && window.chrome.webview;
const MODUS = new URLSearchParams(location.search).get('modus') || 'haupt';
let einst = {};
let sprache = 'de';
let laeuft = false;

// ---------- Texte: Deutsch ist die Vorgabe, Englisch aus dieser Tafel ----------
const EN = {
  'Minimieren': 'Minimize', 'Maximieren': 'Maximize', 'Schließen': 'Close', 'Beenden': 'Quit',
  'Abbrechen': 'Cancel', 'Bereit.': 'Ready.', 'Läuft …': 'Running …', 'Fertig.': 'Done.',
  'ja': 'yes', 'nein': 'no', '(leer)': '(empty)', 'Öffnen': 'Open', 'Aktualisieren': 'Refresh',
  'Dateien …': 'Files …', 'Ordner …': 'Folders …', 'Inhalt …': 'Content …', 'Entfernen': 'Remove',
  'Leeren': 'Clear', 'Hinzufügen': 'Add', 'Pfad eingeben': 'Enter a path', 'Wählen …': 'Choose …',
  'Einstellungen': 'Settings', 'Virtuelle Laufwerke': 'Virtual drives', 'Abbild öffnen': 'Open image',
  'ISO erstellen': 'Create ISO', 'Brennen': 'Burn', 'Audio-CD': 'Audio CD', 'Disc auslesen': 'Read disc',
  'Umwandeln': 'Convert', 'Video-DVD': 'Video DVD', 'Blu-ray': 'Blu-ray', 'Film rippen': 'Rip a film',
  'USB-Stick': 'USB stick', 'Partitionen': 'Partitions', 'Tags und Cover': 'Tags and covers',
  'Lizenz': 'Licence', 'Update und Hilfe': 'Update and help', 'LANVEDOR Player öffnen': 'Open LANVEDOR Player',
  'Sprache': 'Language', 'Akzentfarbe': 'Accent colour', 'Hintergrund': 'Background', 'Farben übernehmen': 'Apply colours',
  'Beim Anmelden starten': 'Start at sign-in', 'Explorer-Menüs': 'Explorer menus',
  'Im Hintergrund weiterlaufen': 'Keep running in the background', 'Abbilder beim Start wieder einlegen': 'Re-insert images at start',
  'Beim Beenden alle entladen': 'Unload all when quitting', 'Format beim CD-Rippen': 'Format for CD ripping',
  'kbit/s beim CD-Rippen': 'kbit/s for CD ripping', 'Speichern': 'Save', 'Einstellung': 'Setting', 'Wert': 'Value',
  'Einstellung setzen': 'Set setting', 'Alle Einstellungen': 'All settings',
  'Laufwerk': 'Drive', 'Abbild': 'Image', 'Einlegen': 'Insert', 'Entladen': 'Unload', 'Alle entladen': 'Unload all',
  'Anzahl': 'Number', 'Anzahl setzen': 'Set number', 'Buchstabe': 'Letter', 'Buchstabe setzen': 'Set letter',
  'Wiederherstellen': 'Restore', 'Abgleichen': 'Reconcile', 'leer': 'empty',
  'Datei': 'File', 'Erkennen': 'Recognise', 'Ziel': 'Target', 'Zielordner': 'Target folder',
  'Alles entpacken': 'Extract all', 'Auswahl entpacken': 'Extract selection', 'In ISO umwandeln': 'Convert to ISO',
  'ISO-Datei': 'ISO file', 'Dateien und Ordner': 'Files and folders', 'Name der Disc': 'Disc name',
  'Startfähig (wenn ein Lader dabei ist)': 'Bootable (if a loader is included)', 'ISO schreiben': 'Write ISO',
  'In Ordner kopieren': 'Copy into folder', 'Größen einlesen': 'Read sizes', 'Ordner auflisten': 'List folder',
  'Endungen (z. B. .mp3 .flac)': 'Extensions (e.g. .mp3 .flac)', 'Mit Unterordnern': 'With subfolders',
  'Brenner': 'Burner', 'Auswerfen': 'Eject', 'Einfahren': 'Close tray', 'Tempo (0 = höchstes)': 'Speed (0 = max)',
  'Danach auswerfen': 'Eject afterwards', 'Disc offen lassen': 'Leave disc open', 'Anhängen': 'Append',
  'Art': 'Kind', 'Daten-Disc brennen': 'Burn data disc', 'Abbild brennen': 'Burn image', 'Löschen': 'Erase',
  'Vollständig löschen': 'Full erase', 'Daten': 'Data', 'MP3-Disc': 'MP3 disc',
  'Titel lesen': 'Read titles', 'Audio-CD brennen': 'Burn audio CD', 'Disc-Laufwerk': 'Disc drive',
  'Als ISO speichern': 'Save as ISO', 'Titel der CD lesen': 'Read CD tracks', 'Rippen': 'Rip', 'Titel (Nummern)': 'Tracks (numbers)',
  'Album': 'Album', 'Künstler': 'Artist', 'Jahr': 'Year', 'Namen (eine Zeile je Titel)': 'Names (one line per track)',
  'Format': 'Format', 'Qualität': 'Quality', 'Nur den Ton': 'Sound only', 'klein': 'small', 'gut': 'good', 'hoch': 'high',
  'Ordner (leer: neben der Quelle)': 'Folder (empty: next to the source)',
  'Ziel der DVD': 'DVD target', 'Ordner': 'Folder', 'PAL (sonst NTSC)': 'PAL (else NTSC)', 'Platz (Bytes)': 'Space (bytes)',
  'DVD erstellen': 'Create DVD', 'Blu-ray erstellen': 'Create Blu-ray', 'Ziel der Blu-ray': 'Blu-ray target',
  'Quelle (Laufwerk, VIDEO_TS/BDMV oder ISO)': 'Source (drive, VIDEO_TS/BDMV or ISO)', 'Disc lesen': 'Read disc',
  'Titel': 'Title', 'Titel rippen': 'Rip titles', 'Tonspuren (Kennungen)': 'Audio tracks (ids)', 'Untertitel (Kennungen)': 'Subtitles (ids)',
  'Platte': 'Disk', 'Interne Platten zeigen': 'Show internal disks', 'Abbild 1:1 schreiben': 'Write image 1:1',
  'Prüfen': 'Verify', 'Windows-Setup-Stick': 'Windows setup stick', 'Quelle': 'Source', 'Name': 'Name',
  'Tabelle lesen': 'Read table', 'Start (Sektor)': 'Start (sector)', 'Länge (Sektoren)': 'Length (sectors)',
  'Neuer Start': 'New start', 'Verschieben': 'Move', 'Fortsetzen': 'Resume', 'Offene Protokolle': 'Open logs',
  'Zielplatte': 'Target disk', 'Zielstart': 'Target start', 'Partition kopieren': 'Copy partition', 'Platte kopieren': 'Copy disk',
  'Neue Seriennummer': 'New serial number', 'Kennungen behalten': 'Keep identifiers', 'Anpassen': 'Fit',
  'Nur Partitionen (Nummern)': 'Only partitions (numbers)', 'Überschreiben': 'Overwrite', 'Verfahren': 'Method',
  'Volumes (start:länge, …)': 'Volumes (start:length, …)', 'Dynamisch zu Basis': 'Dynamic to basic',
  'Dateisystem': 'File system', 'Formatieren': 'Format', 'Startsektor': 'Boot sector', 'Seriennummer': 'Serial number',
  'Seriennummer setzen': 'Set serial number', 'Startsektor anpassen': 'Fit boot sector',
  'Info lesen': 'Read info', 'Tags schreiben': 'Write tags', 'Bild (Datei)': 'Picture (file)', 'Titel, Künstler, Album und Jahr schreiben': 'Write title, artist, album and year',
  'Cover-Daten': 'Cover data', 'Cover suchen': 'Search covers', 'Cover einbetten': 'Embed covers',
  'Vorhandene ersetzen': 'Replace existing', 'Cover im Hintergrund holen': 'Fetch covers in the background',
  'Stand': 'Status', 'Schlüssel': 'Key', 'Aktivieren': 'Activate', 'Freigeben': 'Release',
  'Nach Updates suchen': 'Check for updates', 'Update laden': 'Download update', 'Update starten': 'Start update',
  'Was ist neu': 'What is new', 'Hilfe': 'Help', 'Neuer Ordner': 'New folder', 'Zur Liste': 'To the list',
  'Gewählte': 'Selected', 'Alle': 'All', 'Keine Datei gewählt.': 'No file chosen.',
  'Dauer': 'Length', 'Kennung': 'Id', 'Nr.': 'No.', 'Einträge': 'entries', 'Treffer': 'hits', 'Cover gefunden': 'Cover found', 'Tage': 'days', 'Neue Version': 'New version',
  'Die Testzeit ist abgelaufen.': 'The trial has ended.', 'Aktuell': 'Up to date', 'nicht beschreibbar': 'not writable',
  'Unterbrochen': 'Interrupted', 'Standard': 'default', 'Größe': 'Size', 'gepackt': 'packed', 'Datum': 'Date',
  'Es wurden keine Dateien gewählt.': 'No files were chosen.', 'Es wurde kein Ziel genannt.': 'No target was given.',
  'Es wurde nichts gewählt.': 'Nothing was chosen.', 'Es wurde noch kein Laufwerk gewählt.': 'No drive was chosen yet.',
  'Es wurde kein Abbild gewählt.': 'No image was chosen.', 'Es wurde keine Platte gewählt.': 'No disk was chosen.',
  'Bitte einen gültigen Pfad angeben.': 'Please give a valid path.', 'Es wurden keine Videos gewählt.': 'No videos were chosen.',
  'Es wurde nichts angegeben.': 'Nothing was given.', 'Es wurde keine Einstellung genannt.': 'No setting was named.',
  'Die Disc wirklich löschen?': 'Really erase the disc?', 'Alles auf der Platte wird überschrieben. Weiter?': 'Everything on the disk will be overwritten. Continue?',
  'Die Partitionstabelle wird umgeschrieben. Weiter?': 'The partition table will be rewritten. Continue?',
  'Die Partition wird verschoben. Weiter?': 'The partition will be moved. Continue?', 'Das Ziel wird überschrieben. Weiter?': 'The target will be overwritten. Continue?',
  'Die Zielplatte wird überschrieben. Weiter?': 'The target disk will be overwritten. Continue?',
  'Die Daten werden unwiederbringlich überschrieben. Weiter?': 'The data will be overwritten for good. Continue?',
  'Die Platte wird umgeschrieben. Weiter?': 'The disk will be rewritten. Continue?', 'Die Partition wird formatiert. Weiter?': 'The partition will be formatted. Continue?',
  'Die Lizenz auf diesem Rechner freigeben?': 'Release the licence on this computer?',
  'TallaNex wird beendet und das Update gestartet. Weiter?': 'TallaNex will quit and start the update. Continue?',
  'TallaNex: virtuelle Laufwerke, Brennen, ISO, Rippen, Umwandeln, Video-DVD, Blu-ray, USB-Sticks, Partitionen, Tags und Cover. Links ein Abschnitt je Aufgabe; Dateien lassen sich auf die Liste des offenen Abschnitts ziehen.':
    'TallaNex: virtual drives, burning, ISO, ripping, converting, video DVD, Blu-ray, USB sticks, partitions, tags and covers. On the left one section per task; files can be dropped onto the list of the open section.',
};
function T(s) { return sprache === 'en' && EN[s] || s; }

// Beschriftungen der Antwortfelder
const WORTE = {
  datei: 'Datei', dateien: 'Dateien', bytes: 'Größe', ziel: 'Ziel', ordner: 'Ordner', fertig: 'fertig',
  fehler: 'Fehler', startfaehig: 'startfähig', groesse: 'Größe', roh: 'ungepackt', gepackt: 'gepackt',
  sekunden: 'Dauer', titel: 'Titel', kuenstler: 'Künstler', album: 'Album', jahr: 'Jahr', name: 'Name',
  format: 'Format', art: 'Art', ergebnis: 'Ergebnis', hinweis: 'Hinweis', buchstabe: 'Buchstabe',
  nr: 'Nr.', eingelegt: 'eingelegt', quelle: 'Quelle', an: 'an', geaendert: 'geändert', meldung: 'Meldung',
  aktiv: 'aktiv', lizenz: 'Lizenz', test: 'Testzeit', testTage: 'Testtage', darf: 'darf alles',
  version: 'Version', neuer: 'neuer', grund: 'Grund', ok: 'ok', text: 'Text', oben: 'oben',
  verschoben: 'verschoben', von: 'von', nach: 'nach', dateisystem: 'Dateisystem', stil: 'Stil',
  netzfehler: 'Netzfehler', eingebettet: 'eingebettet', schonDa: 'schon da', keins: 'keins gefunden', nicht: 'nicht möglich',
  info: 'Info', medium: 'Medium', bus: 'Bus', buchstaben: 'Buchstaben', pfad: 'Pfad',
};
const WORTE_EN = {
  'Datei': 'File', 'Dateien': 'Files', 'Größe': 'Size', 'Ziel': 'Target', 'Ordner': 'Folder', 'fertig': 'done',
  'Fehler': 'Errors', 'startfähig': 'bootable', 'ungepackt': 'unpacked', 'gepackt': 'packed', 'Dauer': 'Length',
  'Titel': 'Title', 'Künstler': 'Artist', 'Jahr': 'Year', 'Art': 'Kind', 'Ergebnis': 'Result', 'Hinweis': 'Note',
  'Buchstabe': 'Letter', 'eingelegt': 'inserted', 'Quelle': 'Source', 'geändert': 'changed', 'Meldung': 'Message',
  'aktiv': 'active', 'Lizenz': 'Licence', 'Testzeit': 'trial', 'Testtage': 'trial days', 'darf alles': 'full use',
  'neuer': 'newer', 'Grund': 'Reason', 'verschoben': 'moved', 'von': 'from', 'nach': 'to', 'Dateisystem': 'File system',
  'Stil': 'Style', 'Netzfehler': 'Network error', 'eingebettet': 'embedded', 'schon da': 'already there',
  'keins gefunden': 'none found', 'nicht möglich': 'not possible', 'Buchstaben': 'Letters', 'Pfad': 'Path',
};
function wort(k) { const w = WORTE[k] || k; return sprache === 'en' && WORTE_EN[w] || w; }

// ---------- Nachrichten ----------
let naechsteId = 1;
const offen = new Map();
const hoerer = {};

/** Eine Nachricht an Fenster oder Dienst; die Zusage bringt «d» oder einen Fehler mit der Meldung. */
function rpc(m, p) {
  return new Promise((ja, nein) => {
    if (!wv) { nein(new Error('Keine Verbindung zum Programm.')); return; }
    const id = naechsteId++;
    offen.set(id, { ja, nein });
    wv.postMessage(JSON.stringify({ id, m, p: p || {} }));
  });
}
function an(e, f) { (hoerer[e] = hoerer[e] || []).push(f); }
if (wv) wv.addEventListener('message', ev => {
  let x;
  try { x = typeof ev.data === 'string' ? JSON.parse(ev.data) : ev.data; } catch (_) { return; }
  if (!x) return;
  if (x.e !== undefined) { (hoerer[x.e] || []).forEach(f => { try { f(x.d); } catch (err) { console.error(err); } }); return; }
  const o = offen.get(x.id);
  if (!o) return;
  offen.delete(x.id);
  if (x.ok) o.ja(x.d); else o.nein(new Error(x.fehler || 'Unbekannter Fehler'));
});

// ---------- Kleine Helfer ----------
function el(tag, attr, ...kinder) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(attr || {})) {
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (k === 'text') e.textContent = v;
    else if (v === true) e.setAttribute(k, '');
    else if (v !== false && v != null) e.setAttribute(k, v);
  }
  for (const k of kinder) if (k != null) e.append(k);
  return e;
}
const $ = id => document.getElementById(id);
function groesse(b) {
  if (typeof b !== 'number') return String(b);
  const e = ['B', 'KB', 'MB', 'GB', 'TB']; let i = 0;
  while (b >= 1024 && i < e.length - 1) { b /= 1024; i++; }
  return (i ? b.toFixed(1) : b) .toString().replace('.', sprache === 'en' ? '.' : ',') + ' ' + e[i];
}
function dauer(s) {
  s = Math.max(0, Math.round(s || 0));
  const h = Math.floor(s / 3600), m = Math.floor(s / 60) % 60, x = String(s % 60).padStart(2, '0');
  return h ? h + ':' + String(m).padStart(2, '0') + ':' + x : m + ':' + x;
}
function wert(k, v) {
  if (typeof v === 'boolean') return v ? T('ja') : T('nein');
  if (typeof v === 'number' && /groesse|bytes|^roh$|gepackt/.test(k)) return groesse(v);
  if (typeof v === 'number' && k === 'sekunden') return dauer(v);
  if (Array.isArray(v)) return v.length ? v.map(x => x && typeof x === 'object' ? kurz(x) : x).join('; ') : '–';
  if (v && typeof v === 'object') return kurz(v);
  return String(v);
}
function kurz(o) {
  return Object.entries(o).filter(([, v]) => v !== null && v !== '' && typeof v !== 'object')
    .map(([k, v]) => wort(k) + ' ' + wert(k, v)).join(', ');
}
/** Eine Antwort des Dienstes in Worten. */
function inWorten(d) {
  if (d == null) return T('Fertig.');
  if (typeof d !== 'object') return String(d);
  if (Array.isArray(d)) return d.length ? d.map(x => x && typeof x === 'object' ? kurz(x) : String(x)).join('\n') : T('(leer)');
  const z = [];
  for (const [k, v] of Object.entries(d)) if (v !== null && v !== '') z.push(wort(k) + ': ' + wert(k, v));
  return z.length ? z.join('\n') : T('Fertig.');
}
function zahlen(s) { return String(s || '').split(/[\s,;]+/).filter(x => x !== '').map(Number).filter(x => !isNaN(x)); }
function woerter(s) { return String(s || '').split(/[\s,;]+/).filter(x => x !== ''); }
function dateiname(p) { return String(p).replace(/[\\/]+$/, '').split(/[\\/]/).pop(); }
function ordnerVon(p) { const i = Math.max(p.lastIndexOf('\\'), p.lastIndexOf('/')); return i > 0 ? p.slice(0, i) : p; }
function trenner(p) { return p.includes('\\') ? '\\' : '/'; }
function ohneEndung(n) { const i = n.lastIndexOf('.'); return i > 0 ? n.slice(0, i) : n; }

// ---------- Der laufende Vorgang ----------
function startKnoepfe() { document.querySelectorAll('button.start').forEach(b => { b.disabled = laeuft; }); }
an('vorgang', d => {
  laeuft = !!(d && (d['läuft'] ?? d.laeuft));
  startKnoepfe();
  $('lAbbrechen').disabled = !laeuft;
  $('lText').textContent = laeuft ? T('Läuft …') + ' ' + (d.art || '') : T('Bereit.');
  if (!laeuft) $('lBalken').value = 0;
});
an('fortschritt', d => {
  if (!d) return;
  const g = Number(d.gesamt) || 0, a = Number(d.erledigt) || 0;
  $('lBalken').value = g > 0 ? Math.min(1000, Math.round(a * 1000 / g)) : 0;
  const x = d.extra || {};
  let t = (d.art || '') + (d.phase && d.phase !== d.art ? ' · ' + d.phase : '') + (g > 0 ? ' · ' + Math.floor(a * 100 / g) + ' %' : '');
  if (x.titel && x.titelGesamt) t += ' · ' + T('Titel') + ' ' + x.titel + '/' + x.titelGesamt;
  if (x.datei) t += ' · ' + x.datei;
  $('lText').textContent = t;
});

// ---------- Abschnitte und ihre Felder ----------
const abschnitte = {};
let offenerAbschnitt = null;

class Abschnitt {
  constructor(id, titel) {
    this.id = id; this.f = {}; this.listeZiel = null;
    this.knoten = el('section', { id: 'a-' + id }, el('h2', { text: T(titel) }));
    this.antwortBox = el('div', { class: 'antwort' });
    this.ort = this.knoten;
    abschnitte[id] = this;
    $('inhalt').append(this.knoten);
    if (MODUS === 'haupt') $('menue').append(el('button', { id: 'm-' + id, text: T(titel), onclick: () => zeige(id) }));
  }
  gruppe(titel) { const g = el('fieldset', {}, el('legend', { text: T(titel) })); this.knoten.append(g); this.ort = g; return g; }
  ende() { this.ort = this.knoten; this.knoten.append(this.antwortBox); }
  feld(label, ...inhalt) { const f = el('label', { class: 'feld' }, el('span', { text: T(label) }), ...inhalt); this.ort.append(f); return f; }
  reg(k, f) { this.f[k] = f; return f; }
  text(k, label, vor) {
    const i = el('input', { type: 'text', value: vor ?? '' });
    this.feld(label, i);
    return this.reg(k, { knoten: i, wert: () => i.value.trim(), setzen: v => { i.value = v ?? ''; } });
  }
  zahl(k, label, vor) {
    const i = el('input', { type: 'number', value: vor ?? '' });
    this.feld(label, i);
    return this.reg(k, { knoten: i, wert: () => i.value === '' ? null : Number(i.value), setzen: v => { i.value = v ?? ''; } });
  }
  haken(k, label, vor, wechsel) {
    const i = el('input', { type: 'checkbox' }); i.checked = !!vor;
    if (wechsel) i.addEventListener('change', () => wechsel(i.checked));
    const f = el('label', { class: 'feld' }, i, el('span', { text: T(label), style: 'width:auto' }));
    this.ort.append(f);
    return this.reg(k, { knoten: i, wert: () => i.checked, setzen: v => { i.checked = !!v; } });
  }
  wahl(k, label, optionen, wechsel) {
    const s = el('select');
    const f = this.reg(k, {
      knoten: s, wert: () => s.value, setzen: v => { s.value = v; },
      optionen: liste => { const alt = s.value; s.textContent = ''; for (const [w, t] of liste) s.append(el('option', { value: w, text: T(t) })); if ([...s.options].some(o => o.value === alt)) s.value = alt; },
    });
    f.optionen(optionen || []);
    if (wechsel) s.addEventListener('change', () => wechsel(s.value));
    this.feld(label, s);
    return f;
  }
  /** Ein Pfad als Textfeld mit dem Dialog des Fensters: art «datei», «speichern» oder «ordner». */
  pfad(k, label, art, filter, vorschlag) {
    const i = el('input', { type: 'text', placeholder: T('Pfad eingeben') });
    const b = el('button', { type: 'button', text: T('Wählen …'), onclick: async () => {
      try {
        let r;
        if (art === 'ordner') r = await rpc('ordnerWaehlen', { vorschlag: i.value });
        else if (art === 'speichern') r = await rpc('speichernUnter', { filter: filter || '', vorschlag: i.value || (vorschlag ? vorschlag() : '') });
        else { r = await rpc('dateienWaehlen', { filter: filter || '', mehrere: false }); r = r && r[0]; }
        if (r) { i.value = r; i.dispatchEvent(new Event('change')); }
      } catch (e) { this.zeigen(e); }
    } });
    this.feld(label, i, b);
    return this.reg(k, { knoten: i, wert: () => i.value.trim(), setzen: v => { i.value = v ?? ''; } });
  }
  /** Eine Liste von Dateien und Ordnern: Dialoge, Textfeld und hereingezogene Dateien. */
  liste(k, label, filter, mitInhalt) {
    const s = el('select', { multiple: true, size: 6 });
    const eing = el('input', { type: 'text', placeholder: T('Pfad eingeben') });
    const f = this.reg(k, {
      knoten: s,
      wert: () => [...s.options].map(o => o.value),
      setzen: v => { s.textContent = ''; f.dazu(v); },
      dazu: v => { for (const p of [].concat(v || [])) if (p && ![...s.options].some(o => o.value === p)) s.append(el('option', { value: p, text: p })); s.dispatchEvent(new Event('change')); },
    });
    const dlg = async (m, p) => { try { const r = await rpc(m, p); if (r) f.dazu(r); } catch (e) { this.zeigen(e); } };
    const kn = el('div', { class: 'knoepfe' },
      el('button', { type: 'button', text: T('Dateien …'), onclick: () => dlg('dateienWaehlen', { filter: filter || '', mehrere: true }) }),
      el('button', { type: 'button', text: T('Ordner …'), onclick: () => dlg('ordnerWaehlenMehrere', { vorschlag: '' }) }),
      mitInhalt ? el('button', { type: 'button', text: T('Inhalt …'), onclick: () => dlg('inhaltWaehlen', { filter: filter || '', vorschlag: '' }) }) : null,
      el('button', { type: 'button', text: T('Entfernen'), onclick: () => { [...s.selectedOptions].forEach(o => o.remove()); s.dispatchEvent(new Event('change')); } }),
      el('button', { type: 'button', text: T('Leeren'), onclick: () => { s.textContent = ''; s.dispatchEvent(new Event('change')); } }));
    this.ort.append(el('div', { class: 'feld' }, el('span', { text: T(label) })), el('div', { class: 'liste' }, s, kn),
      el('div', { class: 'feld' }, eing, el('button', { type: 'button', text: T('Hinzufügen'), onclick: () => { if (eing.value.trim()) f.dazu(eing.value.trim()); eing.value = ''; } })));
    if (!this.listeZiel) this.listeZiel = k;
    return f;
  }
  /** Die Brenner mit ihrem Medium; dazu Auswerfen und Einfahren. */
  brenner(k) {
    const f = this.wahl(k, 'Brenner', []);
    const laden = async () => {
      try { const l = await rpc('brenner'); f.optionen((l || []).map(b => [b.id, (b.name || b.id) + (b.medium ? ' – ' + b.medium : '')])); }
      catch (e) { this.zeigen(e); }
    };
    f.laden = laden;
    // ohne Liste (oder für einen anderen Brenner) die Kennung von Hand
    const hand = el('input', { type: 'text', style: 'flex:none;min-width:0;width:90px', placeholder: T('Kennung') });
    const wahl = f.wert;
    f.wert = () => hand.value.trim() || wahl();
    f.knoten.parentNode.append(hand,
      el('button', { type: 'button', text: T('Aktualisieren'), onclick: laden }),
      el('button', { type: 'button', text: T('Auswerfen'), onclick: () => this.senden('auswerfen', { id: f.wert() }) }),
      el('button', { type: 'button', text: T('Einfahren'), onclick: () => this.senden('schliessen', { id: f.wert() }) }));
    this.beimZeigen(laden);
    an('geraete', () => { if (offenerAbschnitt === this) laden(); });
    return f;
  }
  /** Die Platten (USB-Sticks, auf Wunsch auch interne). */
  platte(k, label) {
    const f = this.wahl(k, label || 'Platte', []);
    const intern = el('input', { type: 'checkbox' });
    const laden = async () => {
      try { const l = await rpc('platten', { intern: intern.checked }); f.optionen((l || []).map(p => [String(p.nr), '#' + p.nr + ' ' + (p.name || '') + ' (' + groesse(p.groesse) + (p.buchstaben ? ', ' + p.buchstaben : '') + ')'])); }
      catch (e) { this.zeigen(e); }
    };
    intern.addEventListener('change', laden);
    f.intern = () => intern.checked;
    const hand = el('input', { type: 'number', min: 0, style: 'width:70px', placeholder: T('Nr.') });
    const wahl = f.wert;
    f.wert = () => hand.value.trim() || wahl();
    f.knoten.parentNode.append(hand,el('button', { type: 'button', text: T('Aktualisieren'), onclick: laden }), intern, el('span', { text: T('Interne Platten zeigen') }));
    this.beimZeigen(laden);
    an('geraete', () => { if (offenerAbschnitt === this) laden(); });
    return f;
  }
  beimZeigen(f) { (this.zeigenListe = this.zeigenListe || []).push(f); }
  zeile(...kinder) { const z = el('div', { class: 'zeile' }, ...kinder); this.ort.append(z); return z; }
  w() { const o = {}; for (const [k, f] of Object.entries(this.f)) o[k] = f.wert(); return o; }
  /** Ein Knopf, der eine Nachricht sendet. p baut die Felder aus den Werten; «lang» sperrt ihn während eines Vorgangs. */
  knopf(text, m, p, opt) {
    opt = opt || {};
    const b = el('button', { type: 'button', class: opt.lang ? 'start' : null, text: T(text), onclick: () => this.ausfuehren(m, p, opt) });
    if (opt.lang) b.disabled = laeuft;
    return b;
  }
  async ausfuehren(m, p, opt) {
    opt = opt || {};
    let params;
    try { params = typeof p === 'function' ? p(this.w()) : (p || {}); } catch (e) { this.zeigen(e); return; }
    if (params === null) return;
    if (opt.frage && !confirm(T(opt.frage))) return;
    this.zeigen(T('Läuft …'));
    try {
      const d = await rpc(m, params);
      const eigen = opt.danach ? opt.danach(d) : undefined;
      this.zeigen(eigen !== undefined ? eigen : inWorten(d), d);
      return d;
    } catch (e) { this.zeigen(e); }
  }
  async senden(m, p) { try { const d = await rpc(m, p); this.zeigen(inWorten(d), d); return d; } catch (e) { this.zeigen(e); } }
  /** Antwort oder Fehler anzeigen; bei einem Ziel auf der Platte ein Knopf zum Öffnen. */
  zeigen(x, d) {
    const box = this.antwortBox;
    box.textContent = '';
    box.classList.toggle('fehler', x instanceof Error);
    box.append(x instanceof Error ? x.message : String(x));
    const ziel = d && typeof d === 'object' && !Array.isArray(d) && [d.ziel, d.datei, d.ordner].find(v => typeof v === 'string' && /^([A-Za-z]:|\/|\\\\)/.test(v));
    if (ziel) box.append(' ', el('button', { type: 'button', text: T('Öffnen'), onclick: () => rpc('oeffnen', { pfad: ziel }).catch(e => this.zeigen(e)) }));
    if (box.scrollIntoView && box.textContent) box.scrollIntoView({ block: 'nearest' });
  }
}

function zeige(id) {
  const s = abschnitte[id];
  if (!s) return null;
  for (const x of Object.values(abschnitte)) x.knoten.classList.toggle('an', x === s);
  document.querySelectorAll('#menue button').forEach(b => b.classList.toggle('an', b.id === 'm-' + id));
  offenerAbschnitt = s;
  (s.zeigenListe || []).forEach(f => f());
  return s;
}

// ---------- Hereingezogene Dateien ----------
document.addEventListener('dragover', e => e.preventDefault());
document.addEventListener('drop', e => {
  e.preventDefault();
  const dateien = [...(e.dataTransfer && e.dataTransfer.files || [])];
  const s = offenerAbschnitt;
  if (!dateien.length || !wv || !wv.postMessageWithAdditionalObjects) return;
  wv.postMessageWithAdditionalObjects(JSON.stringify({ ziel: s ? s.id + '/' + (s.listeZiel || '') : '' }), dateien);
});
an('gezogen', d => {
  if (!d || !d.dateien) return;
  const [id, k] = String(d.ziel || '').split('/');
  const s = abschnitte[id] || offenerAbschnitt;
  if (!s) return;
  if (s.gezogen) { s.gezogen(d.dateien); return; }
  const f = s.f[k] || s.f[s.listeZiel];
  if (f && f.dazu) f.dazu(d.dateien); else if (f) f.setzen(d.dateien[0]);
});

// ---------- Kopfleiste und Farben ----------
function farbenSetzen(akzent, hg) {
  if (akzent) document.documentElement.style.setProperty('--akzent', akzent);
  if (hg) document.documentElement.style.setProperty('--hg', hg);
}
function kopfAufbauen() {
  $('kMin').onclick = () => rpc('fenster.min');
  $('kMax').onclick = () => rpc('fenster.max').then(maxZeigen);
  $('kZu').onclick = () => rpc('fenster.zu');
  $('lBeenden').onclick = () => rpc('fenster.beenden');
  $('lAbbrechen').onclick = () => rpc('abbrechen').catch(() => {});
  $('kopf').addEventListener('mousedown', e => { if (e.button === 0 && e.target.tagName !== 'BUTTON' && e.detail === 1) rpc('fenster.ziehen'); });
  $('kopf').addEventListener('dblclick', e => { if (e.target.tagName !== 'BUTTON') rpc('fenster.max').then(maxZeigen); });
  for (const [id, t] of [['kMin', 'Minimieren'], ['kMax', 'Maximieren'], ['kZu', 'Schließen']]) $(id).title = T(t);
  $('lBeenden').textContent = T('Beenden');
  $('lAbbrechen').textContent = T('Abbrechen');
  $('lText').textContent = T('Bereit.');
}
function maxZeigen(d) { if (d) $('kMax').textContent = d.maximiert ? '❐' : '□'; }
an('fenster', maxZeigen);
an('hintergrund', v => { const s = abschnitte.einst; if (s && s.f.imHintergrund) s.f.imHintergrund.setzen(v); });

// ---------- Start ----------
const aufbau = { haupt: null, player: null, archiv: null };

async function starten() {
  kopfAufbauen();
  let bereit = {};
  try { bereit = await rpc('fenster.bereit') || {}; } catch (_) { }
  try { einst = await rpc('startEinst') || {}; } catch (e) { einst = {}; console.error(e); }
  sprache = einst.sprache === 'en' ? 'en' : 'de';
  document.documentElement.lang = sprache;
  farbenSetzen(einst.akzent, einst.hgFarbe);
  kopfAufbauen();
  maxZeigen(bereit);
  const bauen = aufbau[MODUS] || aufbau.haupt;
  bauen(bereit);
}
window.addEventListener('load', () => { starten().catch(e => { console.error(e); $('lText').textContent = e.message; }); });

// =====================================================================
// TallaNex: die Abschnitte, einer je Auftrag des Dienstes
// =====================================================================
const ABBILD_FILTER = 'Abbilder und Archive|*.iso;*.img;*.bin;*.cue;*.nrg;*.mdf;*.mds;*.ccd;*.cdi;*.dmg;*.vhd;*.vhdx;*.vmdk;*.wim;*.zip;*.7z;*.rar;*.glxb|Alle Dateien|*.*';
const ISO_FILTER = 'ISO|*.iso';
const MEDIEN_FILTER = 'Musik und Video|*.mp3;*.flac;*.m4a;*.ogg;*.opus;*.wav;*.wma;*.aac;*.mp4;*.mkv;*.avi;*.mov;*.webm;*.mpg;*.ts;*.m3u;*.m3u8|Alle Dateien|*.*';
const MUSIK = ['mp3', 'm4a', 'flac', 'ogg', 'opus', 'wav', 'wma', 'aiff', 'alac'];
const VIDEO = ['mp4', 'mkv', 'avi', 'webm', 'mov'];
const QUAL = [['hoch', 'hoch'], ['gut', 'gut'], ['klein', 'klein']];

/** Aus einer Liste von Pfaden die Teile einer Disc: jede Datei und jeder Ordner unter seinem Namen. */
function teileAus(pfade) { return pfade.map(q => ({ ziel: dateiname(q) || q.replace(/[:\\/]/g, ''), quelle: q })); }
function muss(v, meldung) { if (v === '' || v == null || (Array.isArray(v) && !v.length)) throw new Error(T(meldung)); return v; }

function abschnittEinst() {
  const s = new Abschnitt('einst', 'Einstellungen');
  s.gruppe('Einstellungen');
  s.wahl('sprache', 'Sprache', [['de', 'Deutsch'], ['en', 'English']], async v => {
    try { await rpc('sprache', { sprache: v }); await rpc('fenster.sprache'); einst.sprache = v; sprache = v; neuAufbauen('einst'); }
    catch (e) { s.zeigen(e); }
  }).setzen(sprache);
  const ak = el('input', { type: 'color', value: einst.akzent || '#18c8ff' });
  const hg = el('input', { type: 'color', value: einst.hgFarbe || '#070d16' });
  s.feld('Akzentfarbe', ak); s.feld('Hintergrund', hg);
  s.zeile(el('button', { type: 'button', text: T('Farben übernehmen'), onclick: async () => {
    try {
      await rpc('fenster.farbe', { akzent: ak.value, hg: hg.value });
      await rpc('einstSetzen', { k: 'akzent', v: ak.value });
      einst.akzent = ak.value; einst.hgFarbe = hg.value;
      farbenSetzen(ak.value, hg.value); s.zeigen(T('Fertig.'));
    } catch (e) { s.zeigen(e); }
  } }));
  const autostart = s.haken('autostart', 'Beim Anmelden starten', false, v => s.senden('autostart', { an: v }));
  s.beimZeigen(() => rpc('autostart').then(d => autostart.setzen(d && d.an)).catch(e => s.zeigen(e)));
  const schalter = (k, label, vor, extra) => s.haken(k, label, einst[k] ?? vor, async v => {
    try { await rpc('einstSetzen', { k, v }); einst[k] = v; if (extra) await extra(v); s.zeigen(T('Fertig.')); } catch (e) { s.zeigen(e); }
  });
  schalter('kontextmenue', 'Explorer-Menüs', true);
  schalter('imHintergrund', 'Im Hintergrund weiterlaufen', true, v => rpc('fenster.hintergrund', { an: v }));
  schalter('wiederEinlegen', 'Abbilder beim Start wieder einlegen', true);
  schalter('beimBeendenEntladen', 'Beim Beenden alle entladen', false);
  s.wahl('rippFormat', 'Format beim CD-Rippen', MUSIK.map(x => [x, x]), v => s.senden('einstSetzen', { k: 'rippFormat', v })).setzen(einst.rippFormat || 'mp3');
  s.zahl('rippKbit', 'kbit/s beim CD-Rippen', einst.rippKbit || 256).knoten.addEventListener('change', () => s.senden('einstSetzen', { k: 'rippKbit', v: s.f.rippKbit.wert() }));
  s.gruppe('Einstellung setzen');
  s.text('k', 'Einstellung', '');
  s.text('v', 'Wert', '');
  s.zeile(s.knopf('Speichern', 'einstSetzen', w => {
    let v = w.v; try { v = JSON.parse(w.v); } catch (_) { }
    return { k: muss(w.k, 'Es wurde keine Einstellung genannt.'), v };
  }), s.knopf('Alle Einstellungen', 'startEinst', {}, { danach: d => { einst = d || einst; return JSON.stringify(d, null, 1); } }),
  el('button', { type: 'button', text: T('LANVEDOR Player öffnen'), onclick: () => rpc('fenster.playerStarten') }));
  s.ende();
}

function abschnittLaufwerke() {
  const s = new Abschnitt('laufwerke', 'Virtuelle Laufwerke');
  const tab = el('table');
  s.knoten.append(tab);
  const laden = async () => {
    try {
      const l = await rpc('laufwerke') || [];
      tab.textContent = '';
      tab.append(el('tr', {}, ...['Laufwerk', 'Buchstabe', 'Abbild', ''].map(t => el('th', { text: T(t) }))));
      for (const x of l) {
        const b = el('input', { type: 'text', value: x.wunsch || '', size: 2, maxlength: 1 });
        tab.append(el('tr', {},
          el('td', { text: String(x.nr) }),
          el('td', {}, (x.buchstabe ? x.buchstabe + ': ' : ''), b,
            el('button', { type: 'button', text: T('Buchstabe setzen'), onclick: () => s.senden('laufwerkBuchstabe', { laufwerk: x.nr, buchstabe: b.value.trim().toUpperCase() }).then(laden) })),
          el('td', { text: x.eingelegt ? (x.name || x.quelle) + (x.format ? ' (' + x.format + ')' : '') : T('leer') }),
          el('td', {},
            el('button', { type: 'button', class: 'start', text: T('Einlegen'), onclick: async () => {
              const d = s.f.datei.wert() || (await rpc('dateienWaehlen', { filter: ABBILD_FILTER, mehrere: false }).catch(() => null) || [])[0];
              if (!d) { s.zeigen(new Error(T('Keine Datei gewählt.'))); return; }
              s.ausfuehren('einlegen', { laufwerk: x.nr, datei: d }, { lang: true }).then(laden);
            } }),
            x.eingelegt ? el('button', { type: 'button', text: T('Entladen'), onclick: () => s.senden('entladen', { laufwerk: x.nr }).then(laden) }) : null)));
      }
      startKnoepfe();
      if (s.f.anzahl && l.length) s.f.anzahl.setzen(String(l.length));
    } catch (e) { s.zeigen(e); }
  };
  s.pfad('datei', 'Abbild', 'datei', ABBILD_FILTER);
  s.wahl('anzahl', 'Anzahl', [['1', '1'], ['2', '2'], ['3', '3'], ['4', '4']]);
  s.zeile(s.knopf('Anzahl setzen', 'laufwerkAnzahl', w => ({ anzahl: Number(w.anzahl) }), { danach: () => { laden(); } }),
    s.knopf('Alle entladen', 'alleEntladen', {}, { danach: () => { laden(); } }),
    s.knopf('Wiederherstellen', 'wiederherstellen', {}, { lang: true, danach: () => { laden(); } }),
    s.knopf('Abgleichen', 'abgleichen', {}, { danach: d => { laden(); return inWorten(d); } }),
    el('button', { type: 'button', text: T('Aktualisieren'), onclick: laden }));
  s.laden = laden;
  s.beimZeigen(laden);
  s.fuellen = d => s.f.datei.setzen(d);
  s.ende();
}

function abschnittAbbild() {
  const s = new Abschnitt('abbild', 'Abbild öffnen');
  s.pfad('pfad', 'Abbild', 'datei', ABBILD_FILTER);
  const tab = el('table');
  s.zeile(s.knopf('Erkennen', 'abbildErkennen', w => ({ pfad: muss(w.pfad, 'Keine Datei gewählt.') })),
    s.oeffnenKnopf = s.knopf('Öffnen', 'abbildOeffnen', w => ({ pfad: muss(w.pfad, 'Keine Datei gewählt.') }), { lang: true, danach: d => {
      tab.textContent = '';
      s.inhalt = (d && d.eintraege) || [];
      for (const e of s.inhalt) tab.append(el('tr', {}, el('td', {}, el('input', { type: 'checkbox', value: e.pfad })),
        el('td', { text: e.pfad + (e.ordner ? '/' : '') }), el('td', { text: e.ordner ? '' : groesse(e.groesse) })));
      return [d.name, d.format, d.dateisystem].filter(x => x).join(' · ') + '\n' + s.inhalt.length + ' ' + T('Einträge');
    } }));
  s.knoten.append(tab);
  const gewaehlt = () => [...tab.querySelectorAll('input:checked')].map(i => i.value);
  s.gruppe('Ziel');
  s.pfad('ziel', 'Zielordner', 'ordner');
  s.zeile(s.knopf('Alles entpacken', 'abbildEntpacken', w => ({ ziel: muss(w.ziel, 'Es wurde kein Ziel genannt.') }), { lang: true }),
    s.knopf('Auswahl entpacken', 'abbildEntpacken', w => ({ nur: muss(gewaehlt(), 'Es wurde nichts gewählt.'), ziel: muss(w.ziel, 'Es wurde kein Ziel genannt.') }), { lang: true }));
  s.gruppe('In ISO umwandeln');
  s.pfad('iso', 'ISO-Datei', 'speichern', ISO_FILTER, () => s.f.pfad.wert() ? ohneEndung(s.f.pfad.wert()) + '.iso' : '');
  s.zeile(s.knopf('In ISO umwandeln', 'abbildZuIso', w => ({ quelle: muss(w.pfad, 'Keine Datei gewählt.'), ziel: muss(w.iso, 'Es wurde kein Ziel genannt.') }), { lang: true }),
    el('button', { type: 'button', text: T('Zur Liste') + ' → ' + T('ISO erstellen'), onclick: () => {
      // die gewählten Einträge des geöffneten Abbilds als Teile einer neuen ISO
      const iso = zeige('iso');
      iso.f.teile.dazu(gewaehlt().map(p => 'abbild:' + p));
    } }));
  s.fuellen = d => { s.f.pfad.setzen(d); };
  s.ende();
}

function abschnittIso() {
  const s = new Abschnitt('iso', 'ISO erstellen');
  s.liste('teile', 'Dateien und Ordner');
  s.text('name', 'Name der Disc', 'TALLANEX');
  s.haken('start', 'Startfähig (wenn ein Lader dabei ist)', true);
  s.pfad('ziel', 'ISO-Datei', 'speichern', ISO_FILTER);
  const teile = w => muss(w.teile, 'Es wurden keine Dateien gewählt.').map(q => q.startsWith('abbild:')
    ? { ziel: q.slice(7), quelle: q } : teileAus([q])[0]);
  s.zeile(s.knopf('ISO schreiben', 'isoSchreiben', w => ({ teile: teile(w), start: w.start, ziel: muss(w.ziel, 'Es wurde kein Ziel genannt.'), name: w.name }), { lang: true }));
  s.gruppe('In Ordner kopieren');
  s.pfad('ordner', 'Zielordner', 'ordner');
  s.zeile(s.knopf('In Ordner kopieren', 'kopieren', w => ({ teile: teile(w), ziel: muss(w.ordner, 'Es wurde kein Ziel genannt.') }), { lang: true }),
    s.knopf('Größen einlesen', 'einlesen', w => ({ dateien: muss(w.teile, 'Es wurden keine Dateien gewählt.').filter(x => !x.startsWith('abbild:')) }), {
      danach: d => (d || []).map(x => x.name + ': ' + groesse(x.groesse) + (x.ordner ? ' (' + x.anzahl + ' ' + T('Dateien') + ')' : '')).join('\n') }));
  s.gruppe('Ordner auflisten');
  s.pfad('liste', 'Ordner', 'ordner');
  s.text('endungen', 'Endungen (z. B. .mp3 .flac)', '');
  s.haken('tief', 'Mit Unterordnern', true);
  s.zeile(s.knopf('Ordner auflisten', 'auflisten', w => ({ pfad: muss(w.liste, 'Bitte einen gültigen Pfad angeben.'), endungen: w.endungen ? woerter(w.endungen) : undefined, tief: w.tief }), {
    danach: d => (d || []).map(x => x.pfad + (x.ordner ? '/' : '') + (x.disc ? ' (Disc)' : '')).join('\n') || T('(leer)') }));
  s.fuellen = d => s.f.teile.dazu(d);
  s.ende();
}

function abschnittBrennen() {
  const s = new Abschnitt('brennen', 'Brennen');
  s.brenner('id');
  s.zahl('tempo', 'Tempo (0 = höchstes)', 0);
  s.haken('auswerfen', 'Danach auswerfen', true);
  s.haken('offen', 'Disc offen lassen', false);
  s.gruppe('Abbild brennen');
  s.pfad('iso', 'Abbild', 'datei', ABBILD_FILTER);
  s.zeile(s.knopf('Abbild brennen', 'einbrennen', w => ({ id: muss(w.id, 'Es wurde noch kein Laufwerk gewählt.'), iso: muss(w.iso, 'Es wurde kein Abbild gewählt.'), datei: w.iso, offen: w.offen, tempo: w.tempo || 0, auswerfen: w.auswerfen }), { lang: true }));
  s.gruppe('Daten-Disc brennen');
  s.liste('teile', 'Dateien und Ordner');
  s.text('name', 'Name der Disc', 'TALLANEX');
  s.wahl('art', 'Art', [['daten', 'Daten'], ['mp3', 'MP3-Disc'], ['bluray', 'Blu-ray']]);
  s.haken('anhaengen', 'Anhängen', false);
  s.zeile(s.knopf('Daten-Disc brennen', 'enthalten', w => ({ id: muss(w.id, 'Es wurde noch kein Laufwerk gewählt.'), name: w.name, teile: teileAus(muss(w.teile, 'Es wurden keine Dateien gewählt.')), art: w.art, offen: w.offen, anhaengen: w.anhaengen, tempo: w.tempo || 0, auswerfen: w.auswerfen }), { lang: true }));
  s.gruppe('Löschen');
  s.haken('voll', 'Vollständig löschen', false);
  s.zeile(s.knopf('Löschen', 'loeschen', w => ({ id: muss(w.id, 'Es wurde noch kein Laufwerk gewählt.'), voll: w.voll }), { lang: true, frage: 'Die Disc wirklich löschen?' }));
  s.fuellen = d => { if (/\.(iso|img|bin|cue|nrg|mdf|mds|ccd|cdi|dmg|vhdx?|vmdk|wim|zip|7z|rar|glxb)$/i.test(d)) s.f.iso.setzen(d); else s.f.teile.dazu(d); };
  s.ende();
}

function abschnittAudio() {
  const s = new Abschnitt('audio', 'Audio-CD');
  s.brenner('id');
  s.liste('dateien', 'Titel', MEDIEN_FILTER, true);
  s.haken('auswerfen', 'Danach auswerfen', true);
  const titelLesen = s.knopf('Titel lesen', 'titel', w => ({ dateien: muss(w.dateien, 'Es wurden keine Dateien gewählt.') }), { danach: d => {
    const l = (d && d.titel) || [];
    const summe = l.reduce((a, x) => a + (x.sekunden || 0), 0);
    return l.map((x, i) => (i + 1) + '. ' + (x.kuenstler ? x.kuenstler + ' – ' : '') + (x.titel || dateiname(x.pfad)) + ' (' + dauer(x.sekunden) + ')' + (x.fehler ? ' – ' + x.fehler : '')).join('\n')
      + '\n' + T('Dauer') + ': ' + dauer(summe) + ' / 80:00';
  } });
  s.zeile(titelLesen, s.knopf('Audio-CD brennen', 'audioBrennen', w => ({ id: muss(w.id, 'Es wurde noch kein Laufwerk gewählt.'), dateien: muss(w.dateien, 'Es wurden keine Dateien gewählt.'), auswerfen: w.auswerfen }), { lang: true }));
  s.fuellen = d => { s.f.dateien.dazu(d); titelLesen.click(); };
  s.ende();
}

function abschnittAuslesen() {
  const s = new Abschnitt('auslesen', 'Disc auslesen');
  s.text('disc', 'Disc-Laufwerk', '');
  s.gruppe('Als ISO speichern');
  s.pfad('iso', 'ISO-Datei', 'speichern', ISO_FILTER);
  s.zeile(s.knopf('Als ISO speichern', 'laden', w => ({ disc: muss(w.disc, 'Es wurde nichts gewählt.'), iso: muss(w.iso, 'Es wurde kein Ziel genannt.') }), { lang: true }));
  s.gruppe('Audio-CD');
  s.zeile(s.titelKnopf = s.knopf('Titel der CD lesen', 'rippenLaden', w => ({ b: muss(w.disc, 'Es wurde nichts angegeben.') }), { danach: d => {
    const l = (d && d.titel) || [];
    s.f.namen.setzen(l.filter(x => !x.daten).map(x => s.f.namen.wert().split('\n')[x.nr - 1] || (T('Titel') + ' ' + x.nr)).join('\n'));
    return l.map(x => x.nr + '. ' + dauer(x.sekunden) + (x.daten ? ' (' + T('Daten') + ')' : '')).join('\n');
  } }));
  s.text('titel', 'Titel (Nummern)', '');
  s.text('album', 'Album', '');
  s.text('kuenstler', 'Künstler', '');
  s.text('jahr', 'Jahr', '');
  const namen = el('textarea', { rows: 5, cols: 50 });
  s.feld('Namen (eine Zeile je Titel)', namen);
  s.reg('namen', { knoten: namen, wert: () => namen.value, setzen: v => { namen.value = v; } });
  s.pfad('ordner', 'Zielordner', 'ordner');
  s.zeile(s.knopf('Rippen', 'ripp', w => {
    const nr = zahlen(w.titel), n = {};
    w.namen.split('\n').forEach((x, i) => { if (x.trim()) n[String(i + 1)] = x.trim(); });
    return { b: muss(w.disc, 'Es wurde nichts angegeben.'), titel: nr.length ? nr : undefined, plaetze: muss(w.ordner, 'Es wurde kein Ziel genannt.'), name: w.album, namen: n, kuenstler: w.kuenstler, album: w.album, jahr: w.jahr };
  }, { lang: true }));
  s.fuellen = d => s.f.disc.setzen(d);
  s.ende();
}

function abschnittUmwandeln() {
  const s = new Abschnitt('umwandeln', 'Umwandeln');
  s.liste('dateien', 'Dateien', MEDIEN_FILTER);
  s.wahl('format', 'Format', MUSIK.concat(VIDEO).map(x => [x, x]));
  s.wahl('qual', 'Qualität', QUAL);
  s.zahl('kbit', 'kbit/s', 256);
  s.haken('nurTon', 'Nur den Ton', false);
  s.pfad('ordner', 'Ordner (leer: neben der Quelle)', 'ordner');
  s.zeile(s.knopf('Umwandeln', 'umwandeln', w => ({ dateien: muss(w.dateien, 'Es wurden keine Dateien gewählt.'), format: w.format, nurTon: w.nurTon, ordner: w.ordner, qual: w.qual, kbit: w.kbit || 256 }), { lang: true }));
  s.fuellen = d => s.f.dateien.dazu(d);
  s.ende();
}

function abschnittDvd(bd) {
  const s = new Abschnitt(bd ? 'bluray' : 'dvd', bd ? 'Blu-ray' : 'Video-DVD');
  s.liste('dateien', 'Dateien', MEDIEN_FILTER);
  s.wahl('ziel', bd ? 'Ziel der Blu-ray' : 'Ziel der DVD', (bd ? [['ordner', 'Ordner']] : [['ordner', 'Ordner'], ['iso', 'ISO-Datei']]).concat([['brenner', 'Brenner']]));
  s.pfad('pfad', 'Ziel', 'ordner');
  s.text('name', 'Name der Disc', bd ? 'BLURAY' : 'DVD');
  if (!bd) s.haken('pal', 'PAL (sonst NTSC)', true);
  s.zahl('platz', 'Platz (Bytes)', bd ? 25000000000 : 4700000000);
  s.gruppe('Brenner');
  s.brenner('brenner');
  s.zahl('tempo', 'Tempo (0 = höchstes)', 0);
  s.haken('auswerfen', 'Danach auswerfen', true);
  // Ziel: ein Ordner, eine ISO-Datei (DVD) oder die Kennung des gewählten Brenners
  s.zeile(s.knopf(bd ? 'Blu-ray erstellen' : 'DVD erstellen', bd ? 'bdErstellen' : 'dvdErstellen', w => {
    const ziel = w.ziel === 'brenner' ? muss(w.brenner, 'Es wurde noch kein Laufwerk gewählt.') : w.ziel;
    const p = { ziel, pfad: ziel === 'ordner' || ziel === 'iso' ? muss(w.pfad, 'Bitte einen gültigen Pfad angeben.') : '', dateien: muss(w.dateien, 'Es wurden keine Videos gewählt.'), platz: w.platz || undefined, name: w.name, tempo: w.tempo || 0, auswerfen: w.auswerfen };
    if (!bd) p.pal = w.pal;
    return p;
  }, { lang: true }));
  s.fuellen = d => s.f.dateien.dazu(d);
  s.ende();
}

function abschnittFilm() {
  const s = new Abschnitt('film', 'Film rippen');
  s.pfad('pfad', 'Quelle (Laufwerk, VIDEO_TS/BDMV oder ISO)', 'datei', 'Disc|*.iso;*.ifo;*.bdmv|Alle Dateien|*.*');
  const tab = el('table');
  s.zeile(s.knopf('Disc lesen', 'discLesen', w => ({ pfad: muss(w.pfad, 'Bitte einen gültigen Pfad angeben.') }), { danach: d => {
    tab.textContent = '';
    for (const t of (d && d.titel) || []) {
      const spur = l => (l || []).map(x => (x.id ?? x.nr) + ':' + (x.sprache || '?') + ' ' + (x.codec || '')).join(', ');
      tab.append(el('tr', {}, el('td', {}, el('input', { type: 'radio', name: 'filmTitel', value: t.nr, checked: !!t.haupt })),
        el('td', { text: T('Titel') + ' ' + t.nr + (t.haupt ? ' ★' : '') }), el('td', { text: dauer(t.sekunden) }),
        el('td', { class: 'klein', text: spur(t.tonspuren) }), el('td', { class: 'klein', text: spur(t.untertitel) })));
    }
    return (d.name || '') + (d.art ? ' · ' + d.art : '') + (d.meldung ? '\n' + d.meldung : '');
  } }));
  s.knoten.append(tab);
  s.text('name', 'Name', '');
  s.text('ton', 'Tonspuren (Kennungen)', '');
  s.text('ut', 'Untertitel (Kennungen)', '');
  s.wahl('format', 'Format', [['mkv', 'mkv'], ['mp4', 'mp4'], ['avi', 'avi']]);
  s.wahl('qual', 'Qualität', QUAL);
  s.pfad('ordner', 'Zielordner', 'ordner');
  s.zeile(s.knopf('Titel rippen', 'discRippen', w => {
    const r = tab.querySelector('input:checked');
    const a = {};
    if (r) a.nr = Number(r.value);
    if (w.name) a.name = w.name;
    if (w.ton) a.ton = woerter(w.ton);
    if (w.ut) a.ut = woerter(w.ut);
    return { pfad: muss(w.pfad, 'Bitte einen gültigen Pfad angeben.'), ordner: muss(w.ordner, 'Es wurde kein Ziel genannt.'), auftraege: [a], format: w.format, qual: w.qual };
  }, { lang: true }));
  s.fuellen = d => s.f.pfad.setzen(d);
  s.ende();
}

function abschnittStick() {
  const s = new Abschnitt('stick', 'USB-Stick');
  const pl = s.platte('nr');
  s.pfad('quelle', 'Abbild', 'datei', ABBILD_FILTER);
  s.gruppe('Abbild 1:1 schreiben');
  s.haken('pruefen', 'Prüfen', true);
  s.zeile(s.knopf('Abbild 1:1 schreiben', 'platteRoh', w => ({ nr: Number(muss(w.nr, 'Es wurde keine Platte gewählt.')), quelle: muss(w.quelle, 'Bitte einen gültigen Pfad angeben.'), intern: pl.intern(), pruefen: w.pruefen }), { lang: true, frage: 'Alles auf der Platte wird überschrieben. Weiter?' }));
  s.gruppe('Windows-Setup-Stick');
  s.text('name', 'Name', 'WINSETUP');
  s.zeile(s.knopf('Windows-Setup-Stick', 'platteSetup', w => ({ nr: Number(muss(w.nr, 'Es wurde keine Platte gewählt.')), quelle: muss(w.quelle, 'Bitte einen gültigen Pfad angeben.'), name: w.name, intern: pl.intern() }), { lang: true, frage: 'Alles auf der Platte wird überschrieben. Weiter?' }));
  s.fuellen = d => s.f.quelle.setzen(d);
  s.ende();
}

function abschnittPartition() {
  const s = new Abschnitt('partition', 'Partitionen');
  s.platte('nr');
  const tab = el('table');
  const nr = w => Number(muss(w.nr, 'Es wurde keine Platte gewählt.'));
  s.zeile(s.knopf('Tabelle lesen', 'partitionen', w => ({ nr: nr(w) }), { danach: d => {
    tab.textContent = '';
    for (const e of (d && d.eintraege) || []) tab.append(el('tr', { onclick: () => { s.f.start.setzen(e.start); s.f.laenge.setzen(e.ende - e.start + 1); } },
      ...[e.platz, e.start, e.ende, e.typ, e.name].map(x => el('td', { text: String(x ?? '') }))));
    return [d.stil, d.sektor + ' B/Sektor', 'LBA ' + d.ersteLba + '–' + d.letzteLba, d.unterbrochen ? T('Unterbrochen') + ': ' + T('Fortsetzen') : ''].filter(x => x).join(' · ');
  } }), s.knopf('Offene Protokolle', 'offeneProtokolle'),
  s.knopf('MBR → GPT', 'mbrNachGpt', w => ({ nr: nr(w) }), { lang: true, frage: 'Die Partitionstabelle wird umgeschrieben. Weiter?' }),
  s.knopf('GPT → MBR', 'gptNachMbr', w => ({ nr: nr(w) }), { lang: true, frage: 'Die Partitionstabelle wird umgeschrieben. Weiter?' }));
  s.knoten.append(tab);
  s.zahl('start', 'Start (Sektor)', '');
  s.zahl('laenge', 'Länge (Sektoren)', '');
  const teil = w => ({ nr: nr(w), start: muss(w.start, 'Start (Sektor)'), laenge: w.laenge });
  s.gruppe('Verschieben');
  s.zahl('neuerStart', 'Neuer Start', '');
  s.zeile(s.knopf('Verschieben', 'verschieben', w => ({ nr: nr(w), start: muss(w.start, 'Start (Sektor)'), neuerStart: muss(w.neuerStart, 'Neuer Start') }), { lang: true, frage: 'Die Partition wird verschoben. Weiter?' }),
    s.knopf('Fortsetzen', 'fortsetzen', w => ({ nr: nr(w) }), { lang: true }));
  s.gruppe('Kopieren');
  s.zahl('zielNr', 'Zielplatte', '');
  s.zahl('zielStart', 'Zielstart', '');
  s.haken('neueSerie', 'Neue Seriennummer', true);
  s.text('nur', 'Nur Partitionen (Nummern)', '');
  s.haken('kennungenBehalten', 'Kennungen behalten', false);
  s.haken('anpassen', 'Anpassen', false);
  s.zeile(s.knopf('Partition kopieren', 'partitionKopieren', w => ({ nr: nr(w), start: muss(w.start, 'Start (Sektor)'), zielNr: w.zielNr ?? nr(w), zielStart: muss(w.zielStart, 'Zielstart'), neueSerie: w.neueSerie }), { lang: true, frage: 'Das Ziel wird überschrieben. Weiter?' }),
    s.knopf('Platte kopieren', 'platteKopieren', w => ({ nr: nr(w), zielNr: muss(w.zielNr, 'Zielplatte'), nur: w.nur ? zahlen(w.nur) : undefined, kennungenBehalten: w.kennungenBehalten, anpassen: w.anpassen }), { lang: true, frage: 'Die Zielplatte wird überschrieben. Weiter?' }));
  s.gruppe('Überschreiben');
  s.wahl('verfahren', 'Verfahren', [['nullen', 'Nullen'], ['einsen', 'Einsen'], ['zufall', 'Zufall'], ['dod', 'DoD 5220.22-M'], ['gutmann', 'Gutmann']]);
  s.zeile(s.knopf('Überschreiben', 'ueberschreiben', w => ({ nr: nr(w), start: w.start ?? 0, laenge: w.laenge ?? undefined, verfahren: w.verfahren }), { lang: true, frage: 'Die Daten werden unwiederbringlich überschrieben. Weiter?' }));
  s.gruppe('Dynamisch zu Basis');
  s.text('volumes', 'Volumes (start:länge, …)', '');
  s.zeile(s.knopf('Dynamisch zu Basis', 'dynamischZuBasis', w => ({ nr: nr(w), volumes: woerter(w.volumes).map(x => { const [a, b] = x.split(':').map(Number); return { start: a, laenge: b }; }) }), { lang: true, frage: 'Die Platte wird umgeschrieben. Weiter?' }));
  s.gruppe('Formatieren');
  s.wahl('dateisystem', 'Dateisystem', [['fat32', 'FAT32'], ['exfat', 'exFAT']]);
  s.text('name', 'Name', 'TALLANEX');
  s.zeile(s.knopf('Formatieren', 'formatieren', w => ({ ...teil(w), dateisystem: w.dateisystem, name: w.name }), { lang: true, frage: 'Die Partition wird formatiert. Weiter?' }));
  s.gruppe('Startsektor');
  s.text('serie', 'Seriennummer', '');
  s.zeile(s.knopf('Startsektor', 'startsektor', w => ({ nr: nr(w), start: muss(w.start, 'Start (Sektor)') })),
    s.knopf('Seriennummer setzen', 'seriennummer', w => { const t = teil(w); if (w.serie) t.serie = parseInt(w.serie, 16); return t; }),
    s.knopf('Startsektor anpassen', 'startsektorAnpassen', w => teil(w)));
  s.ende();
}

function abschnittTags() {
  const s = new Abschnitt('tags', 'Tags und Cover');
  s.pfad('pfad', 'Datei', 'datei', MEDIEN_FILTER);
  const bild = el('img', { id: 'tagCover', style: 'max-width:140px;max-height:140px;display:none' });
  s.knoten.append(bild);
  s.zeile(s.knopf('Info lesen', 'dateiInfo', w => ({ pfad: muss(w.pfad, 'Keine Datei gewählt.') }), { danach: d => {
    for (const k of ['titel', 'kuenstler', 'album', 'jahr']) s.f[k].setzen(d[k] || '');
    const c = d.cover || d.online;
    bild.style.display = c ? '' : 'none'; if (c) bild.src = c;
    return [d.name, dauer(d.sekunden), d.info, groesse(d.groesse), d.datum].filter(x => x).join(' · ') + (d.beschreibbar ? '' : '\n' + T('nicht beschreibbar'));
  } }), s.knopf('Cover-Daten', 'coverDaten', w => ({ pfad: w.pfad, kuenstler: w.kuenstler, album: w.album, titel: w.titel })));
  s.text('titel', 'Titel', '');
  s.text('kuenstler', 'Künstler', '');
  s.text('album', 'Album', '');
  s.text('jahr', 'Jahr', '');
  s.pfad('bild', 'Bild (Datei)', 'datei', 'Bilder|*.jpg;*.jpeg;*.png|Alle Dateien|*.*');
  s.haken('text', 'Titel, Künstler, Album und Jahr schreiben', true);
  s.zeile(s.knopf('Tags schreiben', 'tagsSchreiben', w => ({ pfad: muss(w.pfad, 'Keine Datei gewählt.'), text: w.text, titel: w.titel, kuenstler: w.kuenstler, album: w.album, jahr: w.jahr, bild: w.bild })));
  s.gruppe('Cover suchen');
  const treffer = el('div');
  s.zeile(s.knopf('Cover suchen', 'coverSuchen', w => ({ kuenstler: w.kuenstler, album: w.album, titel: w.titel }), { danach: d => {
    treffer.textContent = '';
    for (const t of (d && d.treffer) || []) treffer.append(el('span', { style: 'display:inline-block;margin:4px;text-align:center' },
      t.vorschau ? el('img', { src: t.vorschau, style: 'width:100px;height:100px;object-fit:cover;cursor:pointer', title: T('Bild (Datei)'), onclick: () => s.f.bild.setzen(t.datei || '') }) : null,
      el('div', { class: 'klein', text: (t.kuenstler || '') + ' – ' + (t.album || '') + ' (' + (t.quelle || '') + ')' })));
    return ((d && d.treffer) || []).length + ' ' + T('Treffer') + (d && d.netzfehler ? '\n' + T('Netzfehler') + ': ' + d.netzfehler : '');
  } }));
  s.ort.append(treffer);
  s.gruppe('Cover einbetten');
  s.liste('dateien', 'Dateien', MEDIEN_FILTER);
  s.haken('ueber', 'Vorhandene ersetzen', false);
  s.zeile(s.knopf('Cover einbetten', 'coverEinbetten', w => ({ dateien: muss(w.dateien, 'Es wurden keine Dateien gewählt.'), ueber: w.ueber }), { lang: true }),
    s.knopf('Cover im Hintergrund holen', 'coverVorlauf', w => ({ dateien: muss(w.dateien, 'Es wurden keine Dateien gewählt.').map(pfad => ({ pfad, kuenstler: '', album: '', titel: '' })) })));
  s.listeZiel = 'dateien';
  an('cover', d => { if (d && d.pfad) s.zeigen(T('Cover gefunden') + ': ' + d.pfad); });
  s.fuellen = d => s.f.pfad.setzen(d);
  s.ende();
}

function abschnittLizenz() {
  const s = new Abschnitt('lizenz', 'Lizenz');
  const stand = el('div', { class: 'antwort' });
  s.knoten.append(stand);
  const zeigen = d => {
    if (!d) return;
    stand.textContent = d.aktiv ? T('Lizenz') + ': ' + d.lizenz : d.test ? T('Testzeit') + ': ' + d.testTage + ' ' + T('Tage') : T('Die Testzeit ist abgelaufen.');
    if (d.meldung) stand.textContent += '\n' + d.meldung;
  };
  s.text('schluessel', 'Schlüssel', '');
  s.zeile(s.knopf('Stand', 'lizenz', {}, { danach: d => { zeigen(d); return inWorten(d); } }),
    s.knopf('Aktivieren', 'lizenzAktivieren', w => ({ schluessel: muss(w.schluessel, 'Schlüssel') }), { danach: d => { zeigen(d); return inWorten(d); } }),
    s.knopf('Freigeben', 'lizenzFreigeben', {}, { danach: d => { zeigen(d); return inWorten(d); }, frage: 'Die Lizenz auf diesem Rechner freigeben?' }));
  s.beimZeigen(() => rpc('lizenz').then(zeigen).catch(e => s.zeigen(e)));
  an('lizenz', zeigen);
  s.ende();
}

function abschnittUpdate() {
  const s = new Abschnitt('update', 'Update und Hilfe');
  s.zeile(s.knopf('Nach Updates suchen', 'updatePruefen', {}, { danach: d => d.ok ? (d.neuer ? T('Neue Version') + ': ' + d.version : T('Aktuell') + (d.version ? ': ' + d.version : '')) : (d.grund || inWorten(d)) }),
    s.knopf('Update laden', 'updateHolen', {}, { lang: true }),
    s.knopf('Update starten', 'updateStarten', {}, { frage: 'TallaNex wird beendet und das Update gestartet. Weiter?' }));
  s.gruppe('Hilfe');
  const text = el('div', { class: 'antwort' });
  s.ort.append(el('p', { text: T('TallaNex: virtuelle Laufwerke, Brennen, ISO, Rippen, Umwandeln, Video-DVD, Blu-ray, USB-Sticks, Partitionen, Tags und Cover. Links ein Abschnitt je Aufgabe; Dateien lassen sich auf die Liste des offenen Abschnitts ziehen.') }));
  s.zeile(s.knopf('Was ist neu', 'wasIstNeu', {}, { danach: d => { text.textContent = (d && d.text) || ''; return ''; } }));
  s.ort.append(text);
  s.beimZeigen(() => { if (!text.textContent) rpc('wasIstNeu').then(d => { text.textContent = (d && d.text) || ''; }).catch(() => {}); });
  s.ende();
}

// ---------- Aufrufe: von der Befehlszeile, einem zweiten Start oder dem Infobereich ----------
const SEITEN = { abbildBrennen: 'brennen', stick: 'stick', discIso: 'auslesen', einstLaufwerke: 'laufwerke', update: 'update', hilfe: 'update' };
const AKTIONEN = { brennen: 'brennen', stick: 'stick', bearbeiten: 'abbild', umwandeln: 'abbild', iso: 'auslesen', rippen: 'auslesen',
  isoOrdner: 'iso', audio: 'audio', videodvd: 'dvd', bluray: 'bluray', medien: 'umwandeln' };

async function aufrufHaupt(a) {
  if (!a || !a.aktion) return;
  const datei = a.datei || '';
  if (a.aktion === 'seite') { zeige(SEITEN[datei] || datei); return; }
  if (a.aktion.startsWith('uebergabe-')) {
    // Titel aus dem Player: audio → Audio-CD, mp3 → MP3-Disc, sonst Daten-Disc
    const ziel = a.aktion.slice(10);
    let pfade = [];
    try { pfade = await rpc('m3uLesen', { pfad: datei }) || []; } catch (e) { }
    if (ziel === 'audio') { abschnitte.audio.fuellen(pfade); zeige('audio'); return; }
    const s = zeige('brennen');
    s.f.teile.dazu(pfade);
    s.f.art.setzen(ziel === 'mp3' ? 'mp3' : 'daten');
    return;
  }
  const id = AKTIONEN[a.aktion];
  const s = zeige(id);
  if (!s) return;
  if (s.fuellen && datei) s.fuellen(datei);
  // Ein Abbild zum Bearbeiten wird gleich geöffnet, eines zum Umwandeln bekommt sein Ziel.
  if (a.aktion === 'bearbeiten') s.oeffnenKnopf.click();
  if (a.aktion === 'umwandeln') s.f.iso.setzen(ohneEndung(datei) + '.iso');
  if (a.aktion === 'isoOrdner') s.f.ziel.setzen(datei.replace(/[\\/]+$/, '') + '.iso');
  if (a.aktion === 'rippen') s.titelKnopf.click();
}

const HAUPT = [abschnittEinst, abschnittLaufwerke, abschnittAbbild, abschnittIso, abschnittBrennen, abschnittAudio,
  abschnittAuslesen, abschnittUmwandeln, () => abschnittDvd(false), () => abschnittDvd(true), abschnittFilm,
  abschnittStick, abschnittPartition, abschnittTags, abschnittLizenz, abschnittUpdate];

function neuAufbauen(offenId) {
  $('inhalt').textContent = ''; $('menue').textContent = '';
  for (const k of Object.keys(abschnitte)) delete abschnitte[k];
  kopfAufbauen();
  HAUPT.forEach(f => f());
  $('menue').append(el('button', { type: 'button', text: T('LANVEDOR Player öffnen'), onclick: () => rpc('fenster.playerStarten') }));
  zeige(offenId || 'einst');
}

aufbau.haupt = bereit => {
  neuAufbauen('einst');
  an('aufruf', aufrufHaupt);
  an('seite', was => zeige(SEITEN[was] || was));
  an('laufwerke', () => { const s = abschnitte.laufwerke; if (s && offenerAbschnitt === s) s.laden(); });
  an('gezeigt', () => { const s = offenerAbschnitt; if (s) (s.zeigenListe || []).forEach(f => f()); });
  if (bereit && bereit.auftrag) aufrufHaupt(bereit.auftrag);
};
