/* view.js: View mode - an open file's text form in a textarea, saved back in its own format.
   It sets app.openFile, registers every open document in app.docs, and gives chat.js app.view:
     open(panel, path) → Promise<doc>;  form(read data) → {text, label, hex?, sheet?, readOnly?}
     diff(a[], b[]) → hunks [{a, n, b, m}]: lines a..a+n-1 of a (0-based) became b..b+m-1 of b
     draw(doc) after changing doc.marks or doc.suggested;  set(doc, text);  save(doc);  goTo(doc, line)
     docIn(panel) → the document it shows, or null;  el(tag, cls, text), button(label, fn, title) make elements
   doc: {panel, path, name, folder, format, read, form, saved, ta, title, dirty(), save(), text(),
     unsaved() → changed lines, marks Map line → note, suggested [{from, to, old[], lines[], note}]
     (lines 1-based; old is what from..to held when suggested), apply(s), discard(s)}
*/
'use strict';
(() => {
const el = (tag, cls, text) => Object.assign(document.createElement(tag), cls ? { className: cls } : {}, text != null ? { textContent: text } : {});
const button = (label, fn, title) => Object.assign(el('button', '', label), { type: 'button', onclick: fn, title: title || '' });

// ------------------------------------------------------------------ text forms

const hex8 = n => n.toString(16).padStart(8, '0');

function bytesOf(b64) {
  const s = atob(b64 || ''), out = new Uint8Array(s.length);
  for (let i = 0; i < s.length; i++) out[i] = s.charCodeAt(i);
  return out;
}

function base64(bytes) {
  let s = '';
  for (let i = 0; i < bytes.length; i += 0x8000) s += String.fromCharCode.apply(null, bytes.slice(i, i + 0x8000));
  return btoa(s);
}

// 16 bytes a line after its address, their characters beside them after |.
function hexOf(bytes, at) {
  const lines = [];
  for (let i = 0; i < bytes.length; i += 16) {
    const row = [...bytes.slice(i, i + 16)];
    lines.push(hex8(at + i) + ': ' + row.map(b => b.toString(16).padStart(2, '0')).join(' ').padEnd(47)
      + '  |' + row.map(b => b >= 32 && b < 127 ? String.fromCharCode(b) : '.').join('') + '|');
  }
  return lines.join('\n');
}

// The bytes a hex text says: the address before ':' and the characters after '|' are not read.
function bytesIn(lines, first = 1) {
  const out = [];
  lines.forEach((line, i) => {
    for (const t of line.replace(/^[^:]*:/, '').split('|')[0].trim().split(/\s+/)) {
      if (!t) continue;
      if (!/^[0-9a-f]{2}$/i.test(t)) throw new Error(`Line ${first + i}: ${t} is not a byte (two hex digits).`);
      out.push(parseInt(t, 16));
    }
  });
  return new Uint8Array(out);
}

// An ELF's loaded segments, each under its own title.
function segmentsIn(text) {
  const lines = text.split('\n'), out = [];
  lines.forEach((line, i) => {
    const m = /^## segment at ([0-9a-f]+)/i.exec(line);
    if (m) out.push({ at: parseInt(m[1], 16), first: i + 2, lines: [] });
    else if (out.length) out[out.length - 1].lines.push(line);
  });
  return out.map(s => ({ at: s.at, bytes: base64(bytesIn(s.lines, s.first)) }));
}

function form(r) {
  if (r.kind === 'too-big') return { text: '', label: 'too big to show here', readOnly: true, big: true };
  switch (r.format) {
    case 'bytes': return { text: hexOf(bytesOf(r.data), 0), label: 'hex; a save keeps the length', hex: true };
    case 'elf': return {
      text: (r.segments || []).map(s => `## segment at ${hex8(s.at)}, ${s.size} bytes\n` + hexOf(bytesOf(s.data), s.at)).join('\n'),
      label: `ELF ${r.bits}-bit ${r.endian}-endian, hex of its loaded segments; a save keeps their lengths`, hex: true };
    case 'pdf': return { text: r.text || '', label: 'PDF text, read only', readOnly: true };
    case 'docx': return { text: r.text || '', label: "Word's text (headings #, items -, tables |)" };
    case 'xlsx': return { text: r.text || '', label: 'sheet text: ## sheet, cells parted by tabs', sheet: true };
    case 'csv': return { text: r.text || '', label: `CSV parted by ${r.sep || ','}, cells parted by tabs`, sheet: true };
    default: return { text: (r.text || '').replace(/\r\n?/g, '\n'), label: 'text, ' + (r.ansi ? 'ANSI ' + r.ansi : r.bom ? 'UTF-8 with BOM' : 'UTF-8') };
  }
}

// ---------------------------------------------------------------- line diff

// A plain LCS line diff, the common start and end taken off first.
function diff(a, b) {
  let s = 0, ea = a.length, eb = b.length;
  while (s < ea && s < eb && a[s] === b[s]) s++;
  while (ea > s && eb > s && a[ea - 1] === b[eb - 1]) { ea--; eb--; }
  const n = ea - s, m = eb - s, hunks = [];
  if (!n && !m) return hunks;
  if (n * m > 4e6) return [{ a: s, n, b: s, m }];
  const w = m + 1, t = new Uint32Array((n + 1) * w);
  for (let i = n - 1; i >= 0; i--)
    for (let j = m - 1; j >= 0; j--)
      t[i * w + j] = a[s + i] === b[s + j] ? t[(i + 1) * w + j + 1] + 1 : Math.max(t[(i + 1) * w + j], t[i * w + j + 1]);
  let i = 0, j = 0, h = null;
  while (i < n || j < m) {
    if (i < n && j < m && a[s + i] === b[s + j]) { h = null; i++; j++; continue; }
    if (!h) hunks.push(h = { a: s + i, n: 0, b: s + j, m: 0 });
    if (j < m && (i === n || t[i * w + j + 1] >= t[(i + 1) * w + j])) { h.m++; j++; } else { h.n++; i++; }
  }
  return hunks;
}

// ------------------------------------------------- Word's looks follow the text

// The blocks of the dialect as the core parses them, each with its text as the looks count it.
function blocks(text) {
  const out = [], plain = s => s[0] === '\\' && /^( *([-+]|\d+\.) |#{1,6}( |$)|\||>| {4})/.test(s.slice(1)) ? s.slice(1) : s;
  let last = null, m;
  for (const raw of text.split('\n')) {
    const line = raw.trimEnd();
    if (!line || /^\[\^\d+\]: ?/.test(line)) { last = null; continue; }
    if (line[0] === '|') {
      if (!last || last.kind !== 'table') out.push(last = { kind: 'table', text: '' });
      last.text += line + '\n';
    } else if (line === '>' || line.startsWith('> ')) {
      const t = plain(line.slice(2));
      if (last && last.kind === 'q') { if (t) last.text += ' ' + t; } else out.push(last = { kind: 'q', text: t });
    } else if ((m = /^(#{1,6})(?: (.*))?$/.exec(line))) { out.push({ kind: 'h', text: m[2] || '' }); last = null; }
    else if ((m = /^( *)([-+]|\d+\.) (.*)$/.exec(line))) out.push(last = { kind: 'li', text: m[3] });
    else if (last && last.kind === 'li' && line[0] === ' ') last.text += ' ' + plain(line.trimStart());
    else if (last && last.kind === 'p') last.text += ' ' + plain(line);
    else if (line.startsWith('    ')) { out.push({ kind: 'code', text: line.slice(4) }); last = null; }
    else out.push(last = { kind: 'p', text: plain(line) });
  }
  return out;
}

// Offsets in a block's old text moved to its new one: kept before and after the change.
function shifter(a, b) {
  let p = 0, s = 0;
  while (p < a.length && p < b.length && a[p] === b[p]) p++;
  while (s < a.length - p && s < b.length - p && a[a.length - 1 - s] === b[b.length - 1 - s]) s++;
  return (x, end) => x <= p ? x : x >= a.length - s ? x + b.length - a.length : end ? b.length - s : p;
}

// The looks as read, carried to the blocks of the new text: an unchanged block keeps its own,
// a changed one keeps them around its change, a new one has none.
function looksFor(doc, text) {
  const looks = doc.read.formatting && doc.read.formatting.looks;
  if (!looks) return undefined;
  const was = blocks(doc.saved), now = blocks(text), key = b => b.kind + '\n' + b.text, to = new Map(), same = x => x;
  let i = 0, j = 0;
  for (const h of diff(was.map(key), now.map(key))) {
    for (; i < h.a; i++, j++) to.set(i, [j, same]);
    if (h.n === h.m) for (let k = 0; k < h.n; k++) to.set(h.a + k, [h.b + k, shifter(was[h.a + k].text, now[h.b + k].text)]);
    i = h.a + h.n; j = h.b + h.m;
  }
  for (; i < was.length; i++, j++) to.set(i, [j, same]);
  const out = [];
  for (const l of looks) {
    const t = to.get(l.block);
    if (!t) continue;
    const e = Object.assign({}, l, { block: t[0] });
    if (l.from != null) { e.from = t[1](l.from, false); e.to = t[1](l.to, true); if (e.from >= e.to) continue; }
    out.push(e);
  }
  return out;
}

// ------------------------------------------------------------------- documents

const shown = new Set();

function docIn(p) { return p.mode === 'view' && p.view && p.view.ta ? p.view : null; }

async function open(p, path) {
  const r = await app.call('read', { path });
  const f = form(r), doc = {
    panel: p, path: r.path, name: r.name, folder: app.parentOf(r.path), format: r.format, read: r, form: f,
    saved: f.text, eol: r.format === 'text' && /\r\n/.test(r.text || '') ? '\r\n' : '\n',
    marks: new Map(), suggested: [], get title() { return this.name; },
  };
  doc.text = () => doc.ta.value;
  doc.dirty = () => !f.readOnly && doc.ta.value !== doc.saved;
  doc.save = () => save(doc);
  doc.unsaved = () => diff(doc.saved.split('\n'), doc.text().split('\n')).reduce((n, h) => n + Math.max(h.n, h.m), 0);
  doc.apply = s => apply(doc, s);
  doc.discard = s => { doc.suggested.splice(doc.suggested.indexOf(s), 1); draw(doc); };
  build(p, doc);
  shown.add(doc);
  app.docs.add(doc);
  return doc;
}

// A panel that shows something else lets its document go.
app.on('panel', p => {
  for (const d of shown) if (d.panel === p && p.view !== d) { shown.delete(d); app.docs.delete(d); }
});

function build(p, doc) {
  const v = app.showView(p, doc), f = doc.form;
  const bar = v.appendChild(el('div', 'bar'));
  doc.mark = el('span', 'unsaved', '');
  bar.append(el('b', '', doc.name), doc.mark, el('span', 'dim', f.label));
  const buttons = v.appendChild(el('div', 'bar'));
  if (!f.readOnly) buttons.append(button('Save', () => act(doc, () => save(doc)), 'Ctrl+S'), button('Save as', () => saveAs(doc)));
  buttons.append(button('Close', () => close(doc)), button('Properties', () => act(doc, () => props(doc))),
    button('Compare', () => act(doc, () => compareDialog(doc)), 'Line by line with the file open in the other panel'));
  if (f.sheet) {
    const sheet = v.appendChild(el('div', 'bar'));
    if (doc.format === 'xlsx') sheet.append(button('Recalculate', () => act(doc, () => recalc(doc))));
    sheet.append(button('Rows...', () => act(doc, () => rowsOrColumns(doc, true))), button('Columns...', () => act(doc, () => rowsOrColumns(doc, false))));
    if (doc.format === 'xlsx') sheet.append(button('Insert sheet', () => act(doc, () => sheetDialog(doc, 'insert'))),
      button('Rename sheet', () => act(doc, () => sheetDialog(doc, 'rename'))), button('Delete sheet', () => act(doc, () => sheetDialog(doc, 'delete'))));
  }
  const box = v.appendChild(el('div', 'doc'));
  doc.gutter = box.appendChild(el('pre', 'gutter'));
  doc.ta = box.appendChild(el('textarea'));
  Object.assign(doc.ta, { value: f.text, readOnly: !!f.readOnly, spellcheck: false, wrap: 'off' });
  if (f.big) doc.ta.value = `${doc.name} (${app.fmtSize(doc.read.size)}) is too big to show here.`;
  doc.ta.oninput = () => draw(doc);
  doc.ta.onscroll = () => { doc.gutter.scrollTop = doc.ta.scrollTop; };
  doc.ta.onkeydown = e => {
    if ((e.ctrlKey || e.metaKey) && e.key === 's') { e.preventDefault(); if (!f.readOnly) act(doc, () => save(doc)); }
    if (e.key === 'Tab' && !f.readOnly && !f.hex) { e.preventDefault(); document.execCommand('insertText', false, '\t'); }
  };
  doc.values = v.appendChild(el('div', 'values'));
  doc.values.hidden = true;
  doc.marksEl = v.appendChild(el('div', 'marks'));
  doc.suggestEl = v.appendChild(el('div', 'suggested'));
  doc.status = v.appendChild(el('div', 'status'));
  draw(doc);
}

async function act(doc, fn) {
  say(doc, '');
  try { await fn(); } catch (e) { say(doc, e.message, true); }
}

function say(doc, text, isError) {
  doc.status.textContent = text;
  doc.status.classList.toggle('error', !!isError);
}

function set(doc, text) {
  const { scrollTop } = doc.ta;
  doc.ta.value = text;
  doc.ta.scrollTop = scrollTop;
  draw(doc);
}

// The gutter: line numbers, a dot where marked (its note on hover), ~ where a change is suggested.
function draw(doc) {
  doc.mark.textContent = doc.dirty() ? ' \u25CF unsaved ' : ' ';
  const n = doc.ta.value.split('\n').length, g = doc.gutter, width = String(n).length;
  const suggested = new Set();
  for (const s of doc.suggested) for (const h of diff(s.old, s.lines)) for (let l = 0; l < Math.max(h.n, 1); l++) suggested.add(s.from + h.a + l);
  g.textContent = '';
  let run = '';
  for (let l = 1; l <= n; l++) {
    const note = doc.marks.get(l), sign = note != null ? '\u25CF' : suggested.has(l) ? '~' : ' ';
    const line = sign + ' ' + String(l).padStart(width) + '\n';
    if (sign === ' ') { run += line; continue; }
    g.append(run, el('span', note != null ? 'marked' : 'sugg', line));
    g.lastChild.title = note != null ? note || 'marked' : 'a change is suggested';
    run = '';
  }
  g.append(run);
  g.scrollTop = doc.ta.scrollTop;
  // Marked lines in runs of one note: 3-5 why.
  const marks = [];
  for (const [l, note] of [...doc.marks].sort((a, b) => a[0] - b[0])) {
    const last = marks[marks.length - 1];
    if (last && last[1] === l - 1 && last[2] === note) last[1] = l; else marks.push([l, l, note]);
  }
  doc.marksEl.textContent = '';
  if (marks.length) doc.marksEl.append('Marked: ', ...marks.map(([l, to, note]) => {
    const b = button(`${l}${to > l ? '-' + to : ''}${note ? ' ' + note : ''}`, () => goTo(doc, l));
    b.className = 'link';
    return b;
  }));
  drawSuggested(doc);
}

function goTo(doc, line) {
  const lines = doc.ta.value.split('\n'), at = lines.slice(0, line - 1).join('\n').length + (line > 1 ? 1 : 0);
  doc.ta.focus();
  doc.ta.setSelectionRange(at, at);
  doc.ta.scrollTop = Math.max(0, (line - 3) * parseFloat(getComputedStyle(doc.ta).lineHeight));
}

// Suggested changes wait under the text: Enter applies one (and saves), Esc discards it.
function drawSuggested(doc) {
  const box = doc.suggestEl;
  box.textContent = '';
  for (const s of doc.suggested) {
    const item = box.appendChild(el('div', 'suggestion'));
    item.tabIndex = 0;
    item.append(el('div', 'dim', `Suggested for line${s.from === s.to ? ' ' + s.from : `s ${s.from}-${s.to}`}${s.note ? ': ' + s.note : ''}`),
      ...diff(s.old, s.lines).flatMap(h => [el('pre', 'del', s.old.slice(h.a, h.a + h.n).map((l, i) => `- ${s.from + h.a + i}: ${l}`).join('\n')),
        el('pre', 'add', s.lines.slice(h.b, h.b + h.m).map(l => '+ ' + l).join('\n'))]),
      button('Apply (Enter)', () => act(doc, () => apply(doc, s))), button('Discard (Esc)', () => doc.discard(s)));
    item.onkeydown = e => {
      if (e.key === 'Enter') { e.preventDefault(); act(doc, () => apply(doc, s)); }
      if (e.key === 'Escape') { e.preventDefault(); doc.discard(s); }
    };
    item.onclick = () => goTo(doc, s.from);
  }
}

// Applies a suggested change where its lines still are, then saves the file.
async function apply(doc, s) {
  const lines = doc.text().split('\n'), at = s.from - 1, same = k => s.old.every((l, i) => lines[k + i] === l);
  let k = same(at) ? at : lines.findIndex((_, i) => same(i));
  if (k < 0) { doc.discard(s); throw new Error(`Lines ${s.from}-${s.to} have changed since; the suggestion is dropped.`); }
  lines.splice(k, s.old.length, ...s.lines);
  doc.suggested.splice(doc.suggested.indexOf(s), 1);
  const moved = s.lines.length - s.old.length;
  for (const o of doc.suggested) if (o.from > k + 1) { o.from += moved; o.to += moved; }
  set(doc, lines.join('\n'));
  if (!doc.form.readOnly) await save(doc);
}

// ------------------------------------------------------------------------ save

// What a write of the text takes: the format's own fields, as the file was read.
function writeArgs(doc, text) {
  const r = doc.read, args = { path: doc.path, format: doc.format };
  if (doc.format === 'bytes') args.data = base64(bytesIn(text.split('\n')));
  else if (doc.format === 'elf') args.segments = segmentsIn(text);
  else args.text = doc.eol === '\n' ? text : text.replace(/\n/g, doc.eol);
  if (doc.format === 'text' || doc.format === 'csv') Object.assign(args, { bom: !!r.bom, ansi: r.ansi == null ? null : r.ansi });
  if (doc.format === 'csv') args.sep = r.sep == null ? null : r.sep;
  if (doc.format === 'docx') args.looks = looksFor(doc, text);
  return args;
}

async function save(doc) {
  const r = doc.read, text = doc.text(), w = await app.call('write', writeArgs(doc, text));
  // The core's own reading of what it wrote: the moves of a workbook are in the file now.
  const now = w.text != null ? w.text : text;
  if (w.formatting) r.formatting = w.formatting;
  if ('sep' in w) r.sep = w.sep;
  r.size = w.size;
  doc.saved = now;
  if (doc.text() === text) set(doc, now); else draw(doc);
  say(doc, `Saved, ${app.fmtSize(w.size)}.`);
}

function saveAs(doc) {
  app.openDialog({
    title: 'Save as', text: 'A copy of ' + doc.name + (doc.dirty() ? ' with the changes shown' : '') + '; it opens here instead.',
    ok: 'Save', fields: [{ id: 'folder', label: 'Folder', value: doc.folder }, { id: 'name', label: 'Name', value: doc.name }],
    run: async v => {
      const made = await app.call('new-file', { path: v.folder, name: v.name, from: doc.path });
      if (doc.dirty()) await app.call('write', Object.assign(writeArgs(doc, doc.text()), { path: made.path }));
      say(await open(doc.panel, made.path), 'Saved as ' + made.path);
    },
  });
}

// Closing asks first when something is not saved.
function close(doc) {
  const leave = () => {
    shown.delete(doc);
    app.docs.delete(doc);
    return app.showFiles(doc.panel, doc.panel.path || doc.folder);
  };
  if (!doc.dirty()) return leave();
  app.openDialog({
    title: 'Unsaved changes', text: doc.name + ' has changes that are not saved.', ok: 'Save',
    run: async () => { await save(doc); await leave(); },
    buttons: [{ label: 'Discard', run: leave }],
  });
}

async function props(doc) {
  const a = await app.call('about', { path: doc.path });
  app.openDialog({
    title: 'Properties', ok: 'Close',
    text: Object.entries(a).filter(([k, v]) => k !== 'kind' && v != null && v !== '' && !(Array.isArray(v) && !v.length))
      .map(([k, v]) => `${k}: ${k === 'bytes' ? app.fmtSize(v) + ` (${v} bytes)` : Array.isArray(v) ? v.join(', ') : v}`).join('\n'),
  });
}

// --------------------------------------------------------------------- compare

function other(doc) {
  const d = docIn(doc.panel === app.left ? app.right : app.left);
  if (!d) throw new Error('Open a file in the other panel to compare with.');
  return d;
}

function compareDialog(doc) {
  const left = doc.panel === app.left ? doc : other(doc), right = left === doc ? other(doc) : doc;
  const a = left.text().split('\n'), b = right.text().split('\n'), hunks = diff(a, b);
  const d = app.openDialog({ title: `Compare ${left.name} and ${right.name}`, wide: true, ok: 'Close',
    text: hunks.length ? `${hunks.length} difference${hunks.length === 1 ? '' : 's'}` : 'The same, line by line.' });
  const pre = d.body.appendChild(el('pre', 'found'));
  const span = (at, n) => n ? `${at + 1}-${at + n}` : `after ${at}`;
  pre.textContent = hunks.map(h => `@@ left ${span(h.a, h.n)}, right ${span(h.b, h.m)}\n`
    + a.slice(h.a, h.a + h.n).map(l => '- ' + l).concat(b.slice(h.b, h.b + h.m).map(l => '+ ' + l)).join('\n')).join('\n');
}

// ---------------------------------------------------------------- spreadsheets

// The sheet the cursor is in, and the rows and columns the selection spans.
function place(doc) {
  const text = doc.text(), lines = text.split('\n');
  const pos = off => { const before = text.slice(0, off).split('\n'); return [before.length - 1, before[before.length - 1].split('\t').length]; };
  const [la, ca] = pos(doc.ta.selectionStart), [lb, cb] = pos(doc.ta.selectionEnd);
  let t = la;
  while (t >= 0 && !lines[t].startsWith('## ')) t--;
  if (t < 0 || lines[t].startsWith('## [')) {
    t = lines.findIndex(l => l.startsWith('## '));
    if (t < 0) throw new Error('The text has no sheet (## name).');
    return { sheet: lines[t].slice(3), row: 1, row2: 1, col: 1, col2: 1 };
  }
  return { sheet: lines[t].slice(3), row: Math.max(1, la - t), row2: Math.max(1, lb - t), col: Math.min(ca, cb), col2: Math.max(ca, cb) };
}

const letters = n => { let s = ''; for (; n > 0; n = Math.floor((n - 1) / 26)) s = String.fromCharCode(65 + (n - 1) % 26) + s; return s; };
const number = (t, rows) => {
  t = String(t).trim().toUpperCase();
  const n = /^\d+$/.test(t) ? +t : !rows && /^[A-Z]{1,3}$/.test(t) ? [...t].reduce((n, c) => n * 26 + c.charCodeAt(0) - 64, 0) : 0;
  if (!n) throw new Error(`Not a ${rows ? 'row number' : 'column (a letter or number)'}: ${t}`);
  return n;
};

async function move(doc, sheet, rows, from, to, insert) {
  if (to < from) throw new Error('From comes before To.');
  const r = await app.call('xlsx-move', { path: doc.path, text: doc.text(), sheet, rows, from, to, insert });
  set(doc, r.text);
}

function rowsOrColumns(doc, rows) {
  const at = place(doc), word = rows ? 'rows' : 'columns', show = n => rows ? n : letters(n);
  app.openDialog({
    title: `Insert or delete ${word}`, ok: 'Insert',
    text: `In sheet ${at.sheet}. Insert puts as many empty ${word} before From as From to To counts; Delete takes From to To away. Formulas move along.`,
    fields: [{ id: 'from', label: 'From', value: show(rows ? at.row : at.col) }, { id: 'to', label: 'To', value: show(rows ? at.row2 : at.col2) }],
    run: v => move(doc, at.sheet, rows, number(v.from, rows), number(v.to, rows), true),
    buttons: [{ label: 'Delete', run: v => move(doc, at.sheet, rows, number(v.from, rows), number(v.to, rows), false) }],
  });
}

async function sheet(doc, command, name, at) {
  const r = await app.call('xlsx-sheet', { path: doc.path, text: doc.text(), command, sheet: at, name });
  set(doc, r.text);
}

function sheetDialog(doc, command) {
  const at = place(doc).sheet;
  app.openDialog({
    title: { insert: 'Insert a sheet', rename: 'Rename a sheet', delete: 'Delete a sheet' }[command],
    text: command === 'insert' ? 'After ' + at : command === 'rename' ? at : `Delete ${at} and its cells? Formulas that point at it show #REF!.`,
    ok: { insert: 'Insert', rename: 'Rename', delete: 'Delete' }[command],
    fields: command === 'delete' ? [] : [{ id: 'name', label: 'Name', value: command === 'rename' ? at : '' }],
    run: v => sheet(doc, command, v.name, at),
  });
}

async function recalc(doc) {
  const r = await app.call('xlsx-calc', { path: doc.path, text: doc.text() });
  doc.values.hidden = false;
  doc.values.textContent = r.cells.length ? 'Values: ' + r.cells.map(c => `${c.sheet}!${c.cell} = ${c.shown}`).join('   ') : 'No formulas.';
}

// A clean document follows its file when the folder changes on the disk.
app.on('changed', m => {
  const hit = new Set(m.paths.map(s => s.toLowerCase()));
  for (const d of shown) if (hit.has(d.folder.toLowerCase()) && !d.dirty() && !d.form.big)
    app.call('read', { path: d.path }).then(r => {
      const f = form(r);
      if (d.dirty() || f.text === d.saved) return;
      Object.assign(d, { read: r, saved: f.text });
      set(d, f.text);
    }, () => {});
});

app.openFile = async (p, path) => {
  try { await open(p, path); } catch (e) { app.say(p, e.message, true); }
};

app.view = { open, form, diff, draw, set, save, docIn, goTo, el, button };
})();
