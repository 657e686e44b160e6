/* chat.js: the Chat panel, its Settings, and app.tools answering the AI's 25 tools (MainWindow.McpTools.cs).
   A message carries <window> (the window context, or "unchanged"), <how-to-read> (only what differs
   from the defaults) and <said>, as the system prompt in MainWindow.cs describes. */
'use strict';
(() => {
const { el, button } = app.view;
const q = s => `"${s}"`;
const panels = () => [app.left, app.right];
const docOf = p => app.view.docIn(p);
const same = (a, b) => a === b || a.replace(/[\\/]+$/, '').toLowerCase() === b.replace(/[\\/]+$/, '').toLowerCase();
const lineCount = n => `${n} line${n === 1 ? '' : 's'}`;

// ------------------------------------------------------------------ settings

const HOW = [
  ['collapsed', 'a collapsed panel counts like any other', 'a collapsed panel does not count'],
  ['retold', 'what can be seen in the window is not retold', 'what can be seen in the window may be retold'],
  ['unclear', 'when something is unclear, ask', 'when something is unclear, take the likeliest meaning and say which'],
];
const AT_ONCE = "your changes to an open file are made in it at once, unsaved, for the user's Save";
const set = { ai: 'claude', instructions: '', how: {}, atOnce: false };

const settings = document.getElementById('settings');
const field = (label, input) => { const l = settings.appendChild(el('label', 'field')); l.append(label, input); return input; };
const instructions = field('Your instructions to the AI (sent when it starts or a new chat begins)', el('textarea'));
instructions.rows = 4;
settings.append(el('div', 'dim', 'How the AI is to read you (untick for the other way):'));
const howBoxes = HOW.map(([id, text]) => {
  const l = settings.appendChild(el('label', 'field checkbox')), c = l.appendChild(el('input'));
  c.type = 'checkbox';
  c.dataset.id = id;
  l.append(' ' + text);
  return c;
});
const atOnce = field('The AI\'s changes to an open file', el('select'));
atOnce.add(new Option("suggested, for your Enter or Esc", 'suggested'));
atOnce.add(new Option("made at once, unsaved, for your Save", 'at-once'));

function saveSettings() {
  Object.assign(set, {
    instructions: instructions.value, atOnce: atOnce.value === 'at-once',
    how: Object.fromEntries(howBoxes.filter(c => !c.checked).map(c => [c.dataset.id, true])),
  });
  app.call('save-state', { state: window.savedState() }).catch(() => {});
}
for (const i of [instructions, atOnce, ...howBoxes]) i.addEventListener('change', saveSettings);
app.stateParts.push(() => ({ chat: { ai: set.ai, instructions: set.instructions, how: set.how, atOnce: set.atOnce } }));

function howToRead() {
  const changed = HOW.filter(([id]) => set.how[id]).map(h => h[2]);
  if (set.atOnce) changed.push(AT_ONCE);
  return changed.length ? '<how-to-read>\n' + changed.join('\n') + '\n</how-to-read>\n' : '';
}

// ------------------------------------------------------------------ chat panel

const box = document.getElementById('chat');
const top = box.appendChild(el('div', 'bar'));
const choice = top.appendChild(el('select'));
const login = button('Log in', () => act(() => app.call('ai-login')));
login.hidden = true;
top.append(button('Start', () => act(start)), button('New chat', () => act(newChat)), button('Off', () => act(off)), login);
const state = box.appendChild(el('div', 'status', 'Off'));
const log = box.appendChild(el('div', 'chatlog'));
const input = box.appendChild(el('textarea', 'say'));
input.rows = 3;
input.placeholder = 'A message; Enter sends, Shift+Enter a new line';
const sendBar = box.appendChild(el('div', 'bar'));
const send = button('Send', () => act(say)), stop = button('Stop', () => act(() => app.call('stop')));
sendBar.append(send, stop);
input.onkeydown = e => { if (e.key === 'Enter' && !e.shiftKey) { e.preventDefault(); act(say); } };
choice.onchange = () => { set.ai = choice.value; saveSettings(); };

let answer = null, lastWindow = '', turn = null;

async function act(fn) {
  try { await fn(); } catch (e) { line('error', e.message); }
}

function line(cls, text) {
  const d = log.appendChild(el('div', cls, text));
  log.scrollTop = log.scrollHeight;
  return d;
}

function versions(ais) {
  ais = ais || {};
  choice.textContent = '';
  for (const id of ['claude', 'codex'])
    choice.add(new Option(ais[id] || `${id === 'claude' ? 'Claude Code' : 'Codex'}${id in ais ? ' (not found)' : ''}`, id));
  choice.value = set.ai;
}

async function start() {
  await app.call('ready', { ai: choice.value, instructions: set.instructions.trim() || undefined });
  state.textContent = 'Started';
}
async function newChat() {
  await app.call('new-chat', { ai: choice.value, instructions: set.instructions.trim() || undefined });
  log.textContent = '';
  lastWindow = '';
  state.textContent = 'A new chat started';
}
async function off() {
  await app.call('ai-off');
  state.textContent = 'Off';
  lastWindow = '';
}

async function say() {
  const said = input.value.trim();
  if (!said) return;
  const whole = context(), key = whole + stamp();
  const text = `<window>\n${key === lastWindow ? 'unchanged' : whole}\n</window>\n${howToRead()}<said>\n${said}\n</said>`;
  // The texts as the turn found them, for its Undo.
  turn = { before: new Map([...app.docs].map(d => [d, d.text()])), changed: false };
  const you = line('you', 'You: ' + said);
  answer = null;
  try { await app.call('say', { text }); } catch (e) { you.remove(); throw e; }
  lastWindow = key;
  input.value = '';
  state.textContent = 'Answering...';
}

function answerEl() {
  if (!answer) answer = line('ai', '');
  return answer;
}

app.on('ai', m => {
  switch (m.kind) {
    case 'ready': state.textContent = 'Ready'; login.hidden = true; break;
    case 'start': state.textContent = 'Ready; tools: ' + Object.entries(m.env || {}).map(([k, v]) => `${k} ${v}`).join(', '); break;
    case 'text': answerEl().append(m.text); log.scrollTop = log.scrollHeight; break;
    case 'tool': {
      // The AI's report of a call and the window's own notice of it name the same tool once.
      const name = m.text.replace(/^mcp__[^_]+__/, ''), last = answerEl().lastChild;
      if (!(last && last.textContent === 'tool: ' + name)) answerEl().append(el('div', 'tool', 'tool: ' + name));
      break;
    }
    case 'finished':
      if (m.text) line('error', m.text);
      state.textContent = 'Ready';
      if (turn && turn.changed) {
        const t = turn;
        const undo = answerEl().appendChild(button('Undo', () => {
          for (const [d, text] of t.before) if (app.docs.has(d)) app.view.set(d, text);
          undo.remove();
        }));
      }
      answer = null;
      break;
    case 'compacted': line('note', 'The conversation was summarised to fit.'); break;
    case 'login': login.hidden = false; state.textContent = 'The AI asks you to log in.'; break;
    case 'logged-in': login.hidden = true; state.textContent = 'Ready'; line('note', 'Logged in.'); break;
    case 'error': line('error', m.text); break;
    case 'exited': state.textContent = 'Off'; line('note', 'The AI stopped' + (m.text ? ': ' + m.text : '.')); answer = null; break;
  }
});

app.on('ai-version', m => versions(m.ais));

app.on('start', s => {
  const c = (app.state && app.state.chat) || {};
  Object.assign(set, { ai: c.ai || 'claude', instructions: c.instructions || '', how: c.how || {}, atOnce: !!c.atOnce });
  instructions.value = set.instructions;
  for (const b of howBoxes) b.checked = !set.how[b.dataset.id];
  atOnce.value = set.atOnce ? 'at-once' : 'suggested';
  versions(s.app && s.app.ais);
  app.call('ais').catch(() => {});
});

// ------------------------------------------------------------ window context

const addr = (kind, path) => q(`${kind}:${path === app.DRIVES ? 'This PC' : path === app.NETWORK ? 'Network' : path}`);
const entryAddr = e => addr(e.kind === 'dir' ? 'path' : 'file', e.path);

function list(out, indent, key, items) {
  out.push(`${indent}${key}: ${items.length}`);
  const shown = items.slice(0, 50);
  for (const i of shown) out.push(`${indent}  ${i}`);
  if (items.length > 50) out.push(`${indent}  ... and ${items.length - 50} more`);
}

function shownAs(d) {
  const f = d.form, kind = f.big ? 'too big to show' : f.hex ? 'hex' : f.readOnly ? 'text, read only'
    : d.format === 'docx' ? 'Word text' : f.sheet ? 'sheet text' : 'text';
  const n = d.dirty() ? d.unsaved() : 0;
  return n ? `${kind}, ${lineCount(n)} unsaved` : kind;
}

function context() {
  const out = ['window:', `  hidden-files: ${app.hidden ? 'yes' : 'no'}`];
  list(out, '  ', 'working', [...app.jobs.values()].filter(j => !j.why).map(j => j.label));
  for (const p of panels()) {
    const d = docOf(p);
    out.push(`panel: ${p.mode}`, `  position: ${p.name}`, `  reference: ${p === app.here ? 'here' : 'there'}`);
    if (d) {
      out.push(`  file: ${addr('file', d.path)}`, `  shown-as: ${shownAs(d)}`);
      const sel = selectedRange(d);
      list(out, '  ', 'selected', sel ? ['|' + sel] : []);
      list(out, '  ', 'marked', spans([...d.marks.keys()]).map(r => '|' + r));
      out.push(`  suggested: ${d.suggested.length}`);
    } else if (p.mode === 'view') {
      const a = (p.view && p.view.props) || {};
      out.push(`  properties: ${addr(a.kind === 'info' ? 'file' : 'path', a.path || '')}`);
    } else {
      out.push(`  folder: ${addr('path', p.path)}`,
        `  items: ${p.rows.length < p.entries.length ? `${p.rows.length} of ${p.entries.length}` : p.rows.length}`,
        `  filter: ${filterText(p)}`, `  sort: ${p.sort.by} ${p.sort.order}`);
      list(out, '  ', 'selected', p.rows.filter(e => p.selection.has(e.path)).map(entryAddr));
      list(out, '  ', 'marked', p.rows.filter(e => rowMarks.has(e.path)).map(entryAddr));
    }
  }
  return out.join('\n');
}

// What the context does not say but a change of which makes it whole again: rows and texts.
function stamp() {
  return panels().map(p => { const d = docOf(p); return d ? d.text() : p.rows.map(e => e.path + e.bytes + e.ms).join('\n'); }).join('\n\0');
}

function filterText(p) {
  const parts = [];
  if (p.filter.name) parts.push('name ' + p.filter.name);
  if (p.filter.about) parts.push(p.filter.about);
  return parts.join(', ') || 'none';
}

// Line numbers as ranges: 3,4,5,9 → 3-5, 9.
function spans(nums) {
  const s = [...new Set(nums)].sort((a, b) => a - b), out = [];
  for (let i = 0; i < s.length; i++) {
    let j = i;
    while (j + 1 < s.length && s[j + 1] === s[j] + 1) j++;
    out.push(i === j ? `${s[i]}` : `${s[i]}-${s[j]}`);
    i = j;
  }
  return out;
}

// ----------------------------------------------------------------- addresses

function parse(address) {
  let a = String(address == null ? '' : address).trim();
  if (a.length > 1 && a[0] === '"' && a.endsWith('"')) a = a.slice(1, -1);
  const m = /^(file|path):([\s\S]+)$/.exec(a);
  if (!m) throw new Error(`Not an address: ${address} (file:C:\\folder\\a.txt or path:C:\\folder, with |range or not)`);
  let path = m[2], range = null;
  const i = path.lastIndexOf('|');
  if (i >= 0) { range = path.slice(i + 1).trim(); path = path.slice(0, i); }
  if (range === '') throw new Error(`No range after | in ${address}`);
  path = /^this pc$/i.test(path) ? app.DRIVES : /^network$/i.test(path) ? app.NETWORK : path;
  return { kind: m[1], path, range, text: address };
}

// The open document of a file.
function openDoc(path) {
  for (const p of panels()) { const d = docOf(p); if (d && same(d.path, path)) return d; }
  throw new Error(`${path} is not open in a panel: open it with open_in_panel, or read it with read_file.`);
}

// The files panel that lists a folder.
function listing(path) {
  const p = panels().find(p => p.mode === 'files' && same(p.path, path));
  if (!p) throw new Error(`${path === app.DRIVES ? 'This PC' : path} is not shown in a panel as a list.`);
  return p;
}

// Numbers of a range such as 2-4,9: each part [from, to].
function numbers(range, what) {
  return range.split(',').map(part => {
    const m = /^\s*(\d+)\s*(?:-\s*(\d+))?\s*$/.exec(part);
    if (!m) throw new Error(`Not ${what}: ${part.trim()} (say 3, 2-4 or 3,9-12)`);
    const a = +m[1], b = m[2] ? +m[2] : a;
    if (a < 1 || b < a) throw new Error(`Not ${what}: ${part.trim()}`);
    return [a, b];
  });
}

// The items an address names in a list: [panel, entries].
function items(address) {
  const a = parse(address);
  if (a.range == null) {
    const up = app.parentOf(a.path), p = listing(up === '' ? app.DRIVES : up);
    const e = p.entries.find(e => same(e.path, a.path));
    if (!e) throw new Error(`${a.path} is not in the list of ${p.path}.`);
    return [p, [e]];
  }
  if (a.kind !== 'path') throw new Error(`${a.text}: a file's range names places in it when open; in a list name the rows as path:folder|2-4.`);
  const p = listing(a.path);
  if (a.range === 'selected') return [p, p.rows.filter(e => p.selection.has(e.path))];
  if (a.range === 'marked') return [p, p.rows.filter(e => rowMarks.has(e.path))];
  const out = [];
  for (const [f, t] of numbers(a.range, 'rows')) {
    if (t > p.rows.length) throw new Error(`${a.text}: the list of ${p.path} has ${p.rows.length} rows.`);
    out.push(...p.rows.slice(f - 1, t));
  }
  return [p, out];
}

// Several addresses' items, all from one folder.
function oneFolder(addresses, guard) {
  if (!Array.isArray(addresses) || !addresses.length) throw new Error('No addresses given.');
  let panel = null;
  const paths = [];
  for (const x of addresses) {
    const [p, es] = items(x);
    if (panel && panel !== p) throw new Error('One folder at a time: these items are in two folders.');
    panel = p;
    for (const e of es) {
      if (guard && (e.guarded || p.path === app.DRIVES || e.total != null)) throw new Error(`${e.path} is a drive or a protected folder: refused.`);
      if (!paths.includes(e.path)) paths.push(e.path);
    }
  }
  if (!paths.length) throw new Error('The addresses name no items.');
  return [panel, paths];
}

// --------------------------------------------------------- places in an open file

const linesOf = d => d.text().split('\n');

// Column units: characters, or in a sheet its cells (parted by tabs). [start, end) in the line.
function columns(d, line, c, e) {
  if (!d.form.sheet) return [Math.min(c - 1, line.length), Math.min(e, line.length)];
  const cells = line.split('\t'), start = k => cells.slice(0, k).reduce((n, x) => n + x.length + 1, 0);
  if (c > cells.length) return [line.length, line.length];
  const last = Math.min(e, cells.length) - 1;
  return [start(c - 1), start(last) + cells[last].length];
}

// The selection in the textarea as a range: whole lines, or a run.
function selectedRange(d) {
  const ta = d.ta, { selectionStart: s, selectionEnd: e } = ta;
  if (s === e || d.form.big) return null;
  const pos = off => { const b = ta.value.slice(0, off).split('\n'); return [b.length, b[b.length - 1].length + 1]; };
  const lines = linesOf(d), unit = (l, k) => d.form.sheet ? lines[l - 1].slice(0, k).split('\t').length : k + 1;
  let [la, ca] = pos(s), [lb, cb] = pos(e);
  if (cb === 1 && lb > la) { lb--; cb = lines[lb - 1].length + 1; }
  if (ca === 1 && cb === lines[lb - 1].length + 1) return la === lb ? `${la}` : `${la}-${lb}`;
  return `${la}:${unit(la, ca - 1)}..${lb}:${unit(lb, cb - 2)}`;
}

// The pieces of a range in an open file: {a, b} lines, + {c, e} a column block, or run: true.
function pieces(d, range) {
  const n = linesOf(d).length;
  if (range === 'selected') {
    range = selectedRange(d);
    if (!range) throw new Error(`Nothing is selected in ${d.name}.`);
  }
  if (range === 'marked') {
    const m = spans([...d.marks.keys()]);
    if (!m.length) throw new Error(`Nothing is marked in ${d.name}.`);
    range = m.join(',');
  }
  return range.split(',').map(part => {
    const t = part.trim();
    let m, p;
    if ((m = /^(\d+)(?:-(\d+))?$/.exec(t))) p = { a: +m[1], b: +(m[2] || m[1]) };
    else if ((m = /^(\d+)(?:-(\d+))?:(\d+)(?:-(\d+))?$/.exec(t))) p = { a: +m[1], b: +(m[2] || m[1]), c: +m[3], e: +(m[4] || m[3]) };
    else if ((m = /^(\d+):(\d+)\.\.(\d+):(\d+)$/.exec(t))) p = { a: +m[1], c: +m[2], b: +m[3], e: +m[4], run: true };
    else throw new Error(`Not a range: ${t} (say 33-40, 33-40:5-12, 33:5..40:12, 3,9-12 or selected)`);
    if (p.a < 1 || p.b < p.a || (p.c != null && (p.c < 1 || (!p.run && p.e < p.c)))) throw new Error(`Not a range: ${t}`);
    if (p.run && p.a === p.b && p.e < p.c) throw new Error(`Not a range: ${t}`);
    if (p.b > n) throw new Error(`${d.name} has ${lineCount(n)} as shown; ${t} is past its end.`);
    return p;
  });
}

// A piece's lines with `text` put in place of the named part: {from, to, old[], lines[]}.
function changed(d, p, text) {
  const all = linesOf(d), old = all.slice(p.a - 1, p.b);
  let lines;
  if (p.c == null) lines = text.split('\n');
  else if (p.run) {
    const [s] = columns(d, old[0], p.c, p.c), [, e] = columns(d, old[old.length - 1], p.e, p.e);
    lines = (old[0].slice(0, s) + text + old[old.length - 1].slice(e)).split('\n');
  } else {
    const given = text.split('\n');
    if (given.length !== 1 && given.length !== old.length) throw new Error(`A column block of ${lineCount(old.length)} takes one line of text, or ${old.length}.`);
    lines = old.map((l, i) => { const [s, e] = columns(d, l, p.c, p.e); return l.slice(0, s) + given[given.length === 1 ? 0 : i] + l.slice(e); });
  }
  return { from: p.a, to: p.b, old, lines };
}

function put(d, c) {
  const all = linesOf(d);
  all.splice(c.from - 1, c.old.length, ...c.lines);
  app.view.set(d, all.join('\n'));
  if (turn) turn.changed = true;
}

// A change to an open file as the user has set it: suggested, or made at once.
function change(d, c, note) {
  if (d.form.readOnly) throw new Error(`${d.name} is shown read only.`);
  if (set.atOnce) return put(d, c);
  if (d.suggested.some(s => s.from <= c.to && c.from <= s.to)) throw new Error(`A suggested change already waits on lines ${c.from}-${c.to}.`);
  d.suggested.push(Object.assign(c, { note: note || '' }));
  app.view.draw(d);
}

const doneWord = () => set.atOnce ? "Made in the open file at once, unsaved, for the user's Save" : "Suggested, waiting for the user's Enter (apply and save) or Esc";

// --------------------------------------------------------------------- reading

const RULES = {
  text: 'rules: lines count from 1; a range is lines (33-40), a column block (33-40:5-12, columns are characters from 1), a run (33:5..40:12), or several parted by commas; a change puts its text in place of what the range names, lines parted by newlines',
  docx: "rules: Word's text in a Markdown dialect - # headings, - and 1. items, > quotes, | tables, four-space code, [^n] notes; a paragraph is one block, wrapped over lines, blocks parted by a blank line; the rest of Word's formatting stays as it is on save; ranges as in text: lines (33-40), columns are characters (33-40:5-12), a run (33:5..40:12)",
  sheet: 'rules: each sheet begins with its title line (## name), each line under it is a row (row 1 first), its cells parted by tabs; = starts a formula; in ranges the columns are cells (33-40:2-3 is cells B to C of those lines), a run is 33:2..40:3',
  hex: 'rules: the bytes in hex, 16 a line after their address (address: bytes |characters|); only the bytes count and a save keeps the count; ranges as in text, columns are characters',
  pdf: "rules: a PDF's text, read only: nothing in it can be changed; ranges are lines (33-40), columns are characters",
};

function rulesOf(f, format) {
  return f.hex ? RULES.hex : f.readOnly ? RULES.pdf : f.sheet ? RULES.sheet : format === 'docx' ? RULES.docx : RULES.text;
}

function commandsOf(d) {
  const f = d.form;
  if (f.readOnly) return 'commands: none (read only)';
  if (f.hex) return 'commands: replace (value: the new bytes for the place, as many as were there)';
  const text = 'replace (value: the new text for the place), insert-before (value: lines to put before the place), insert-after (value: lines to put after it), delete (the lines of the place)';
  if (!f.sheet) return 'commands: ' + text;
  return 'commands: ' + text + ', insert-rows (empty rows before the place, as many as its lines), delete-rows (the rows of its lines), insert-columns (empty cells before its columns), delete-columns (its columns)'
    + (d.format === 'xlsx' ? ', insert-sheet (value: the new sheet\'s name; after the place\'s sheet), rename-sheet (value: the new name), delete-sheet' : '');
}

// Numbered lines, whole or the range's places; up to 2000 when no range narrows it.
function numbered(lines, d, range) {
  if (!range) {
    const out = lines.slice(0, 2000).map((l, i) => `${i + 1}: ${l}`);
    if (lines.length > 2000) out.push(`... and ${lines.length - 2000} more lines: read them with a range, as |2001-4000.`);
    return out;
  }
  const out = [];
  for (const p of pieces(d, range))
    for (let l = p.a; l <= p.b; l++) {
      let t = lines[l - 1];
      if (p.c != null) {
        let s, e;
        if (p.run) { s = l === p.a ? columns(d, t, p.c, p.c)[0] : 0; e = l === p.b ? columns(d, t, p.e, p.e)[1] : t.length; }
        else [s, e] = columns(d, t, p.c, p.e);
        t = t.slice(s, e);
      }
      out.push(`${l}: ${t}`);
    }
  return out;
}

function readOpen(d, range, commands) {
  return [rulesOf(d.form, d.format), ...(commands ? [commandsOf(d)] : []), ...numbered(linesOf(d), d, range)].join('\n');
}

// -------------------------------------------------------------------- searching

function matcher(args) {
  if (args.regex != null && args.regex !== '') return new RegExp(args.regex, args.case ? 'g' : 'gi');
  if (args.text == null || args.text === '') throw new Error('Give text or regex to find.');
  return new RegExp(args.text.replace(/[.*+?^${}()|[\]\\]/g, '\\$&'), args.case ? 'g' : 'gi');
}

function foundLines(d, range, re) {
  const lines = linesOf(d), out = [];
  const where = range ? pieces(d, range).map(p => [p.a, p.b]) : [[1, lines.length]];
  for (const [a, b] of where)
    for (let l = a; l <= b; l++) { re.lastIndex = 0; if (re.test(lines[l - 1]) && !out.includes(l)) out.push(l); }
  return out;
}

// --------------------------------------------------------------------- marks

const rowMarks = new Map();
app.rowHook = (p, e, tr) => {
  if (rowMarks.has(e.path)) tr.cells[0].append(el('span', 'mark', ' \u25CF ' + rowMarks.get(e.path)));
};
const repaint = () => { for (const p of panels()) if (p.mode === 'files') app.render(p); };

// ---------------------------------------------------------------------- tools

function ask(what) { return `Asked: ${what}. Nothing happens until the user answers the dialog.`; }

function panelFor(address) {
  const a = parse(address);
  if (a.kind !== 'path' || a.range != null) throw new Error(`${a.text}: a folder is written path:C:\\folder`);
  return listing(a.path);
}

async function compareFiles(args) {
  let L, R;
  if (args.left || args.right) {
    if (!args.left || !args.right) throw new Error('Name both left and right, or neither.');
    L = parse(args.left); R = parse(args.right);
    L.doc = openDoc(L.path); R.doc = openDoc(R.path);
  } else {
    L = { doc: docOf(app.left) }; R = { doc: docOf(app.right) };
  }
  const side = s => {
    const lines = linesOf(s.doc);
    if (!s.range) return { lines, at: 1 };
    const ps = pieces(s.doc, s.range);
    if (ps.length > 1 || ps[0].c != null) throw new Error('Compare takes one range of lines a side.');
    return { lines: lines.slice(ps[0].a - 1, ps[0].b), at: ps[0].a };
  };
  const a = side(L), b = side(R), hunks = app.view.diff(a.lines, b.lines);
  const span = (at, n) => n ? (n === 1 ? `|${at}` : `|${at}-${at + n - 1}`) : `after |${at - 1}`;
  const head = `Compared ${addr('file', L.doc.path)} (left) with ${addr('file', R.doc.path)} (right), as shown: `;
  if (!hunks.length) return head + 'the same, line by line.';
  return head + `${hunks.length} difference${hunks.length === 1 ? '' : 's'}.\n` + hunks.map(h =>
    `left ${span(a.at + h.a, h.n)}, right ${span(b.at + h.b, h.m)}\n`
    + a.lines.slice(h.a, h.a + h.n).map(l => '- ' + l).concat(b.lines.slice(h.b, h.b + h.m).map(l => '+ ' + l)).join('\n')).join('\n');
}

// The filter fields of filter and find_files, as a test on a list's entries and as find's own args.
function filterOf(args) {
  const t = {}, about = [];
  if (args.kind) {
    if (!/^(files|folders)$/.test(args.kind)) throw new Error('kind is files or folders.');
    t.kind = args.kind;
    about.push(args.kind);
  }
  const day = (s, end) => {
    const ms = /^\d{4}-\d{2}-\d{2}$/.test(s) ? new Date(s + 'T00:00').getTime() : NaN;
    if (isNaN(ms)) throw new Error(`Not a date: ${s} (say 2026-09-08)`);
    return ms + (end ? 86399999 : 0);
  };
  if (args.min_size) { t.min_size = app.parseSize(args.min_size); about.push('at least ' + args.min_size); }
  if (args.max_size) { t.max_size = app.parseSize(args.max_size); about.push('at most ' + args.max_size); }
  if (args.after) { t.after = day(args.after); about.push('from ' + args.after); }
  if (args.before) { t.before = day(args.before, true); about.push('until ' + args.before); }
  return [t, about.join(', ')];
}

async function edit(d, c) {
  if (d.form.readOnly) throw new Error(`${d.name} is shown read only.`);
  const name = c.command, value = c.value == null ? '' : String(c.value);
  const a = parse(c.address);
  if (!same(a.path, d.path)) throw new Error(`${a.text}: changes in one call go to one file.`);
  const ps = a.range ? pieces(d, a.range) : [{ a: 1, b: linesOf(d).length }];
  const lineEdits = { replace: p => changed(d, p, value), delete: p => ({ from: p.a, to: p.b, old: linesOf(d).slice(p.a - 1, p.b), lines: [] }),
    'insert-before': p => ({ from: p.a, to: p.a, old: [linesOf(d)[p.a - 1]], lines: [...value.split('\n'), linesOf(d)[p.a - 1]] }),
    'insert-after': p => ({ from: p.b, to: p.b, old: [linesOf(d)[p.b - 1]], lines: [linesOf(d)[p.b - 1], ...value.split('\n')] }) };
  if (lineEdits[name] && !(d.form.hex && name !== 'replace')) {
    for (const p of ps.slice().reverse()) put(d, lineEdits[name](p));
    return;
  }
  if (!d.form.sheet || !/^(insert|delete)-(rows|columns)$|^(insert|rename|delete)-sheet$/.test(name) || (/sheet$/.test(name) && d.format !== 'xlsx'))
    throw new Error(`${name} is not a command of ${d.name}: ${commandsOf(d)}`);
  for (const p of ps.slice().reverse()) {
    const lines = linesOf(d);
    let t = p.a - 1;
    while (t >= 0 && !lines[t].startsWith('## ')) t--;
    if (t < 0 || lines[t].startsWith('## [')) throw new Error(`Line ${p.a} is in no sheet.`);
    const sheet = lines[t].slice(3), args = { path: d.path, text: d.text() };
    let r;
    if (/sheet$/.test(name)) r = await app.call('xlsx-sheet', Object.assign(args, { command: name.split('-')[0], sheet, name: value }));
    else {
      const rows = name.endsWith('rows');
      if (!rows && p.c == null) throw new Error(`${name} takes columns: a column block, as |${p.a}-${p.b}:2-3.`);
      const [from, to] = rows ? [p.a - t, p.b - t] : [p.c, p.e];
      if (from < 1) throw new Error(`Line ${t + 1} is the title of sheet ${sheet}, no row.`);
      r = await app.call('xlsx-move', Object.assign(args, { sheet, rows, from, to, insert: name.startsWith('insert') }));
    }
    app.view.set(d, r.text);
    if (turn) turn.changed = true;
  }
}

async function findLines(results, re) {
  let total = 0;
  const out = [];
  for (const e of results) {
    if (e.kind !== 'file' || total >= 200) { out.push(entryAddr(e)); continue; }
    let r;
    try { r = await app.call('read', { path: e.path }); } catch (x) { out.push(entryAddr(e) + ' (not read: ' + x.message + ')'); continue; }
    const f = app.view.form(r), lines = f.text.split('\n'), hits = [];
    for (let l = 0; l < lines.length && hits.length < 20 && total < 200; l++) {
      re.lastIndex = 0;
      const m = re.exec(lines[l]);
      if (!m) continue;
      const col = f.sheet ? ':' + lines[l].slice(0, m.index).split('\t').length : '';
      hits.push(`  |${l + 1}${col}  ${lines[l].length > 200 ? lines[l].slice(0, 200) + '...' : lines[l]}`);
      total++;
    }
    out.push(entryAddr(e), ...hits);
  }
  return out;
}

app.tools = {
  get_panels: () => {
    const out = [context()];
    for (const p of panels()) {
      const d = docOf(p);
      if (d) out.push(`${p.name}: ${addr('file', d.path)} is open, ${lineCount(linesOf(d).length)} as shown; read it with read_open_file`);
      else if (p.mode === 'view') {
        const a = (p.view && p.view.props) || {};
        out.push(`${p.name}: Properties`, ...Object.entries(a).filter(([k, v]) => k !== 'kind' && v != null)
          .map(([k, v]) => `  ${k}: ${Array.isArray(v) ? v.map(i => typeof i === 'object' ? JSON.stringify(i) : i).join(', ') : v}`));
      } else {
        out.push(`${p.name}: rows of ${addr('path', p.path)}${p.label ? ' (' + p.label + ')' : ''}` + (p.denied ? ', some items could not be read' : ''));
        p.rows.forEach((e, i) => out.push(`  ${i + 1} ${entryAddr(e)}  ${e.kind === 'dir' ? (e.total != null ? app.fmtSize(e.free) + ' free of ' + app.fmtSize(e.total) : 'folder') : app.fmtSize(e.bytes)}  ${e.date || ''}${e.guarded ? '  protected' : ''}${rowMarks.has(e.path) ? '  marked: ' + rowMarks.get(e.path) : ''}`));
      }
    }
    return out.join('\n');
  },

  get_selection: () => {
    const out = [];
    for (const p of panels()) {
      const d = docOf(p);
      if (d) { const r = selectedRange(d); if (r) out.push(addr('file', d.path + '|' + r)); }
      else if (p.mode === 'files') out.push(...p.rows.filter(e => p.selection.has(e.path)).map(entryAddr));
    }
    return out.length ? out.join('\n') : 'Nothing is selected.';
  },

  mark: args => {
    const note = args.note || '', done = [];
    const addresses = args.addresses || [];
    if (!addresses.length) throw new Error('No addresses given.');
    const plan = addresses.map(x => {
      const a = parse(x);
      if (a.kind === 'file' && a.range != null) { const d = openDoc(a.path); return ['doc', d, pieces(d, a.range), a]; }
      return ['rows', null, items(x)[1], a];
    });
    for (const [kind, d, what, a] of plan) {
      if (kind === 'doc') { for (const p of what) for (let l = p.a; l <= p.b; l++) d.marks.set(l, note); app.view.draw(d); }
      else for (const e of what) rowMarks.set(e.path, note);
      done.push(a.text);
    }
    repaint();
    return `Marked${note ? ' "' + note + '"' : ''}: ${done.join(', ')}`;
  },

  clear_marks: () => {
    rowMarks.clear();
    for (const d of app.docs) if (d.marks) { d.marks.clear(); app.view.draw(d); }
    repaint();
    return 'The marks are cleared.';
  },

  read_open_file: args => {
    const a = parse(args.address);
    return readOpen(openDoc(a.path), a.range, true);
  },

  read_file: async args => {
    const a = parse(args.address);
    if (a.kind !== 'file') throw new Error(`${a.text} is not a file: read_file reads file:... addresses.`);
    const d = panels().map(docOf).find(d => d && same(d.path, a.path));
    if (d) return readOpen(d, a.range, false);
    const r = await app.call('read', { path: a.path }), f = app.view.form(r);
    if (f.big) return `${r.name} is ${app.fmtSize(r.size)}, too big to read here.`;
    // The pieces of a range need a document; a stand-in as the file would open.
    const lines = f.text.split('\n'), stand = { name: r.name, form: f, text: () => f.text, ta: { value: f.text, selectionStart: 0, selectionEnd: 0 }, marks: new Map() };
    return [rulesOf(f, r.format), ...numbered(lines, stand, a.range)].join('\n');
  },

  suggest_change: args => {
    const list = args.changes ? args.changes : [{ address: args.address, text: args.text, note: args.note }];
    if (!list.length || list.some(c => c.address == null || c.text == null)) throw new Error('Give address and text, or changes: [{address, text, note}].');
    const out = [];
    let ok = 0;
    for (const c of list) {
      try {
        const a = parse(c.address), d = openDoc(a.path);
        if (a.range == null) throw new Error(`${a.text}: name the lines to change, as |33-40.`);
        const ps = pieces(d, a.range), made = ps.map(p => changed(d, p, String(c.text)));
        for (let i = made.length - 1; i >= 0; i--) change(d, made[i], c.note);
        out.push(`${a.text}: done`);
        ok++;
      } catch (e) {
        if (list.length === 1) throw e;
        out.push(`${c.address}: refused - ${e.message}`);
      }
    }
    if (!ok) throw new Error(out.join('\n'));
    return doneWord() + '.\n' + out.join('\n');
  },

  select: args => {
    const addresses = args.addresses || [];
    if (!addresses.length) {
      if (!args.in) throw new Error('An empty list takes `in`: the folder or file whose selection to clear.');
      const a = parse(args.in);
      if (a.kind === 'file') { const d = openDoc(a.path); d.ta.setSelectionRange(0, 0); return `Nothing is selected in ${d.name} now.`; }
      const p = listing(a.path);
      app.select(p, []);
      return `Nothing is selected in ${addr('path', p.path)} now.`;
    }
    const first = parse(addresses[0]);
    if (first.kind === 'file' && first.range != null) {
      const d = openDoc(first.path), lines = linesOf(d), off = (l, c) => lines.slice(0, l - 1).join('\n').length + (l > 1 ? 1 : 0) + c;
      let s = Infinity, e = -1;
      for (const x of addresses) {
        const a = parse(x);
        if (!same(a.path, d.path) || a.range == null) throw new Error('Select places of one open file, or items of lists, not both.');
        for (const p of pieces(d, a.range)) {
          const [cs] = p.c != null ? columns(d, lines[p.a - 1], p.c, p.c) : [0];
          const [, ce] = p.c != null ? columns(d, lines[p.b - 1], p.e, p.e) : [0, lines[p.b - 1].length];
          s = Math.min(s, off(p.a, cs)); e = Math.max(e, off(p.b, ce));
        }
      }
      d.ta.focus();
      d.ta.setSelectionRange(s, e);
      return `Selected in ${addr('file', d.path)}: |${selectedRange(d)}` + (addresses.length > 1 || /,/.test(first.range) ? ' (one selection from the first place to the last)' : '');
    }
    const byPanel = new Map();
    for (const x of addresses) { const [p, es] = items(x); byPanel.set(p, (byPanel.get(p) || []).concat(es.map(e => e.path))); }
    for (const [p, paths] of byPanel) app.select(p, paths);
    return [...byPanel].map(([p, paths]) => `Selected in ${addr('path', p.path)}: ${paths.length} item${paths.length === 1 ? '' : 's'}`).join('\n');
  },

  sort: args => {
    const p = panelFor(args.in), by = String(args.by || '').toLowerCase(), order = String(args.order || 'asc').toLowerCase();
    if (!/^(name|ext|size|date)$/.test(by)) throw new Error('by is name, ext, size or date.');
    if (!/^(asc|desc)$/.test(order)) throw new Error('order is asc or desc.');
    p.sort = { by, order };
    app.render(p);
    return `Sorted ${addr('path', p.path)} by ${by}, ${order}.`;
  },

  filter: args => {
    const p = panelFor(args.in), [t, about] = filterOf(args);
    p.filter = { name: args.name || '' };
    p.$('.filter').value = p.filter.name;
    const was = p.$('.show-all');
    if (was) was.remove();
    if (about) {
      Object.assign(p.filter, { about, test: e => (!t.kind || (t.kind === 'files') === (e.kind === 'file'))
        && (t.min_size == null || (e.kind === 'file' && e.bytes >= t.min_size)) && (t.max_size == null || (e.kind === 'file' && e.bytes <= t.max_size))
        && (t.after == null || e.ms >= t.after) && (t.before == null || e.ms <= t.before) });
      const all = button('Show all', () => { p.filter = { name: '' }; p.$('.filter').value = ''; all.remove(); app.render(p); });
      all.className = 'show-all';
      p.$('.filter').after(all);
    }
    app.render(p);
    return `${addr('path', p.path)} shows ${p.rows.length} of ${p.entries.length} items` + (p.filter.name || about ? `; filter: ${filterText(p)}` : '; no filter');
  },

  rename: args => {
    const [p, [path]] = oneFolder([args.address]);
    if (!args.name) throw new Error('Give the new name.');
    app.actions.rename(p, path, args.name);
    return ask(`the Rename dialog is open with ${args.name} for ${path}`);
  },

  new_folder: args => {
    const p = panelFor(args.in);
    app.actions.newFolder(p, args.name || '');
    return ask(`the New folder dialog is open with ${args.name} in ${p.path}`);
  },

  new_file: args => {
    const p = panelFor(args.in), name = String(args.name || ''), text = String(args.text == null ? '' : args.text);
    if (!name) throw new Error('Give the file\'s name.');
    if (p.entries.some(e => e.name.toLowerCase() === name.toLowerCase())) throw new Error(`${name} is already in ${p.path}: change an existing file with suggest_change.`);
    app.openDialog({
      title: 'New file', ok: 'Create', fields: [{ id: 'name', label: 'Name', value: name }],
      text: `In ${p.path}, with ${text ? lineCount(text.split('\n').length) + ` (${text.length} characters) of text from the AI` : 'no text'}.`,
      run: async v => {
        const r = await app.call('new-file', { path: p.path, name: v.name, text, bom: false });
        if (await app.showFiles(p)) app.select(p, [r.path]);
      },
    });
    return ask(`the New file dialog is open with ${name} and ${lineCount(text.split('\n').length)} of text, in ${p.path}`);
  },

  compress: args => {
    const [p, paths] = oneFolder(args.addresses);
    const name = args.name ? (/\.zip$/i.test(args.name) ? args.name : args.name + '.zip') : undefined;
    app.actions.compress(p, paths, name);
    return ask(`the Compress dialog is open for ${paths.length} item${paths.length === 1 ? '' : 's'}${name ? ' into ' + name : ''}`);
  },

  extract: async args => {
    const address = args.address || (args.addresses || [])[0];
    if (!address) throw new Error('Give the archive as address.');
    const a = parse(address);
    if (a.range != null || (args.addresses || []).length > 1) throw new Error('This window shows no archive\'s listing as rows: extract the whole archive, file:...\\a.zip.');
    if (a.kind !== 'file' || !/\.zip$/i.test(a.path)) throw new Error(`${a.text} is not a .zip file.`);
    const [p, [zip]] = oneFolder([address]);
    await app.actions.extract(p, zip);
    return ask(`the Extract dialog is open for ${zip}`);
  },

  open_with: args => {
    const [, [path]] = oneFolder([args.address]);
    if (parse(args.address).kind !== 'file') throw new Error(`${args.address} is not a file.`);
    app.openDialog({
      title: 'Open with its program', ok: 'Open', text: `Open ${app.nameOf(path)} with its own program? The AI asks.`,
      run: () => app.call('launch', { path }),
    });
    return ask(`the dialog to open ${path} with its own program is open`);
  },

  delete: args => {
    const [p, paths] = oneFolder(args.addresses, true);
    app.actions.del(p, paths);
    return ask(`the Delete dialog is open for ${paths.length} item${paths.length === 1 ? '' : 's'}`);
  },

  copy: args => {
    const [p, paths] = oneFolder(args.addresses), to = parse(args.to);
    if (to.kind !== 'path' || to.range != null || to.path.startsWith('::')) throw new Error(`${args.to} is no folder to copy into.`);
    app.actions.copy(p, paths, to.path);
    return ask(`the Copy dialog is open for ${paths.length} item${paths.length === 1 ? '' : 's'} into ${to.path}`);
  },

  move: args => {
    const [p, paths] = oneFolder(args.addresses, true), to = parse(args.to);
    if (to.kind !== 'path' || to.range != null || to.path.startsWith('::')) throw new Error(`${args.to} is no folder to move into.`);
    app.actions.move(p, paths, to.path);
    return ask(`the Move dialog is open for ${paths.length} item${paths.length === 1 ? '' : 's'} into ${to.path}`);
  },

  find_in_open_file: args => {
    const a = parse(args.address), d = openDoc(a.path), found = foundLines(d, a.range, matcher(args));
    if (!found.length) return `Not found in ${addr('file', d.path)}.`;
    const lines = linesOf(d);
    return `Found on ${lineCount(found.length)} of ${addr('file', d.path)}${found.length > 100 ? ', the first 100' : ''}:\n`
      + found.slice(0, 100).map(l => `|${l}  ${lines[l - 1]}`).join('\n');
  },

  replace: args => {
    if (args.with == null) throw new Error('Give `with`, the replacement (may be empty).');
    const a = parse(args.address), d = openDoc(a.path), re = matcher(args), found = foundLines(d, a.range, re);
    if (!found.length) throw new Error(`Not found in ${addr('file', d.path)}: nothing to replace.`);
    if (found.length > 200) throw new Error(`Found on ${found.length} lines; at most 200 in a call - narrow the range.`);
    const lines = linesOf(d), plain = args.regex == null || args.regex === '';
    const c = { from: found[0], to: found[found.length - 1] };
    c.old = lines.slice(c.from - 1, c.to);
    c.lines = c.old.map((l, i) => found.includes(c.from + i) ? l.replace(re, plain ? () => args.with : args.with) : l);
    change(d, c, args.note);
    return `${doneWord()}: ${lineCount(found.length)} in ${addr('file', d.path)}, |${spans(found).join(',')}.`;
  },

  edit_open_file: async args => {
    const list = args.changes ? args.changes : [{ address: args.address, command: args.command, value: args.value }];
    if (!list.length || list.some(c => !c.address || !c.command)) throw new Error('Give address and command, or changes: [{address, command, value}].');
    const d = openDoc(parse(list[0].address).path);
    if (d.suggested.length) throw new Error(`Refused: ${d.suggested.length} suggested change${d.suggested.length === 1 ? '' : 's'} wait in ${d.name}; the user's Enter or Esc first.`);
    const out = [];
    for (const c of list) {
      try { await edit(d, c); out.push(`${c.command} ${c.address}: done`); }
      catch (e) {
        if (!out.length) throw e;
        out.push(`${c.command} ${c.address}: refused - ${e.message}; the rest not run`);
        break;
      }
    }
    return out.join('\n') + `\nIn the open file, not saved: the user's Save writes it. ${d.name} now:\n` + numbered(linesOf(d), d).join('\n');
  },

  find_files: async args => {
    const under = args.under ? parse(args.under).path : app.here.path;
    const [t] = filterOf(args), f = { under, deep: args.deep !== false, duplicates: !!args.duplicates };
    if (!under || under.startsWith('::')) throw new Error('Give under, a folder: path:C:\\folder.');
    if (args.name) f.name = args.name;
    Object.assign(f, t);
    if (args.content) f.content = args.content;
    if (args.regex) f.regex = args.regex;
    const r = await app.call('find', f);
    const tail = (r.cancelled ? '; stopped by the user' : r.stopped ? '; stopped after 10 seconds, so not everything was searched' : '') + (r.cloud ? `; ${r.cloud} cloud-only files not read` : '');
    if (r.groups) return `${r.total} files exist more than once, in ${r.groups.length} group${r.groups.length === 1 ? '' : 's'}${tail}:\n` + r.groups.map(g =>
      `${g.copies.length} copies of ${app.fmtSize(g.bytes)}:\n` + g.copies.map(c => '  ' + addr('file', c.path)).join('\n')).join('\n');
    const shown = r.results.slice(0, 200);
    const lines = args.content || args.regex ? await findLines(shown, args.regex ? new RegExp(args.regex, 'i') : matcher({ text: args.content })) : shown.map(entryAddr);
    return `${r.total} found under ${addr('path', under)}${r.total > shown.length ? `, the first ${shown.length} here` : ''}${tail}:\n` + lines.join('\n');
  },

  compare: async args => {
    if (args.left || args.right || (docOf(app.left) && docOf(app.right))) return compareFiles(args);
    if (app.left.mode !== 'files' || app.right.mode !== 'files') throw new Error('Compare takes two folders shown as lists, or two open files.');
    const r = await app.call('compare', { left: app.left.path, right: app.right.path, deep: !!args.deep, content: !!args.content });
    const part = (title, names) => `${title}: ${names.length}` + names.map(n => '\n  ' + n).join('');
    return [`Compared ${addr('path', app.left.path)} (left) with ${addr('path', app.right.path)} (right), names relative to each:`,
      part('only left', r.onlyLeft), part('only right', r.onlyRight), part('in both but different', r.differ),
      `the same: ${r.same}` + (r.stopped ? '; stopped after 10 seconds, so not everything was compared' : '')].join('\n');
  },

  open_in_panel: async args => {
    const a = parse(args.address), here = app.here, held = d => d && d.dirty();
    if (a.kind === 'file') {
      const open = panels().map(docOf).find(d => d && same(d.path, a.path));
      const d = open || await app.view.open(held(docOf(here)) ? (held(docOf(app.there)) ? refuse() : app.there) : here, a.path);
      if (a.range) app.view.goTo(d, pieces(d, a.range)[0].a);
      return `${addr('file', d.path)} is open in View mode in ${d.panel.name}${open ? ' (it was already)' : ''}.`;
    }
    if (a.range != null) throw new Error(`${a.text}: to point at rows, mark them.`);
    const p = held(docOf(here)) ? (held(docOf(app.there)) ? refuse() : app.there) : here;
    if (!(await app.showFiles(p, a.path))) throw new Error(p.$('.status').textContent);
    return `${addr('path', p.path)} is shown as a list in ${p.name}.`;
  },
};

function refuse() { throw new Error('Both panels show files with unsaved changes: the user saves or closes one first.'); }

})();
