'use strict';
// LANVEDOR Archiv: die Seite mit ?modus=archiv. Der Aufruf (Start.ArchivAufruf) kommt mit der
// Antwort auf «fenster.bereit»: modus packen, entpacken (kleine Ansicht), konfig, neu (Pack-Dialog),
// sonst das Archiv selbst (großer Dialog).

const ARCHIV_FILTER = 'Archive|*.glxb;*.zip;*.7z;*.rar;*.tar;*.gz;*.tgz;*.bz2;*.xz;*.cab;*.iso|Alle Dateien|*.*';
const ENDUNG = { glxb: '.glxb', zip: '.zip', '7z': '.7z', rar: '.rar' };

Object.assign(EN, {
  'Archiv': 'Archive', 'Archiv öffnen': 'Open archive', 'Entpacken': 'Extract', 'Hier entpacken': 'Extract here',
  'In Ordner mit Archivnamen': 'Into folder named after the archive', 'In gewählten Ordner': 'Into chosen folder',
  'Neues Archiv': 'New archive', 'Packen': 'Pack', 'Stufe': 'Level', 'Ort': 'Place', 'Inhalt': 'Contents',
  'schnell': 'fast', 'normal': 'normal', 'stark': 'strong', 'maximal': 'maximum', 'Eintrag öffnen': 'Open entry',
  'Einträge': 'entries', 'nur lesen': 'read only', 'Fenster schließen': 'Close window', 'Packe': 'Packing', 'Entpacke': 'Extracting',
});

const ar = { pfad: '', eintraege: [], aendern: false, formate: ['glxb', 'zip'] };

/** Die Felder des Aufrufs, wie Start sie mitgibt. */
function aufrufFelder(a) {
  const dateien = [].concat(a.dateien || a.pfade || a.pfad || a.datei || []).filter(x => x);
  return { modus: a.modus || 'archiv', dateien, art: a.format || a.art || a.wie || a.ziel || '' };
}

function aufbauArchiv(bereit) {
  $('name').textContent = 'LANVEDOR Archiv';
  document.title = 'LANVEDOR Archiv';
  $('menue').style.display = 'none';
  $('lBeenden').style.display = 'none';
  const a = aufrufFelder((bereit && bereit.auftrag) || {});
  ar.formateDa = rpc('archivFormate').then(l => { ar.formate = l || ar.formate; (ar.formatWahl || []).forEach(f => f.optionen(ar.formate.map(x => [x, x]))); }).catch(() => {});
  ar.formatWahl = [];
  archivDialog();
  packDialog();
  kleineAnsicht();
  if (a.modus === 'packen') kleinPacken(a);
  else if (a.modus === 'entpacken') kleinEntpacken(a);
  else if (a.modus === 'konfig' || a.modus === 'neu') packDialogZeigen(a.dateien, a.modus);
  else { fensterGroesse('archiv'); zeige('archiv'); if (a.dateien[0]) archivOeffnen(a.dateien[0]); }
}

/** Fenstergröße je Ansicht; danach passt das Fenster sich an, wenn der Seite Platz fehlt. */
function fensterGroesse(art) {
  rpc('fenster.archivGroesse', { art }).then(() => setTimeout(archivPassen, 150)).catch(() => {});
}
function archivPassen() {
  const d = document.documentElement;
  const dw = Math.max(0, d.scrollWidth - window.innerWidth), dh = Math.max(0, d.scrollHeight - window.innerHeight)
    + Math.max(0, $('inhalt').scrollHeight - $('inhalt').clientHeight);
  if (dw > 0 || dh > 0) rpc('fenster.archivPassen', { dw, dh, z: window.devicePixelRatio || 1, iw: window.innerWidth, ih: window.innerHeight }).catch(() => {});
}

// ---------- Der große Dialog: ein Archiv ansehen und bearbeiten ----------
function archivDialog() {
  const s = new Abschnitt('archiv', 'Archiv');
  const pfad = s.pfad('datei', 'Archiv', 'datei', ARCHIV_FILTER);
  pfad.knoten.addEventListener('change', () => archivOeffnen(pfad.wert()));
  const tab = el('table', { id: 'arBaum' });
  const auswahl = () => [...tab.querySelectorAll('tr.gewaehlt')].map(r => r.dataset.pfad);
  s.zeile(
    s.knopf('Hier entpacken', 'entpacken', () => ({ pfad: muss(ar.pfad, 'Keine Datei gewählt.'), ziel: ordnerVon(ar.pfad), auswahl: auswahl() }), { lang: true }),
    el('button', { type: 'button', class: 'start', text: T('In Ordner mit Archivnamen'), onclick: () => inArchivOrdner(s, ar.pfad, auswahl()) }),
    el('button', { type: 'button', class: 'start', text: T('In gewählten Ordner'), onclick: async () => {
      const z = await rpc('ordnerWaehlen', { vorschlag: ordnerVon(ar.pfad) }).catch(e => { s.zeigen(e); return null; });
      if (z) s.ausfuehren('entpacken', { pfad: ar.pfad, ziel: z, auswahl: auswahl() }, { lang: true });
    } }),
    el('button', { type: 'button', class: 'start', text: T('Hinzufügen'), onclick: async () => {
      const l = await rpc('dateienWaehlen', { filter: '', mehrere: true }).catch(e => { s.zeigen(e); return null; });
      if (l) hinzu(l);
    } }),
    s.knopf('Entfernen', 'entfernen', () => ({ pfad: ar.pfad, auswahl: muss(auswahl(), 'Es wurde nichts gewählt.') }), { lang: true, frage: 'Die gewählten Einträge aus dem Archiv entfernen?', danach: () => { archivOeffnen(ar.pfad); } }),
    el('button', { type: 'button', text: T('Eintrag öffnen'), onclick: () => { const x = auswahl()[0]; if (x) eintragOeffnen(x); } }),
    el('button', { type: 'button', text: T('Neues Archiv'), onclick: () => packDialogZeigen([], 'neu') }));
  s.stufe = s.wahl('stufe', 'Stufe', [['1', 'schnell'], ['2', 'normal'], ['3', 'stark'], ['4', 'maximal']]);
  s.stufe.setzen('2');
  s.knoten.append(tab);
  s.ende();
  ar.tab = tab; ar.s = s;
  s.gezogen = dateien => { if (!ar.pfad || /\.(glxb|zip|7z|rar)$/i.test(dateien[0]) && dateien.length === 1) archivOeffnen(dateien[0]); else hinzu(dateien); };

  async function hinzu(dateien) {
    const d = await s.ausfuehren('hinzufuegen', { pfad: muss(ar.pfad, 'Keine Datei gewählt.'), dateien, ordner: ar.ordner || '', stufe: Number(s.stufe.wert()) }, { lang: true });
    if (d) archivOeffnen(ar.pfad);
  }
  // Einträge herausziehen: erst still in einen Ordner neben dem Archiv entpacken, dann zieht Windows
  // die Dateien, solange die Maustaste unten ist.
  let druck = null;
  tab.addEventListener('mousedown', e => { const r = e.target.closest('tr'); if (e.button === 0 && r && r.dataset.pfad) druck = { x: e.clientX, y: e.clientY, r }; });
  document.addEventListener('mouseup', () => { druck = null; });
  tab.addEventListener('mousemove', async e => {
    if (!druck || !(e.buttons & 1) || Math.abs(e.clientX - druck.x) + Math.abs(e.clientY - druck.y) < 8) return;
    const r = druck.r; druck = null;
    if (!r.classList.contains('gewaehlt')) r.classList.add('gewaehlt');
    const wahl = auswahl();
    const eltern = wahl.map(p => p.includes('/') ? p.slice(0, p.lastIndexOf('/')) : '');
    const basis = eltern.every(x => x === eltern[0]) ? eltern[0] : '';
    const t = trenner(ar.pfad);
    const ziel = ordnerVon(ar.pfad) + t + '.' + dateiname(ar.pfad) + '.ziehen' + t + Date.now().toString(36);
    try {
      const pfade = await rpc('entpackenStill', { pfad: ar.pfad, ziel, auswahl: wahl, basis });
      await rpc('fenster.rausziehen', { pfade });
    } catch (err) { s.zeigen(err); }
  });
}

function baumZeichnen() {
  const tab = ar.tab;
  tab.textContent = '';
  tab.append(el('tr', {}, ...['Name', 'Größe', 'gepackt', 'Datum'].map(t => el('th', { text: T(t) }))));
  // Ordner zuerst, dann Dateien; jede Stufe eingerückt
  const l = ar.eintraege.slice().sort((x, y) => {
    const a = x.pfad.split('/'), b = y.pfad.split('/');
    for (let i = 0; i < Math.min(a.length, b.length); i++) {
      if (a[i] !== b[i]) {
        const ao = i < a.length - 1 || x.ordner, bo = i < b.length - 1 || y.ordner;
        if (ao !== bo) return ao ? -1 : 1;
        return a[i].localeCompare(b[i]);
      }
    }
    return a.length - b.length;
  });
  for (const e of l) {
    const teile = e.pfad.replace(/\/$/, '').split('/');
    tab.append(el('tr', { 'data-pfad': e.pfad.replace(/\/$/, ''),
      onclick: ev => { if (!ev.ctrlKey) tab.querySelectorAll('tr.gewaehlt').forEach(r => r.classList.remove('gewaehlt')); ev.currentTarget.classList.toggle('gewaehlt'); ar.ordner = e.ordner ? e.pfad.replace(/\/$/, '') : teile.slice(0, -1).join('/'); },
      ondblclick: () => { if (!e.ordner) eintragOeffnen(e.pfad); } },
    el('td', { text: '  '.repeat(teile.length - 1) + teile[teile.length - 1] + (e.ordner ? '/' : '') }),
    el('td', { text: e.ordner ? '' : groesse(e.groesse) }), el('td', { text: e.ordner ? '' : groesse(e.gepackt) }), el('td', { text: e.zeit || '' })));
  }
}

async function archivOeffnen(pfad) {
  const s = ar.s;
  if (!pfad) return;
  try {
    const d = await rpc('archivInhalt', { pfad });
    ar.pfad = pfad; ar.eintraege = d.eintraege || []; ar.aendern = !!d.aendern; ar.ordner = '';
    s.f.datei.setzen(pfad);
    $('kopfText').textContent = dateiname(pfad);
    rpc('fenster.titel', { text: dateiname(pfad) + ' – LANVEDOR Archiv' }).catch(() => {});
    baumZeichnen();
    const summe = ar.eintraege.reduce((x, e) => x + (e.groesse || 0), 0);
    s.zeigen(d.format + ' · ' + ar.eintraege.length + ' ' + T('Einträge') + ' · ' + groesse(summe) + (ar.aendern ? '' : ' · ' + T('nur lesen')));
  } catch (e) { s.zeigen(e); }
}

async function eintragOeffnen(eintrag) {
  // mit dem Elternordner als Basis, damit die Datei selbst (nicht ihr oberster Ordner) herauskommt
  const basis = eintrag.includes('/') ? eintrag.slice(0, eintrag.lastIndexOf('/')) : '';
  try { await rpc('eintragOeffnen', { pfad: ar.pfad, eintrag, basis }); } catch (e) { ar.s.zeigen(e); }
}

async function inArchivOrdner(s, pfad, auswahl) {
  try {
    const t = trenner(pfad);
    const frei = await rpc('freierName', { pfad: ordnerVon(pfad) + t + ohneEndung(dateiname(pfad)) });
    return await s.ausfuehren('entpacken', { pfad, ziel: frei.pfad, auswahl: auswahl || [] }, { lang: true });
  } catch (e) { s.zeigen(e); }
}

// ---------- Der Pack-Dialog (konfig, neu) ----------
function packDialog() {
  const s = new Abschnitt('packen', 'Neues Archiv');
  s.text('name', 'Name', 'Archiv');
  s.pfad('ort', 'Ort', 'ordner');
  ar.formatWahl.push(s.wahl('format', 'Format', ar.formate.map(x => [x, x])));
  s.wahl('stufe', 'Stufe', [['1', 'schnell'], ['2', 'normal'], ['3', 'stark'], ['4', 'maximal']]).setzen('2');
  s.liste('dateien', 'Inhalt');
  s.zeile(el('button', { type: 'button', class: 'start', text: T('Packen'), onclick: () => packen(s) }),
    el('button', { type: 'button', text: T('Archiv öffnen'), onclick: () => { fensterGroesse('archiv'); zeige('archiv'); } }));
  s.ende();
  s.fertig = d => { if (d && d.datei) { fensterGroesse('archiv'); zeige('archiv'); archivOeffnen(d.datei); } };
}
async function packen(s, danach) {
  const w = s.w();
  try {
    muss(w.dateien, 'Es wurden keine Dateien gewählt.');
    const ort = w.ort || ordnerVon(w.dateien[0]);
    const frei = await rpc('freierName', { pfad: ort + trenner(ort) + (w.name || 'Archiv') + (ENDUNG[w.format] || '.' + w.format) });
    const d = await s.ausfuehren('packen', { ziel: frei.pfad, format: w.format, stufe: Number(w.stufe), dateien: w.dateien }, { lang: true,
      danach: d => wort('datei') + ': ' + d.datei + '\n' + groesse(d.roh) + ' → ' + groesse(d.gepackt) + ' (' + d.sekunden + ' s)' + ((d.fehler || []).length ? '\n' + wort('fehler') + ': ' + d.fehler.join(', ') : '') });
    if (d && (danach || s.fertig)) (danach || s.fertig)(d);
  } catch (e) { s.zeigen(e); }
}
function packDialogZeigen(dateien, modus) {
  const s = abschnitte.packen;
  fensterGroesse('konfig');
  zeige('packen');
  s.f.dateien.setzen(dateien);
  if (dateien[0]) {
    s.f.name.setzen(ohneEndung(dateiname(dateien[0])) + (dateien.length > 1 && modus !== 'neu' ? '' : ''));
    s.f.ort.setzen(ordnerVon(dateien[0]));
  }
}

// ---------- Die kleine Ansicht: packen oder entpacken mit Fortschritt ----------
function kleineAnsicht() {
  const s = new Abschnitt('klein', 'Archiv');
  s.knoten.append(s.antwortBox);
  s.zeile(el('button', { type: 'button', text: T('Fenster schließen'), onclick: () => rpc('fenster.zu') }));
}
async function kleinPacken(a) {
  fensterGroesse('klein');
  const s = zeige('klein');
  const fmt = ar.formate.includes(a.art) || ENDUNG[a.art] ? a.art : 'zip';
  s.knoten.querySelector('h2').textContent = T('Packe') + ' ' + a.dateien.map(dateiname).join(', ') + ' (' + fmt + ')';
  if (a.art === 'dialog') { packDialogZeigen(a.dateien, 'konfig'); return; }
  const p = abschnitte.packen;
  p.f.dateien.setzen(a.dateien);
  p.f.name.setzen(a.dateien.length === 1 ? ohneEndung(dateiname(a.dateien[0])) : dateiname(ordnerVon(a.dateien[0])));
  p.f.ort.setzen(ordnerVon(a.dateien[0]));
  // die Formatwahl kennt 7z und rar erst mit der Antwort auf archivFormate
  await ar.formateDa;
  p.f.format.setzen(fmt);
  p.antwortBox = s.antwortBox;
  await packen(p, () => {});
}
async function kleinEntpacken(a) {
  fensterGroesse('klein');
  const s = zeige('klein');
  const pfad = a.dateien[0] || '';
  s.knoten.querySelector('h2').textContent = T('Entpacke') + ' ' + dateiname(pfad);
  if (a.art === 'hier') return s.ausfuehren('entpacken', { pfad, ziel: ordnerVon(pfad) }, { lang: true });
  if (a.art === 'ordner') return inArchivOrdner(s, pfad);
  // «waehlen»: einen Ordner wählen, sonst der große Dialog
  const z = await rpc('ordnerWaehlen', { vorschlag: ordnerVon(pfad) }).catch(e => { s.zeigen(e); return null; });
  if (z) return s.ausfuehren('entpacken', { pfad, ziel: z }, { lang: true });
  fensterGroesse('archiv'); zeige('archiv'); archivOeffnen(pfad);
}

aufbau.archiv = aufbauArchiv;
