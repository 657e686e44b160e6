/* app.js: the page's core - transport, the two Explorer panels in Files mode, dialogs, jobs,
   saving and closing. view.js, chat.js, shell.js and online.js load after it and use `app`:

   Transport
     app.call(op, args = {}, objects?) → Promise<data>; rejects with Error(the core's error).
         With `objects` (e.g. dropped File objects) it goes by postMessageWithAdditionalObjects.
     app.on(name, fn)   fn(message) for each push {event: name, ...}, and for the page's own events:
         'start'  (the `start` data, once, after every script has loaded),
         'panel'  (panel) when a panel's listing, selection, mode, sort, filter or here/there changes.
     app.tools[name] = async args => text   answers the core's tool calls {ui:"call", id, op, args}
         (chat.js fills it); a throw answers {uiReply, error}; a missing tool answers an error.
   Panels
     app.left, app.right; app.here, app.there (getters); app.setHere(panel)
     panel: { name 'left'|'right', el, viewEl, mode 'files'|'view', path, label, entries (as listed),
              rows (as shown: filtered and sorted), denied, searching, selection (Set of paths),
              sort {by 'name'|'ext'|'size'|'date', order 'asc'|'desc'},
              filter {name: text or * ? mask, test?: entry => bool (set by chat.js, kept until the
              folder changes)}, view (what View mode shows: {props: about data} here, or view.js's
              object; a `folder` on it is watched) }
     app.showFiles(panel, path = panel.path) → Promise<bool>: lists, switches to Files, watches;
         false when the core refused (its error is in the panel's status line).
     app.showView(panel, view) → panel.viewEl, emptied, the panel in View mode; app.watch() after
         changing view.folder.
     app.render(panel) after changing sort / filter; app.select(panel, paths) replaces the selection.
     app.openFile(panel, path)  hook for View mode: view.js replaces it (default: Properties).
     app.rowHook(panel, entry, tr)  hook called for each list row drawn (marks).
     app.hidden, app.setHidden(bool); app.clip {paths, effect}; app.jobs Map id → {id, label, percent, stoppable,
         why?}; app.home, app.seven, app.info (start's `app`); app.state (the saved
         state as loaded).
     app.say(panel, text, isError) writes the panel's status line.
   Actions (what the buttons call; the optional arguments prefill the dialog, for the AI's tools):
     app.actions.newFolder(p, name) newFile(p, name) rename(p, path, name) del(p, paths)
     copy(p, paths, to) move(p, paths, to) copyFiles(p) cutFiles(p) paste(p) copyPath(p)
     compress(p, paths, name) extract(p, zip) props(p, path) open(p, paths) find(p, fields)
     compare(p) up(p) drives(p) home(p) network(p). Defaults: the selection, the other panel.
   Dialogs
     app.openDialog({title, text, fields: [{id, label, type text|password|date|checkbox|select|checks,
         value, options, select: [from, to]}], ok, run(values, dlg), buttons: [{label, run}], wide})
         → dlg {el, body (a div for results), values(), error(text), close()}. Enter runs `run`,
         Esc closes. A throw shows in the dialog and keeps it; `false` keeps it; else it closes.
   Saving and closing
     app.docs   Set of open documents, filled by view.js: {title, dirty() → bool, save() → Promise}.
     app.stateParts   functions () → object, merged into savedState().
     Globals the core calls: closeGuard(), unsavedCount(), saveAll(), savedState().
   Helpers: app.fmtSize(bytes), app.parseSize('10 KB'), app.parentOf(path), app.join(folder, name),
     app.nameOf(path), app.DRIVES, app.NETWORK
*/
'use strict';
(() => {
const DRIVES = '::drives::', NETWORK = '::network::';
const web = window.chrome && window.chrome.webview;
const $ = id => document.getElementById(id);

// ------------------------------------------------------------------ transport

let seq = 0;
const waiting = new Map(), handlers = {};

function post(msg, objects) {
  objects ? web.postMessageWithAdditionalObjects(msg, objects) : web.postMessage(msg);
}

function call(op, args = {}, objects) {
  return new Promise((resolve, reject) => {
    if (!web) return reject(new Error('No core: this page runs inside lorneNix.'));
    const id = 'p' + ++seq;
    waiting.set(id, { resolve, reject });
    post({ id, op, args }, objects);
  });
}

function on(name, fn) { (handlers[name] = handlers[name] || []).push(fn); }

function emit(name, msg) {
  for (const fn of handlers[name] || []) try { fn(msg); } catch (e) { console.error(e); }
}

async function answerTool(m) {
  let reply;
  try {
    const tool = app.tools[m.op];
    if (!tool) throw new Error('The window has no ' + m.op + '.');
    reply = { uiReply: m.id, text: String(await tool(m.args || {})) };
  } catch (e) { reply = { uiReply: m.id, error: e.message || String(e) }; }
  post(reply);
}

if (web) web.addEventListener('message', e => {
  const m = e.data;
  if (m.ui === 'call') return answerTool(m);
  if (m.event) return emit(m.event, m);
  const w = waiting.get(m.id);
  if (!w) return;
  waiting.delete(m.id);
  m.ok ? w.resolve(m.data) : w.reject(new Error(m.error));
});

// -------------------------------------------------------------------- helpers

function fmtSize(n) {
  if (n == null || n < 0) return '';
  const units = ['B', 'KB', 'MB', 'GB', 'TB'];
  let i = 0;
  while (n >= 1024 && i < units.length - 1) { n /= 1024; i++; }
  return (i ? n.toFixed(1) : n) + ' ' + units[i];
}

// '10 KB' → 10240; '' → undefined.
function parseSize(text) {
  if (!text || !text.trim()) return undefined;
  const m = /^\s*(\d+(?:\.\d+)?)\s*(B|KB|MB|GB|TB)?\s*$/i.exec(text);
  if (!m) throw new Error('Not a size: ' + text + ' (say e.g. 10 KB)');
  return Math.round(m[1] * 1024 ** ['B', 'KB', 'MB', 'GB', 'TB'].indexOf((m[2] || 'B').toUpperCase()));
}

// The folder above, on Windows or POSIX paths; a root goes to This PC, a machine to Network.
function parentOf(path) {
  if (!path || path === DRIVES) return '';
  if (path === NETWORK) return DRIVES;
  if (/^\\\\[^\\]+\\?$/.test(path)) return NETWORK;
  const t = path.replace(/[\\/]+$/, ''), i = Math.max(t.lastIndexOf('\\'), t.lastIndexOf('/'));
  if (i < 0 || /^[A-Za-z]:$/.test(t)) return DRIVES;
  const up = t.slice(0, i);
  return up === '' ? '/' : /^[A-Za-z]:$/.test(up) ? up + '\\' : up;
}

const nameOf = path => path.replace(/[\\/]+$/, '').split(/[\\/]/).pop();
const stem = name => name.replace(/(.)\.[^.]*$/, '$1');
const join = (folder, name) =>
  /[\\/]$/.test(folder) ? folder + name : folder + (folder.includes('/') ? '/' : '\\') + name;
const nameOrCount = paths => paths.length === 1 ? nameOf(paths[0]) : paths.length + ' items';
const where = p => p.label || p.path;

// ---------------------------------------------------------------------- panels

const panels = [];
let here;

function makePanel(name) {
  const el = $(name);
  el.append($('panel-t').content.cloneNode(true));
  const p = {
    name, el, viewEl: el.querySelector('.view'), mode: 'files', path: '', label: '', entries: [], rows: [],
    denied: false, searching: false, selection: new Set(), anchor: null,
    sort: { by: 'name', order: 'asc' }, filter: { name: '' }, view: null,
    $: s => el.querySelector(s),
  };
  el.addEventListener('pointerdown', () => setHere(p), true);
  el.addEventListener('click', e => {
    const b = e.target.closest('[data-do]');
    if (b && p.$('.files').contains(b)) act(p, b.dataset.do);
  });
  p.$('.address').addEventListener('keydown', e => {
    if (e.key === 'Enter') go(p, e.target.value);
    if (e.key === 'Escape') e.target.value = where(p);
  });
  p.$('.filter').addEventListener('input', e => { p.filter.name = e.target.value; render(p); });
  p.$('.hidden-files').addEventListener('change', e => setHidden(e.target.checked));
  p.$('thead').addEventListener('click', e => {
    const by = e.target.closest('th')?.dataset.by;
    if (!by) return;
    p.sort = { by, order: p.sort.by === by && p.sort.order === 'asc' ? 'desc' : 'asc' };
    render(p);
  });
  const list = p.$('.list');
  list.addEventListener('click', e => pick(p, e));
  list.addEventListener('dblclick', e => {
    const tr = e.target.closest('tbody tr');
    if (tr) openEntry(p, p.rows[tr.dataset.i]);
  });
  // Dragging rows out is the core's own drag (drag-out); its end comes as the `dragged` push.
  list.addEventListener('dragstart', e => {
    e.preventDefault();
    const path = p.rows[e.target.closest('tbody tr').dataset.i].path;
    if (!p.selection.has(path)) select(p, [path]);
    dragFrom = p;
    call('drag-out', { paths: [...p.selection] }).catch(x => say(p, x.message, true));
  });
  // Files dropped from outside: their real paths come back from `dropped`, then a copy here.
  const files = p.$('.files');
  files.addEventListener('dragover', e => { if (e.dataTransfer.types.includes('Files')) e.preventDefault(); });
  files.addEventListener('drop', async e => {
    e.preventDefault();
    const dropped = [...e.dataTransfer.files];
    if (!dropped.length) return;
    try {
      const r = await call('dropped', {}, dropped);
      if (r.paths.length) actions.copy(p, r.paths, p.path);
    } catch (x) { say(p, x.message, true); }
  });
  panels.push(p);
  return p;
}

function setHere(p) {
  if (here === p) return;
  here = p;
  for (const q of panels) {
    q.el.classList.toggle('here', q === p);
    q.$('.role').textContent = q === p ? 'here' : 'there';
  }
  emit('panel', p);
}

const other = p => panels.find(q => q !== p);

async function act(p, name) {
  p.note = '';
  try { await actions[name](p); } catch (e) { say(p, e.message, true); }
}

function say(p, text, isError) {
  const s = p.$('.status');
  s.textContent = text;
  s.classList.toggle('error', !!isError);
}

async function showFiles(p, path = p.path) {
  const from = p.mode === 'files' ? p.path : null;
  try {
    // A share or machine that does not answer would hold the window while it is listed.
    if (path.startsWith('\\\\') && !(await call('reach', { path })).answered) throw new Error('No answer from ' + path);
    const l = await call('list', { path, hidden: app.hidden });
    // Overtaken while asked from Files mode: the panel now shows a document or another folder, and stays so.
    if (from === null || (p.mode === 'files' && p.path === from)) listed(p, l);
    return true;
  } catch (e) { say(p, e.message, true); return false; }
}

function listed(p, l) {
  if (l.path !== p.path) {
    p.note = '';
    p.selection.clear();
    p.anchor = null;
    p.filter = { name: '' };
    p.$('.filter').value = '';
    p.$('.list').scrollTop = 0;
  }
  Object.assign(p, { path: l.path, label: l.label || '', entries: l.entries, denied: !!l.denied, searching: !!l.searching });
  p.$('.address').value = where(p);
  setMode(p, 'files', null);
  render(p);
  watch();
}

function setMode(p, mode, view) {
  p.mode = mode;
  p.view = view;
  p.$('.files').hidden = mode !== 'files';
  p.viewEl.hidden = mode !== 'view';
}

function showView(p, view) {
  setMode(p, 'view', view);
  p.viewEl.textContent = '';
  watch();
  emit('panel', p);
  return p.viewEl;
}

function maskOf(text) {
  if (!/[*?]/.test(text)) return { test: n => n.toLowerCase().includes(text.toLowerCase()) };
  return new RegExp('^' + text.replace(/[.+^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*').replace(/\?/g, '.') + '$', 'i');
}

function sorter({ by, order }) {
  const d = order === 'desc' ? -1 : 1;
  const ext = n => n.includes('.') ? n.slice(n.lastIndexOf('.') + 1).toLowerCase() : '';
  const key = {
    name: () => 0, ext: (a, b) => ext(a.name).localeCompare(ext(b.name)),
    size: (a, b) => a.bytes - b.bytes, date: (a, b) => a.ms - b.ms,
  }[by];
  const byName = (a, b) => a.name.localeCompare(b.name, undefined, { numeric: true, sensitivity: 'base' });
  return (a, b) => (a.kind === b.kind ? 0 : a.kind === 'dir' ? -1 : 1) || d * (key(a, b) || byName(a, b));
}

const sizeText = e => e.kind === 'file' ? fmtSize(e.bytes)
  : e.total != null ? fmtSize(e.free) + ' free of ' + fmtSize(e.total) : e.size;

function render(p) {
  const f = p.filter, mask = f.name && maskOf(f.name);
  p.rows = p.entries.filter(e => (!mask || mask.test(e.name)) && (!f.test || f.test(e))).sort(sorter(p.sort));
  const shown = new Set(p.rows.map(e => e.path));
  for (const s of p.selection) if (!shown.has(s)) p.selection.delete(s);
  const body = p.$('tbody');
  body.textContent = '';
  p.rows.forEach((e, i) => {
    const tr = body.insertRow();
    tr.dataset.i = i;
    tr.draggable = true;
    tr.className = e.kind + (p.selection.has(e.path) ? ' sel' : '');
    tr.insertCell().textContent = e.name;
    tr.insertCell().textContent = sizeText(e);
    tr.insertCell().textContent = e.date;
    if (e.guarded) tr.title = 'A system or home folder, guarded from the AI';
    if (app.rowHook) app.rowHook(p, e, tr);
  });
  for (const th of p.$('thead').querySelectorAll('th'))
    th.className = th.dataset.by === p.sort.by ? p.sort.order : '';
  status(p);
  emit('panel', p);
}

function status(p) {
  const n = p.rows.length, all = p.entries.length;
  // A job's note outlives the re-lists until the panel's next command.
  say(p, p.note || (n < all ? `${n} of ${all} items` : `${n} items`) + `, ${p.selection.size} selected`
    + (p.denied ? '; some items could not be read' : '') + (p.searching ? '; still searching the network' : ''));
}

function select(p, paths) {
  p.selection = new Set(paths.filter(s => p.rows.some(e => e.path === s)));
  p.anchor = paths[0] || null;
  paint(p);
  const first = p.rows.findIndex(e => p.selection.has(e.path));
  if (first >= 0) p.$('tbody').rows[first].scrollIntoView({ block: 'nearest' });
}

function paint(p) {
  for (const tr of p.$('tbody').rows) tr.classList.toggle('sel', p.selection.has(p.rows[tr.dataset.i].path));
  status(p);
  emit('panel', p);
}

// Click selects one, Ctrl adds or removes one, Shift a range from the last clicked.
function pick(p, e) {
  const tr = e.target.closest('tbody tr');
  if (!tr) { if (!e.target.closest('thead')) { p.selection.clear(); paint(p); } return; }
  const i = +tr.dataset.i, path = p.rows[i].path;
  const from = p.rows.findIndex(r => r.path === p.anchor);
  if (e.shiftKey && from >= 0) {
    if (!e.ctrlKey) p.selection.clear();
    for (let k = Math.min(from, i); k <= Math.max(from, i); k++) p.selection.add(p.rows[k].path);
  } else if (e.ctrlKey || e.metaKey) {
    p.selection.has(path) ? p.selection.delete(path) : p.selection.add(path);
    p.anchor = path;
  } else {
    p.selection = new Set([path]);
    p.anchor = path;
  }
  paint(p);
}

async function openEntry(p, e) {
  try { await (e.kind === 'dir' ? showFiles(p, e.path) : app.openFile(p, e.path)); } catch (x) { say(p, x.message, true); }
}

// A typed path, relative to the folder shown.
async function go(p, input) {
  const t = input.trim();
  if (t === DRIVES || t === NETWORK) return showFiles(p, t);
  try {
    const r = await call('resolve', { base: p.path.startsWith('::') ? app.home : p.path, input: t });
    if (r.kind === 'dir') return showFiles(p, r.path);
    if (r.kind === 'file') return await app.openFile(p, r.path);
    say(p, (r.kind === 'bad' ? 'Not a path: ' : 'No such place: ') + (r.path || t), true);
  } catch (e) { say(p, e.message, true); }
}

function setHidden(on) {
  app.hidden = on;
  for (const p of panels) {
    p.$('.hidden-files').checked = on;
    if (p.mode === 'files') showFiles(p);
  }
}

// What is shown is watched; `changed` re-lists it.
let watching = '';
function watch() {
  const paths = [...new Set(panels.map(p => p.mode === 'view' && p.view && p.view.folder || p.path).filter(Boolean))];
  if (JSON.stringify(paths) === watching) return;
  watching = JSON.stringify(paths);
  call('watch', { paths }).catch(() => {});
}

on('changed', m => {
  const hit = new Set(m.paths.map(s => s.toLowerCase()));
  for (const p of panels) if (p.mode === 'files' && hit.has(p.path.toLowerCase())) relist(p);
});

// Re-list; a folder that has gone gives way to the nearest folder above that is still there.
async function relist(p) {
  if (await showFiles(p)) return;
  const ups = [];
  for (let s = parentOf(p.path); s && !s.startsWith('::'); s = parentOf(s)) ups.push(s);
  const still = ups.length ? await call('exists', { paths: ups }).catch(() => []) : [];
  showFiles(p, still[0] || DRIVES);
}

let dragFrom = null;
on('dragged', m => { if (m.effect === 'move' && dragFrom && dragFrom.mode === 'files') showFiles(dragFrom); });

// ----------------------------------------------------------------------- dialogs

let dialog = null;

function openDialog(o) {
  if (dialog) dialog.close();
  const box = $('dialog'), form = document.createElement('form');
  form.className = 'dlg' + (o.wide ? ' wide' : '');
  const add = (tag, cls, text) => {
    const n = form.appendChild(document.createElement(tag));
    if (cls) n.className = cls;
    if (text != null) n.textContent = text;
    return n;
  };
  add('h2', '', o.title);
  if (o.text) add('p', 'text', o.text);
  const inputs = {};
  for (const f of o.fields || []) {
    const row = add(f.type === 'checks' ? 'div' : 'label', 'field ' + (f.type || 'text'));
    if (f.type === 'checks') {
      row.append(f.label);
      const list = row.appendChild(document.createElement('div'));
      list.className = 'checks';
      inputs[f.id] = f.options.map(v => {
        const l = list.appendChild(document.createElement('label')), c = l.appendChild(document.createElement('input'));
        c.type = 'checkbox';
        c.checked = true;
        c.value = v;
        l.append(' ' + v);
        return c;
      });
      continue;
    }
    const input = document.createElement(f.type === 'select' ? 'select' : 'input');
    if (f.type === 'select') for (const [v, t] of f.options) input.add(new Option(t, v));
    else input.type = f.type || 'text';
    if (f.type === 'checkbox') { input.checked = !!f.value; row.append(input, ' ' + f.label); }
    else { input.value = f.value ?? ''; row.append(f.label, input); }
    input.spellcheck = false;
    inputs[f.id] = input;
  }
  const err = add('div', 'error'), body = add('div', 'body'), bar = add('div', 'buttons');
  const values = () => Object.fromEntries(Object.entries(inputs).map(([k, i]) =>
    [k, Array.isArray(i) ? i.filter(c => c.checked).map(c => c.value) : i.type === 'checkbox' ? i.checked : i.value]));
  const close = () => { if (dialog !== d) return; dialog = null; box.hidden = true; box.textContent = ''; };
  const d = { el: form, body, values, close, error: t => { err.textContent = t; } };
  const button = (label, type) => {
    const b = bar.appendChild(document.createElement('button'));
    b.type = type;
    b.textContent = label;
    return b;
  };
  const run = async fn => {
    err.textContent = '';
    try { if (await fn(values(), d) !== false) close(); } catch (e) { err.textContent = e.message; }
  };
  let busy = false;
  button(o.ok || 'OK', 'submit');
  for (const b of o.buttons || []) button(b.label, 'button').onclick = () => run(b.run);
  button('Cancel', 'button').onclick = close;
  form.onsubmit = async e => {
    e.preventDefault();
    if (busy) return;
    busy = true;
    await run(o.run || (() => {}));
    busy = false;
  };
  form.onkeydown = e => {
    if (e.key === 'Escape') { e.preventDefault(); close(); }
    if (e.key === 'Enter' && !/^(BUTTON|TEXTAREA)$/.test(e.target.tagName)) { e.preventDefault(); form.requestSubmit(); }
  };
  box.textContent = '';
  box.append(form);
  box.hidden = false;
  dialog = d;
  const first = o.fields && o.fields[0], input = first && inputs[first.id];
  if (input && !Array.isArray(input)) {
    input.focus();
    if (first.select) input.setSelectionRange(...first.select); else if (input.select) input.select();
  } else bar.firstChild.focus();
  return d;
}

// -------------------------------------------------------------------------- jobs

const jobs = new Map();

async function job(p, op, args, label) {
  const r = await call(op, args);
  // Only zipping and unzipping report progress and stop; a copy, move or delete is the system's
  // own file operation (on Windows with its own progress window).
  jobs.set(r.id, { id: r.id, label, percent: 0, from: p, stoppable: op === 'compress' || op === 'extract' });
  drawJobs();
}

on('job-progress', m => {
  const j = jobs.get(m.id);
  if (j) { j.percent = m.percent; drawJobs(); }
});

on('job', m => {
  const j = jobs.get(m.id) || { id: m.id, label: m.op };
  if (m.kind === 'stopped' && j.from) j.from.note = j.label + ': stopped';
  panels.filter(p => p.mode === 'files' && (p.path === m.to || p === j.from)).forEach(p => showFiles(p));
  if (m.kind === 'failed') { j.why = m.why || 'failed'; jobs.set(m.id, j); } else jobs.delete(m.id);
  drawJobs();
});

function drawJobs() {
  const bar = $('jobs');
  bar.textContent = '';
  for (const j of jobs.values()) {
    const row = bar.appendChild(document.createElement('div')), b = document.createElement('button');
    row.className = 'job' + (j.why ? ' error' : '');
    if (j.why) {
      row.append(j.label + ' failed: ' + j.why + ' ');
      b.textContent = 'Dismiss';
      b.onclick = () => { jobs.delete(j.id); drawJobs(); };
    } else if (j.stoppable) {
      const meter = document.createElement('progress');
      meter.max = 100;
      meter.value = j.percent;
      row.append(j.label + ' ', meter, ` ${j.percent}% `);
      b.textContent = 'Stop';
      b.onclick = () => call('job-stop', { id: j.id });
    } else { row.append(j.label + ' ', document.createElement('progress')); continue; }
    row.append(b);
  }
}

// ----------------------------------------------------------------------- actions

const selected = p => p.rows.filter(e => p.selection.has(e.path)).map(e => e.path);
function some(p) {
  const s = selected(p);
  if (!s.length) throw new Error('Select something first.');
  return s;
}
function one(p) {
  const s = some(p);
  if (s.length > 1) throw new Error('Select one item.');
  return s[0];
}

// After a folder, file or name is made: the list again, with it selected.
async function made(p, r) {
  if (await showFiles(p)) select(p, [r.path]);
}

function transfer(p, op, paths, to, after) {
  const verb = op === 'copy' ? 'Copy' : 'Move', label = `${verb} ${nameOrCount(paths)} to ${to}`;
  openDialog({
    title: verb, text: label + '?', ok: verb,
    fields: [{ id: 'fresh', type: 'checkbox', label: 'Keep both when a name is already there (else replace it)', value: true }],
    run: async v => { await job(p, 'transfer', { op, to, paths, fresh: v.fresh }, label); if (after) after(); },
  });
}

function showProps(p, a) {
  const el = showView(p, { props: a });
  const bar = el.appendChild(document.createElement('div')), close = document.createElement('button');
  bar.className = 'bar';
  close.textContent = 'Close';
  close.onclick = () => showFiles(p);
  bar.append(Object.assign(document.createElement('b'), { textContent: 'Properties: ' + (a.name || a.path) + ' ' }), close);
  el.appendChild(facts(a, PROPS, a.kind === 'folder' ? { bytes: 'Size of its files (not subfolders)' } : {}));
}

const PROPS = {
  name: 'Name', path: 'Path', parent: 'In', ext: 'Type', bytes: 'Size', date: 'Modified', made: 'Created',
  seen: 'Opened', marks: 'Marks', dirs: 'Folders', files: 'Files', concealed: 'Hidden or system items',
  newest: 'Newest file', newestDate: 'Newest file modified', denied: 'Partly unreadable', label: 'Label',
  format: 'File system', free: 'Free', total: 'Capacity', drives: 'Ready drives', list: 'Drives',
  machines: 'Machines', mapped: 'Mapped drives', searching: 'Still searching', asked: 'Last searched',
  here: 'This machine', domain: 'Domain', shares: 'Shares', answered: 'Answered', addresses: 'Addresses',
};

// A table of facts: sizes in units, yes/no, lists one item a line.
function facts(o, labels, extra = {}) {
  const t = document.createElement('table');
  t.className = 'facts';
  const item = i => typeof i !== 'object' ? String(i) : i.unc ? `${i.drive} → ${i.unc}`
    : i.ready === false ? i.name + ' (not ready)' : `${i.name}: ${fmtSize(i.free)} free of ${fmtSize(i.total)}`;
  for (const [k, v] of Object.entries(o)) {
    if (k === 'kind' || v == null) continue;
    const text = Array.isArray(v) ? (v.length ? v.map(item).join('\n') : 'none')
      : typeof v === 'boolean' ? (v ? 'yes' : 'no')
      : /^(bytes|free|total)$/.test(k) ? `${fmtSize(v)} (${v.toLocaleString()} bytes)` : String(v);
    const tr = t.insertRow();
    tr.insertCell().textContent = extra[k] || labels[k] || k;
    tr.insertCell().textContent = text;
  }
  return t;
}

function findArgs(p, v) {
  const a = { under: p.path, deep: v.deep, duplicates: v.duplicates };
  if (v.name) a.name = v.name;
  if (v.kind) a.kind = v.kind;
  const min = parseSize(v.min), max = parseSize(v.max);
  if (min != null) a.min_size = min;
  if (max != null) a.max_size = max;
  if (v.after) a.after = new Date(v.after + 'T00:00').getTime();
  if (v.before) a.before = new Date(v.before + 'T00:00').getTime() + 86399999;
  if (v.content) a[v.regex ? 'regex' : 'content'] = v.content;
  return a;
}

// Results of a find, each opening on double-click: a folder is listed, a file opened.
function showFound(p, d, r) {
  const b = d.body;
  b.textContent = '';
  const note = (r.groups ? `${r.total} files in ${r.groups.length} groups of duplicates, ${fmtSize(r.waste)} taken twice`
    : `${r.total} found` + (r.total > r.results.length ? `, the first ${r.results.length} shown` : ''))
    + (r.cancelled ? '; stopped' : r.stopped || r.hashStopped ? '; stopped after 10 seconds' : '')
    + (r.cloud ? `; ${r.cloud} files only in the cloud, not read` : '') + (r.big ? `; ${r.big} too large to compare` : '')
    + ` (${r.took} ms)`;
  b.append(Object.assign(document.createElement('p'), { textContent: note }));
  const list = b.appendChild(document.createElement('div'));
  list.className = 'found';
  const line = (text, e) => {
    const n = list.appendChild(document.createElement('div'));
    n.textContent = text;
    if (!e) { n.className = 'group'; return; }
    n.className = e.kind || 'file';
    n.title = 'Double-click to open';
    n.ondblclick = () => { d.close(); openEntry(p, { kind: 'file', ...e }); };
  };
  if (r.groups) for (const g of r.groups) {
    line(`${g.copies.length} copies of ${fmtSize(g.bytes)}`);
    for (const c of g.copies) line(c.path, c);
  } else for (const e of r.results) line(e.path + (e.kind === 'file' ? '  ' + fmtSize(e.bytes) : ''), e);
}

const actions = {
  up: p => { const up = parentOf(p.path); return up && showFiles(p, up); },
  drives: p => showFiles(p, DRIVES),
  home: p => showFiles(p, app.home),
  network: p => showFiles(p, NETWORK),

  newFolder: (p, name = '') => openDialog({
    title: 'New folder', text: 'In ' + where(p), ok: 'Create', fields: [{ id: 'name', label: 'Name', value: name }],
    run: async v => made(p, await call('mkdir', { path: p.path, name: v.name })),
  }),
  newFile: (p, name = '') => openDialog({
    title: 'New file', text: 'In ' + where(p) + '. The extension says its kind (.txt, .docx, .xlsx, .csv, ...).', ok: 'Create',
    fields: [{ id: 'name', label: 'Name', value: name }],
    run: async v => made(p, await call('new-file', { path: p.path, name: v.name, text: '', bom: false })),
  }),
  rename: (p, path = one(p), name) => {
    const old = nameOf(path);
    openDialog({
      title: 'Rename', text: old, ok: 'Rename',
      fields: [{ id: 'name', label: 'New name', value: name ?? old, select: name ? undefined : [0, stem(old).length] }],
      run: async v => made(p, await call('rename', { path, name: v.name })),
    });
  },
  del: (p, paths = some(p)) => openDialog({
    title: 'Delete', text: `Move ${nameOrCount(paths)} to the trash?` + (paths.length > 1 ? '\n' + paths.map(nameOf).join('\n') : ''),
    ok: 'Delete', run: () => job(p, 'delete', { paths }, 'Delete ' + nameOrCount(paths)),
  }),
  copy: (p, paths = some(p), to = other(p).path) => transfer(p, 'copy', paths, to),
  move: (p, paths = some(p), to = other(p).path) => transfer(p, 'move', paths, to),

  copyFiles: async p => { await clipFiles(some(p), 'copy'); say(p, 'Copied to the clipboard.'); },
  cutFiles: async p => { await clipFiles(some(p), 'move'); say(p, 'Cut to the clipboard.'); },
  // A paste is a transfer; a cut is taken off the clipboard once its move has started.
  paste: p => {
    if (!app.clip.paths || !app.clip.paths.length) throw new Error('No files on the clipboard.');
    const move = app.clip.effect === 'move';
    transfer(p, move ? 'move' : 'copy', app.clip.paths, p.path, move ? () => call('clip-clear').then(() => clipped({ paths: [] })) : null);
  },
  // This PC and Network have no path of their own.
  copyPath: async p => {
    await call('clip', { text: (p.selection.size || p.path.startsWith('::') ? some(p) : [p.path]).join('\n') });
    say(p, 'Path copied.');
  },

  compress: (p, paths = some(p), name) => openDialog({
    title: 'Compress', text: `${nameOrCount(paths)} into a zip in ${where(p)}`, ok: 'Compress',
    fields: [
      { id: 'name', label: 'Name', value: name ?? (paths.length === 1 ? stem(nameOf(paths[0])) : nameOf(p.path) || 'archive') + '.zip' },
      { id: 'password', type: 'password', label: 'Password (none: not locked)' },
      { id: 'aes', type: 'checkbox', label: 'AES-256 (else ZipCrypto)', value: true },
    ],
    run: v => job(p, 'compress', { folder: p.path, paths, name: v.name, ...(v.password ? { password: v.password, aes: v.aes } : {}) },
      'Compress ' + nameOrCount(paths)),
  }),
  // Looks inside first: what it holds, and whether it is locked. Unticked roots are left out.
  extract: async (p, zip = one(p)) => {
    const peek = await call('zip-peek', { path: zip });
    openDialog({
      title: 'Extract', ok: 'Extract',
      text: `${nameOf(zip)} holds ${peek.count} entries` + (peek.locked ? `, locked (${peek.locked})` : '') + `. Into a new folder in ${where(p)}.`,
      fields: [
        { id: 'to', label: 'New folder', value: stem(nameOf(zip)) },
        ...(peek.locked ? [{ id: 'password', type: 'password', label: 'Password' }] : []),
        { id: 'entries', type: 'checks', label: 'What to extract', options: peek.roots },
      ],
      run: async v => {
        if (!v.to.trim()) throw new Error('The folder needs a name.');
        if (!v.entries.length) throw new Error('Tick what to extract.');
        if (peek.locked && !(await call('zip-unlock', { path: zip, password: v.password })).ok) throw new Error('Wrong password.');
        await job(p, 'extract', {
          zip, to: join(p.path, v.to.trim()), ...(peek.locked ? { password: v.password } : {}),
          ...(v.entries.length < peek.roots.length ? { entries: v.entries } : {}),
        }, 'Extract ' + nameOf(zip));
      },
    });
  },
  props: async (p, path = p.selection.size === 1 ? selected(p)[0] : p.path) => showProps(p, await call('about', { path })),
  open: async (p, paths = some(p)) => {
    const dir = p.rows.find(e => e.path === paths[0] && e.kind === 'dir');
    if (dir) return showFiles(p, dir.path);
    for (const path of paths) await call('launch', { path });
  },

  find: (p, pre = {}) => openDialog({
    title: 'Find in ' + where(p), ok: 'Find', wide: true,
    fields: [
      { id: 'name', label: 'Name (* and ? allowed)', value: pre.name },
      { id: 'kind', label: 'Kind', type: 'select', options: [['', 'Files and folders'], ['files', 'Files'], ['folders', 'Folders']] },
      { id: 'min', label: 'Size at least (e.g. 10 KB)', value: pre.min },
      { id: 'max', label: 'Size at most', value: pre.max },
      { id: 'after', label: 'Modified from', type: 'date', value: pre.after },
      { id: 'before', label: 'Modified until', type: 'date', value: pre.before },
      { id: 'content', label: 'Containing the text', value: pre.content },
      { id: 'regex', type: 'checkbox', label: 'The text is a regular expression', value: pre.regex },
      { id: 'deep', type: 'checkbox', label: 'In subfolders too', value: pre.deep ?? true },
      { id: 'duplicates', type: 'checkbox', label: 'Duplicates only (same content)', value: pre.duplicates },
    ],
    buttons: [{ label: 'Stop', run: () => { call('find-stop'); return false; } }],
    run: async (v, d) => {
      const args = findArgs(p, v);
      d.body.textContent = 'Searching...';
      try { showFound(p, d, await call('find', args)); } catch (e) { d.body.textContent = ''; throw e; }
      return false;
    },
  }),

  compare: () => openDialog({
    title: 'Compare the two panels', text: `Left: ${app.left.path}\nRight: ${app.right.path}`, ok: 'Compare', wide: true,
    fields: [
      { id: 'deep', type: 'checkbox', label: 'Subfolders too', value: true },
      { id: 'content', type: 'checkbox', label: 'Compare contents, not only size and date' },
    ],
    run: async (v, d) => {
      d.body.textContent = 'Comparing...';
      const r = await call('compare', { left: app.left.path, right: app.right.path, deep: v.deep, content: v.content });
      d.body.textContent = '';
      const part = (title, items) => {
        d.body.append(Object.assign(document.createElement('h3'), { textContent: `${title} (${items.length})` }));
        if (items.length) d.body.append(Object.assign(document.createElement('div'), { className: 'found', textContent: items.join('\n') }));
      };
      part('Only left', r.onlyLeft);
      part('Only right', r.onlyRight);
      part('Different', r.differ);
      d.body.append(Object.assign(document.createElement('p'), {
        textContent: `${r.same} the same` + (r.stopped ? '; stopped after 10 seconds, so not everything was compared' : '') + ` (${r.took} ms)`,
      }));
      return false;
    },
  }),
};

// --------------------------------------------------------------- close and state

const docs = new Set(), stateParts = [];
const dirty = () => [...docs].filter(d => d.dirty());

function unsavedCount() { return dirty().length; }

function saveAll() { for (const d of dirty()) d.save().catch(() => {}); }

// The page's own Save / Discard / Cancel; the core closes once `close` is sent.
function closeGuard() {
  const open = dirty();
  if (!open.length) return 'clean';
  openDialog({
    title: 'Unsaved changes', ok: 'Save',
    text: (open.length === 1 ? 'Not saved: ' : open.length + ' documents not saved: ') + open.map(d => d.title).join(', '),
    run: async () => {
      for (const d of dirty()) await d.save();
      if (dirty().length) throw new Error('Not everything could be saved.');
      await call('close');
    },
    buttons: [{ label: 'Discard', run: () => call('close') }],
  });
  return 'asked';
}

function savedState() {
  return Object.assign({}, app.state, ...stateParts.map(f => f()),
    { theme: document.documentElement.dataset.theme, hidden: app.hidden });
}

Object.assign(window, { closeGuard, unsavedCount, saveAll, savedState });

// --------------------------------------------------------------- side, about, start

for (const b of document.querySelectorAll('#tabs button')) b.onclick = () => {
  for (const o of document.querySelectorAll('#tabs button')) o.classList.toggle('on', o === b);
  for (const s of document.querySelectorAll('#side .tab')) s.hidden = s.id !== b.dataset.tab;
};

$('theme').value = document.documentElement.dataset.theme;
$('theme').onchange = e => {
  document.documentElement.dataset.theme = e.target.value;
  call('save-state', { state: savedState() }).catch(() => {});
};

$('site').onclick = () => call('site').catch(e => alert(e.message));

function about() {
  const a = app.info || {}, ais = a.ais || {};
  $('app-name').textContent = a.name || 'lorneNix';
  $('app-subtitle').textContent = a.subtitle || '';
  $('app-facts').replaceWith(Object.assign(facts({
    version: a.version, built: a.built, dotnet: a.dotnet, webview2: a.webview2,
    ...Object.fromEntries(Object.entries(ais).map(([k, v]) => [k, v || 'not found'])),
  }, { version: 'Version', built: 'Built', dotnet: '.NET', webview2: 'Browser', claude: 'Claude Code', codex: 'Codex' }), { id: 'app-facts' }));
}

on('ai-version', m => { if (app.info) { app.info.ais = m.ais; about(); } });

function paintPaste() {
  const n = (app.clip.paths || []).length;
  for (const p of panels) {
    const b = p.$('.paste');
    b.disabled = !n;
    b.textContent = n ? `Paste (${n})` : 'Paste';
  }
}
function clipped(clip) { app.clip = clip || { paths: [] }; paintPaste(); }
on('clip', m => clipped(m.clip));

// What the page put there is known at once; the core's `clip` push (a clipboard listener, where the
// system has one) also tells of what other programs put there.
async function clipFiles(paths, effect) {
  await call('clip-files', { paths, effect });
  clipped({ paths, effect });
}

const app = window.app = {
  call, on, tools: {}, DRIVES, NETWORK,
  get here() { return here; }, get there() { return other(here); }, setHere,
  showFiles, showView, render, select, say, watch, openDialog, actions, setHidden,
  openFile: (p, path) => actions.props(p, path), rowHook: null,
  hidden: false, clip: { paths: [] }, jobs, docs, stateParts, home: '', info: null, state: {},
  fmtSize, parseSize, parentOf, join, nameOf,
};
app.left = makePanel('left');
app.right = makePanel('right');
setHere(app.left);

// After every script has loaded, so the others hear 'start'.
window.addEventListener('load', async () => {
  try {
    const s = await call('start');
    Object.assign(app, { home: s.home, info: s.app, state: s.savedState || {}, clip: s.clip || { paths: [] }, seven: s.seven });
    app.hidden = !!app.state.hidden;
    for (const p of panels) p.$('.hidden-files').checked = app.hidden;
    listed(app.left, s.listing);
    if (app.hidden) showFiles(app.left);
    showFiles(app.right, s.home);
    about();
    paintPaste();
    emit('start', s);
  } catch (e) { say(app.left, e.message, true); }
});
})();
