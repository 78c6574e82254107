'use strict';
// LANVEDOR Player: die Seite mit ?modus=player. Playlist, Wiedergabe über den Medienserver des
// Dienstes, Mini-Player, Infobereich und Übergabe an TallaNex.

const MEDIEN_ENDUNGEN = ['.mp3', '.flac', '.m4a', '.aac', '.ogg', '.oga', '.opus', '.wav', '.wma', '.aiff', '.alac',
  '.mp4', '.mkv', '.avi', '.mov', '.webm', '.mpg', '.mpeg', '.ts', '.m2ts', '.vob', '.wmv', '.flv'];
const PL_FILTER = 'Playlisten|*.m3u;*.m3u8;*.pls|Alle Dateien|*.*';

Object.assign(EN, {
  'Playlist': 'Playlist', 'Abspielen': 'Play', 'Pause': 'Pause', 'Zurück': 'Previous', 'Weiter': 'Next', 'Stopp': 'Stop',
  'Wiederholen': 'Repeat', 'aus': 'off', 'alle': 'all', 'einen': 'one', 'Tonspur': 'Audio track', 'Untertitel': 'Subtitles',
  'Mini-Player': 'Mini player', 'Immer oben': 'Always on top', 'Disc …': 'Disc …', 'Playlist laden': 'Load playlist',
  'Playlist speichern': 'Save playlist', 'Gespeicherte Playlisten': 'Saved playlists', 'An TallaNex': 'To TallaNex',
  'als Audio-CD': 'as audio CD', 'als MP3-Disc': 'as MP3 disc', 'als Daten-Disc': 'as data disc', 'TallaNex starten': 'Start TallaNex',
  'Titel der Disc': 'Disc titles', 'Es spielt gerade nichts.': 'Nothing is playing.',
});

const pl = { liste: [], nr: -1, info: null, versatz: 0, wiederholen: 'aus' };

function aufbauPlayer(bereit) {
  $('name').textContent = 'LANVEDOR Player';
  document.title = 'LANVEDOR Player';
  $('menue').style.display = 'none';
  const s = new Abschnitt('player', 'Playlist');
  s.knoten.querySelector('h2').classList.add('nichtMini');
  const v = el('video', { id: 'pVideo', preload: 'auto', playsinline: true, crossorigin: 'anonymous' });
  const cover = el('img', { id: 'cover', alt: '', style: 'display:none' });
  const titel = el('div', { id: 'pTitel', text: T('Es spielt gerade nichts.') });
  const zeit = el('span', { id: 'pZeit', text: '0:00 / 0:00' });
  const lauf = el('input', { type: 'range', min: 0, max: 1000, value: 0, style: 'flex:1' });
  const spielKnopf = el('button', { type: 'button', text: '▶', title: T('Abspielen'), onclick: () => umschalten() });
  const wied = el('select', { title: T('Wiederholen') }, ...[['aus', 'aus'], ['alle', 'alle'], ['einer', 'einen']].map(([w, t]) => el('option', { value: w, text: T('Wiederholen') + ': ' + T(t) })));
  const ton = el('select', { title: T('Tonspur') });
  const ut = el('select', { title: T('Untertitel') });
  const oben = el('input', { type: 'checkbox', checked: einst.miniOben !== false });
  s.knoten.append(el('div', { class: 'nichtMini' }, cover), v, titel,
    el('div', { class: 'zeile' },
      el('button', { type: 'button', text: '|◀', title: T('Zurück'), onclick: () => schritt(-1) }), spielKnopf,
      el('button', { type: 'button', text: '▶|', title: T('Weiter'), onclick: () => schritt(1) }),
      el('button', { type: 'button', text: '■', title: T('Stopp'), onclick: stopp }), lauf, zeit),
    el('div', { class: 'zeile' }, wied, ton, ut,
      el('button', { type: 'button', text: T('Mini-Player'), onclick: () => rpc('fenster.mini').then(miniZeigen) }),
      el('label', {}, oben, ' ' + T('Immer oben'))));
  wied.onchange = () => { pl.wiederholen = wied.value; };
  oben.onchange = () => rpc('fenster.oben', { an: oben.checked });

  // Die Playlist
  s.gruppe('Playlist');
  s.ort.classList.add('nichtMini');
  const tab = el('table', { id: 'plListe' });
  const disc = el('input', { type: 'text', placeholder: 'D:\\  /  VIDEO_TS  /  ISO', size: 28 });
  const plWahl = el('select', {}, el('option', { value: '', text: T('Gespeicherte Playlisten') }));
  const uebergabe = el('select', {}, ...[['audio', 'als Audio-CD'], ['mp3', 'als MP3-Disc'], ['daten', 'als Daten-Disc']].map(([w, t]) => el('option', { value: w, text: T(t) })));
  const dialog = async (m, p) => { try { const r = await rpc(m, p); if (r) await dazu([].concat(r)); } catch (e) { s.zeigen(e); } };
  s.zeile(
    el('button', { type: 'button', text: T('Dateien …'), onclick: () => dialog('dateienWaehlen', { filter: MEDIEN_FILTER, mehrere: true }) }),
    el('button', { type: 'button', text: T('Ordner …'), onclick: () => dialog('ordnerWaehlenMehrere', { vorschlag: '' }) }),
    disc, el('button', { type: 'button', text: T('Titel der Disc'), onclick: () => discTitel(disc.value.trim()) }),
    el('button', { type: 'button', text: T('Entfernen'), onclick: entfernen }),
    el('button', { type: 'button', text: T('Leeren'), onclick: () => { stopp(); pl.liste = []; pl.nr = -1; zeichnen(); } }));
  s.zeile(
    el('button', { type: 'button', text: T('Playlist laden'), onclick: async () => {
      try { const r = await rpc('dateienWaehlen', { filter: PL_FILTER, mehrere: false }); if (r && r[0]) await m3uLaden(r[0]); } catch (e) { s.zeigen(e); }
    } }),
    plWahl,
    el('button', { type: 'button', text: T('Playlist speichern'), onclick: speichern }),
    uebergabe,
    el('button', { type: 'button', text: T('An TallaNex'), onclick: () => {
      const pfade = pl.liste.filter(x => !x.discNr).map(x => x.pfad);
      if (!pfade.length) { s.zeigen(new Error(T('Es wurden keine Dateien gewählt.'))); return; }
      rpc('fenster.burn', { ziel: uebergabe.value, pfade }).then(() => s.zeigen(T('Fertig.')), e => s.zeigen(e));
    } }),
    el('button', { type: 'button', text: T('TallaNex starten'), onclick: () => rpc('fenster.burnStarten') }));
  s.ort.append(tab);
  s.ende();
  zeige('player');

  plWahl.onchange = () => { if (plWahl.value) m3uLaden(plWahl.value); plWahl.value = ''; };
  const playlisten = () => rpc('playlisten').then(l => {
    plWahl.length = 1;
    for (const p of l || []) plWahl.append(el('option', { value: p, text: dateiname(p) }));
  }).catch(e => s.zeigen(e));
  playlisten();

  // Griffe am Rand des Mini-Players: Windows zieht die Größe
  for (const r of ['l', 'r', 'o', 'u', 'lo', 'ro', 'lu', 'ru']) {
    const st = { l: 'left:0;top:6px;bottom:6px;width:5px;cursor:ew-resize', r: 'right:0;top:6px;bottom:6px;width:5px;cursor:ew-resize',
      o: 'top:0;left:6px;right:6px;height:5px;cursor:ns-resize', u: 'bottom:0;left:6px;right:6px;height:5px;cursor:ns-resize',
      lo: 'left:0;top:0;width:8px;height:8px;cursor:nwse-resize', ru: 'right:0;bottom:0;width:8px;height:8px;cursor:nwse-resize',
      ro: 'right:0;top:0;width:8px;height:8px;cursor:nesw-resize', lu: 'left:0;bottom:0;width:8px;height:8px;cursor:nesw-resize' }[r];
    document.body.append(el('div', { class: 'griff', style: 'position:fixed;display:none;z-index:9;' + st,
      onmousedown: e => { if (e.button === 0) rpc('fenster.groesse', { r }); } }));
  }
  function miniZeigen(d) {
    if (!d) return;
    const mini = !!(d.an ?? d.mini);
    document.body.classList.toggle('mini', mini);
    document.querySelectorAll('.griff').forEach(g => { g.style.display = mini && !d.balken ? 'block' : 'none'; });
  }
  an('mini', miniZeigen);

  function zeichnen() {
    tab.textContent = '';
    pl.liste.forEach((x, i) => tab.append(el('tr', { class: i === pl.nr ? 'spielt' : null, ondblclick: () => spielen(i),
      onclick: e => { e.currentTarget.classList.toggle('gewaehlt'); } },
      el('td', { text: String(i + 1) }), el('td', { text: x.titel || dateiname(x.pfad) }),
      el('td', { text: x.kuenstler || '' }), el('td', { text: x.sekunden ? dauer(x.sekunden) : '' }),
      el('td', { class: 'klein', text: x.fehler || '' }))));
  }
  function entfernen() {
    const weg = new Set([...tab.querySelectorAll('tr.gewaehlt')].map(r => r.rowIndex));
    const jetzt = pl.liste[pl.nr];
    pl.liste = pl.liste.filter((_, i) => !weg.has(i));
    pl.nr = pl.liste.indexOf(jetzt);
    if (pl.nr < 0 && jetzt) stopp();
    zeichnen();
  }

  /** Dateien, Ordner, Discs und Playlisten aufnehmen; Namen und Längen kommen über «titel». */
  async function dazu(pfade, abspielen) {
    const dateien = [];
    try {
      const info = await rpc('einlesen', { dateien: pfade }) || [];
      for (const x of info) {
        if (x.ordner) {
          const l = await rpc('auflisten', { pfad: x.pfad, endungen: MEDIEN_ENDUNGEN.concat(['.m3u', '.m3u8']), tief: true }) || [];
          for (const y of l) if (!y.ordner) dateien.push(y.pfad);
        } else if (/\.(m3u8?|pls)$/i.test(x.pfad)) {
          dateien.push(...(await rpc('m3uLesen', { pfad: x.pfad }) || []));
        } else dateien.push(x.pfad);
      }
    } catch (e) { s.zeigen(e); }
    if (!dateien.length) return;
    const anfang = pl.liste.length;
    for (const p of dateien) pl.liste.push({ pfad: p, titel: dateiname(p) });
    zeichnen();
    try {
      const d = await rpc('titel', { dateien });
      (d && d.titel || []).forEach((t, i) => { const x = pl.liste[anfang + i]; if (x) Object.assign(x, t, { titel: t.titel || x.titel }); });
      zeichnen();
      // Cover der Musik im Hintergrund holen; das Ereignis «cover» meldet jeden Treffer.
      const musik = (d && d.titel || []).filter(t => !t.video && !t.fehler);
      if (musik.length) rpc('coverVorlauf', { dateien: musik.map(t => ({ pfad: t.pfad, kuenstler: t.kuenstler || '', album: t.album || '', titel: t.titel || '' })) }).catch(() => {});
    } catch (e) { s.zeigen(e); }
    if (abspielen) spielen(anfang);
  }
  async function m3uLaden(pfad) {
    try { const l = await rpc('m3uLesen', { pfad }); await dazu(l || []); } catch (e) { s.zeigen(e); }
  }
  async function speichern() {
    try {
      const z = await rpc('speichernUnter', { filter: 'M3U8|*.m3u8|M3U|*.m3u', vorschlag: 'Playlist.m3u8' });
      if (!z) return;
      const d = await rpc('m3uSpeichern', { ziel: z, eintraege: pl.liste.filter(x => !x.discNr).map(x => ({ pfad: x.pfad, sekunden: x.sekunden || 0, titel: x.titel || '', kuenstler: x.kuenstler || '' })) });
      s.zeigen(inWorten(d), d);
      playlisten();
    } catch (e) { s.zeigen(e); }
  }
  async function discTitel(pfad) {
    if (!pfad) { s.zeigen(new Error(T('Bitte einen gültigen Pfad angeben.'))); return; }
    try {
      const d = await rpc('discLesen', { pfad });
      if (d.meldung) s.zeigen(d.meldung);
      const anfang = pl.liste.length;
      for (const t of d.titel || []) pl.liste.push({ pfad, discNr: t.nr, titel: (d.name || 'Disc') + ' – ' + T('Titel') + ' ' + t.nr + (t.haupt ? ' ★' : ''), sekunden: t.sekunden, video: true });
      zeichnen();
      if (pl.liste.length > anfang && pl.nr < 0) spielen(anfang + Math.max(0, (d.titel || []).findIndex(t => t.haupt)));
    } catch (e) { s.zeigen(e); }
  }

  // ---------- Wiedergabe ----------
  function adresse(start) {
    const i = pl.info;
    const a = ton.value || '', b = ut.selectedOptions[0] && ut.selectedOptions[0].dataset.bild ? ut.value : '';
    // Direkt, solange weder Tonspur noch Bild-Untertitel gewählt sind; sonst umgewandelt ab «start».
    if (i.direkt && !a && !b) { pl.versatz = 0; return i.url; }
    pl.versatz = start || 0;
    return i.url.replace('/d/', '/s/') + '?t=' + (start || 0).toFixed(1) + (a ? '&a=' + a : '') + (b ? '&b=' + b : '');
  }
  function laden(start) {
    v.textContent = '';
    for (const u of (pl.info.untertitel || []).filter(x => !x.bild)) {
      const tr = el('track', { kind: 'subtitles', src: pl.info.ut + '?n=' + u.nr, srclang: u.sprache || 'und', label: u.titel || u.sprache || ('#' + u.nr) });
      v.append(tr);
    }
    v.src = adresse(start);
    if (pl.info.direkt && !pl.versatz && start) v.currentTime = start;
    v.play().catch(() => {});
    utWaehlen();
  }
  function utWaehlen() {
    const n = ut.value, bild = ut.selectedOptions[0] && ut.selectedOptions[0].dataset.bild;
    [...v.textTracks].forEach((t, i) => { const u = (pl.info.untertitel || []).filter(x => !x.bild)[i]; t.mode = !bild && u && String(u.nr) === n ? 'showing' : 'disabled'; });
  }
  async function spielen(i) {
    if (i < 0 || i >= pl.liste.length) return;
    pl.nr = i; zeichnen();
    const x = pl.liste[i];
    titel.textContent = '…';
    try {
      pl.info = x.discNr ? await rpc('discTitel', { pfad: x.pfad, nr: x.discNr }) : await rpc('abspielen', { pfad: x.pfad });
    } catch (e) { titel.textContent = e.message; x.fehler = e.message; zeichnen(); return; }
    const i2 = pl.info;
    titel.textContent = (i2.kuenstler ? i2.kuenstler + ' – ' : '') + (i2.titel || x.titel || dateiname(x.pfad)) + (i2.album ? ' · ' + i2.album : '') + (i2.info ? '  (' + i2.info + ')' : '');
    $('kopfText').textContent = i2.titel || x.titel || dateiname(x.pfad);
    ton.textContent = ''; ton.append(el('option', { value: '', text: T('Tonspur') + ': ' + T('Standard') }));
    for (const t of i2.tonspuren || []) ton.append(el('option', { value: t.nr, text: [t.nr, t.sprache, t.titel, t.codec, t.kanaele ? t.kanaele + 'ch' : ''].filter(y => y).join(' ') }));
    ut.textContent = ''; ut.append(el('option', { value: '', text: T('Untertitel') + ': ' + T('aus') }));
    for (const u of i2.untertitel || []) { const o = el('option', { value: u.nr, text: [u.nr, u.sprache, u.titel, u.codec].filter(y => y).join(' ') }); if (u.bild) o.dataset.bild = '1'; ut.append(o); }
    ton.style.display = (i2.tonspuren || []).length > 1 ? '' : 'none';
    ut.style.display = (i2.untertitel || []).length ? '' : 'none';
    coverZeigen(i2.video ? null : i2.cover);
    if (!i2.video && !i2.cover && !x.discNr) rpc('dateiInfo', { pfad: x.pfad }).then(d => { if (pl.liste[pl.nr] === x && d && d.online) coverZeigen(d.online); }).catch(() => {});
    v.style.display = i2.video ? '' : 'none';
    laden(0);
  }
  function coverZeigen(url) { cover.style.display = url ? '' : 'none'; if (url) cover.src = url; }
  function gesamt() { return (pl.info && pl.info.sekunden) || (isFinite(v.duration) ? v.duration : 0); }
  function jetzt() { return pl.versatz + (v.currentTime || 0); }
  function status() {
    const x = pl.liste[pl.nr];
    rpc('fenster.status', x && pl.info ? { da: true, titel: pl.info.titel || x.titel, kuenstler: pl.info.kuenstler || x.kuenstler || '', zeit: jetzt(), dauer: gesamt(), spielt: !v.paused } : { da: false }).catch(() => {});
  }
  function umschalten() {
    if (!pl.info) { spielen(Math.max(0, pl.nr)); return; }
    if (v.paused) v.play().catch(() => {}); else v.pause();
  }
  function schritt(r) {
    if (!pl.liste.length) return;
    let n = pl.nr + r;
    if (n >= pl.liste.length) n = pl.wiederholen === 'alle' ? 0 : -1;
    if (n < 0 && r < 0) n = 0;
    if (n < 0) { stopp(); return; }
    spielen(n);
  }
  function stopp() {
    v.pause(); v.removeAttribute('src'); v.load();
    pl.info = null; pl.versatz = 0;
    titel.textContent = T('Es spielt gerade nichts.'); spielKnopf.textContent = '▶';
    $('kopfText').textContent = '';
    zeichnen(); status();
  }
  v.addEventListener('play', () => { spielKnopf.textContent = '❚❚'; status(); });
  v.addEventListener('pause', () => { spielKnopf.textContent = '▶'; status(); });
  v.addEventListener('ended', () => { if (pl.wiederholen === 'einer') spielen(pl.nr); else schritt(1); });
  v.addEventListener('error', () => { if (pl.info) titel.textContent += ' – ' + T('Fehler'); });
  v.addEventListener('timeupdate', () => {
    const g = gesamt();
    zeit.textContent = dauer(jetzt()) + ' / ' + dauer(g);
    if (!lauf.matches(':active')) lauf.value = g ? Math.round(jetzt() * 1000 / g) : 0;
  });
  lauf.addEventListener('change', () => {
    if (!pl.info) return;
    const ziel = gesamt() * lauf.value / 1000;
    // Direkt gespielte Dateien springen im Element; umgewandelte werden ab der Stelle neu geholt.
    if (pl.info.direkt && !pl.versatz && !ton.value && !(ut.selectedOptions[0] && ut.selectedOptions[0].dataset.bild)) v.currentTime = ziel;
    else laden(ziel);
    status();
  });
  ton.onchange = () => { if (pl.info) laden(jetzt()); };
  ut.onchange = () => { if (!pl.info) return; if (ut.selectedOptions[0] && ut.selectedOptions[0].dataset.bild || pl.versatz) laden(jetzt()); else utWaehlen(); };

  // ---------- Ereignisse ----------
  an('player', was => {
    if (was === 'play') umschalten();
    else if (was === 'weiter') schritt(1);
    else if (was === 'zurueck') schritt(-1);
    else if (was === 'stopp') stopp();
  });
  an('aufruf', a => playerAufruf(a));
  an('cover', d => {
    const x = pl.liste[pl.nr];
    if (d && x && d.pfad === x.pfad && pl.info && !pl.info.video) rpc('dateiInfo', { pfad: x.pfad }).then(i => coverZeigen(i.cover || i.online)).catch(() => {});
  });
  s.gezogen = dateien => dazu(dateien, pl.liste.length === 0);
  async function playerAufruf(a) {
    if (!a) return;
    const dateien = String(a.datei || '').split('\n').filter(x => x);
    if (!dateien.length) return;
    if (a.aktion === 'dazu') await dazu(dateien, pl.nr < 0);
    else { const n = pl.liste.length; await dazu(dateien); if (pl.liste.length > n) spielen(n); }
  }
  document.addEventListener('keydown', e => {
    if (e.target.tagName === 'INPUT' || e.target.tagName === 'SELECT') return;
    if (e.code === 'Space') { e.preventDefault(); umschalten(); }
    else if (e.code === 'ArrowRight' && e.ctrlKey) schritt(1);
    else if (e.code === 'ArrowLeft' && e.ctrlKey) schritt(-1);
  });
  if (bereit && bereit.auftrag) playerAufruf(bereit.auftrag);
  window.lanvedorPlayer = { pl, spielen, dazu, stopp };
}

aufbau.player = aufbauPlayer;
