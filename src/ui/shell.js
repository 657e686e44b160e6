// shell.js: the Shell panel (a PowerShell fed one command at a time) and the Tools list.
'use strict';
(() => {
const el = document.getElementById('shell');
el.innerHTML = `
  <div class="bar">
    <label>Folder <input class="folder" spellcheck="false" title="Where the next command runs"></label>
    <label title="Taken when the shell starts: the first command, or the next one after Stop"><input type="checkbox" class="seven"> PowerShell 7</label>
    <label title="Taken when the shell starts: the first command, or the next one after Stop"><input type="checkbox" class="profile"> Profile</label>
  </div>
  <pre class="out"></pre>
  <textarea class="cmd" rows="3" spellcheck="false" placeholder="A command; Enter runs it, Shift+Enter a new line"></textarea>
  <div class="bar">
    <button class="run">Run</button> <button class="stop" disabled>Stop</button> <button class="clear">Clear</button>
  </div>
  <h3>Tools <button class="reload">Reload</button></h3>
  <div class="where"></div>
  <div class="tools"></div>`;
const $ = s => el.querySelector(s);
const folder = $('.folder'), out = $('.out'), cmd = $('.cmd'), stop = $('.stop');
const running = new Set();

function write(text, cls) {
  const line = out.appendChild(document.createElement('div'));
  line.textContent = text;
  if (cls) line.className = cls;
  out.scrollTop = out.scrollHeight;
}

// The folder follows the `here` panel as it moves, and the shell after a `cd`.
let seen = '';
app.on('panel', p => {
  if (p !== app.here || p.path === seen) return;
  seen = p.path;
  if (p.path && !p.path.startsWith('::') && !/^\\\\[^\\]+\\?$/.test(p.path)) folder.value = p.path;
});

app.on('start', s => {
  $('.seven').disabled = !s.seven;
  $('.seven').checked = !!s.seven;
  if (!s.seven) $('.seven').parentNode.title = 'PowerShell 7 is not installed';
});

async function run() {
  const text = cmd.value;
  if (!text.trim()) return;
  write(folder.value + '> ' + text, 'dim');
  cmd.value = '';
  try {
    const r = await app.call('shell', { text, folder: folder.value.trim() || undefined, seven: $('.seven').checked, profile: $('.profile').checked });
    if (r.block) running.add(r.block);
    stop.disabled = !running.size;
  } catch (e) { write(e.message, 'error'); }
}

app.on('shell', m => {
  if (m.kind === 'out' || m.kind === 'err') write(m.text, m.kind === 'err' ? 'error' : '');
  else if (m.kind === 'done') {
    running.delete(m.block);
    write('exit code ' + m.code, 'dim');
    folder.value = m.folder;
  } else if (m.kind === 'blocked') write('Scripts are blocked here by the execution policy (' + m.policy + ').', 'error');
  else if (m.kind === 'error') { running.clear(); write(m.text, 'error'); }
  stop.disabled = !running.size;
});

$('.run').onclick = run;
cmd.onkeydown = e => { if (e.key === 'Enter' && !e.shiftKey) { e.preventDefault(); run(); } };
// Stop ends the shell; the next command starts a new one in the folder shown.
stop.onclick = async () => {
  await app.call('shell-stop').catch(e => write(e.message, 'error'));
  running.clear();
  stop.disabled = true;
  write('stopped', 'error');
};
$('.clear').onclick = () => { out.textContent = ''; };

// A parameter's default as PowerShell reads it after its name; a switch as -Name:$false.
const arg = q => q.switch ? `-${q.name}:${q.value || '$false'}`
  : `-${q.name} ` + (!q.value ? "''" : /^(['"].*['"]|\S+)$/.test(q.value) ? q.value : `(${q.value})`);

async function tools() {
  const list = $('.tools');
  list.textContent = 'Reading the tools...';
  list.className = 'tools';
  try {
    const r = await app.call('tools');
    $('.where').textContent = r.folder;
    list.textContent = r.tools.length ? '' : 'No tools yet: put a .ps1 in this folder.';
    for (const t of r.tools) {
      const row = list.appendChild(document.createElement('div')), b = row.appendChild(document.createElement('button'));
      row.className = 'tool';
      b.textContent = t.name;
      b.title = 'Put its command line in the box';
      row.append(' ' + t.about, Object.assign(document.createElement('div'), {
        className: 'dim', textContent: t.params.map(q => q.switch ? `[-${q.name}]` : `-${q.name} ${q.value || '<value>'}`).join(' '),
      }));
      b.onclick = () => {
        cmd.value = `& '${t.path.replace(/'/g, "''")}' ` + t.params.map(arg).join(' ');
        cmd.focus();
        const blank = cmd.value.indexOf(" ''", t.path.length + 4);
        if (blank > 0) cmd.setSelectionRange(blank + 2, blank + 2);
      };
    }
  } catch (e) { list.textContent = e.message; list.className = 'tools error'; }
}
$('.reload').onclick = tools;
app.on('start', tools);
})();
