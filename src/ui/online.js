// online.js: the Online panel - this PC's account, its PCs, the recovery code, and sharing files.
'use strict';
(() => {
const el = document.getElementById('online');
el.innerHTML = `
  <div class="bar"><b class="state">Online</b> <button class="refresh">Refresh</button></div>
  <div class="said"></div>
  <div class="code" hidden>Recovery code: <b></b> <button class="save">Save code to a folder</button>
    <div class="dim">It adds a PC to the account; keep it somewhere safe.</div></div>
  <div class="join" hidden>
    <h3>Connect</h3>
    <div class="bar"><input class="user" placeholder="User name" spellcheck="false"> <button class="connect">Connect</button></div>
    <h3>Add this PC to an account</h3>
    <div class="bar"><input class="add-user" placeholder="User name" spellcheck="false">
      <input class="add-code" placeholder="Recovery code" spellcheck="false"> <button class="add">Add this PC</button></div>
  </div>
  <div class="acct" hidden>
    <h3>PCs</h3><div class="pcs"></div>
    <div class="bar"><button class="new-code">New code</button></div>
    <h3>Share</h3>
    <div class="bar"><button class="share">Share the selected files</button></div>
    <div class="sharing"></div>
    <h3>Shares</h3><div class="shares"></div>
  </div>`;
const $ = s => el.querySelector(s);
const WHY = { bad_code: 'wrong user name or recovery code', not_connected: 'this PC is not connected', too_big: 'more than 100 MB' };
const when = ms => new Date(ms).toLocaleString();

function said(text, isError) {
  $('.said').textContent = text;
  $('.said').className = 'said' + (isError ? ' error' : '');
}

// The answer, or null once its error or the server's refusal is shown.
async function ask(op, args) {
  try {
    const r = await app.call(op, args);
    if (!r.error) return r;
    said(r.error === 'offline' ? 'Offline: the server does not answer.'
      : 'The server refused: ' + (WHY[r.error] || r.error) + (r.detail ? ' (' + r.detail + ')' : '') + (r.account ? '; account ' + r.account : ''), true);
  } catch (e) { said(e.message, true); }
  return null;
}

function connected(on, username) {
  $('.state').textContent = on ? 'Connected as ' + username : 'Not connected';
  $('.acct').hidden = !on;
  $('.join').hidden = on;
}

let user = '';
async function refresh() {
  const s = await ask('online-state');
  if (!s) return;
  user = s.username;
  connected(s.connected, user);
  // Shares only once the account is still there: a removal elsewhere has dropped this PC's key.
  if (s.connected && await account()) shares();
}

function showCode(code) {
  $('.code').hidden = false;
  $('.code b').textContent = code;
}

$('.save').onclick = () => app.openDialog({
  title: 'Save the recovery code', ok: 'Save', text: 'A text file named after the user name, in this folder:',
  fields: [{ id: 'folder', label: 'Folder', value: app.here.path.startsWith('::') ? app.home : app.here.path }],
  run: async v => {
    const r = await app.call('online-save-code', { folder: v.folder, username: user, code: $('.code b').textContent });
    said('Saved to ' + r.path);
  },
});

// True while this PC is in the account.
async function account() {
  const a = await ask('online-account');
  if (!a) return false;
  if (!a.connected) {
    connected(false);
    if (a.removed) said('This PC was removed from the account ' + a.username + '.', true);
    return false;
  }
  user = a.username;
  connected(true, user);
  const list = $('.pcs');
  list.textContent = '';
  for (const pc of a.pcs) {
    const row = list.appendChild(document.createElement('div')), b = document.createElement('button');
    row.append(`${pc.pc_name} (${pc.key_id.slice(0, 8)}), added ${when(pc.added_ts)} `);
    if (a.added.includes(pc.pc_name)) row.append(Object.assign(document.createElement('b'), { textContent: 'new ' }));
    b.textContent = 'Remove';
    b.onclick = () => app.openDialog({
      title: 'Remove a PC', text: `Take ${pc.pc_name} (${pc.key_id.slice(0, 8)}) off the account? If it is this PC, it leaves the account.`,
      ok: 'Remove',
      run: async () => {
        const r = await ask('online-remove-pc', { keyId: pc.key_id });
        if (!r) return;
        said(r.self ? 'This PC has left the account.' : pc.pc_name + ' removed.');
        r.self ? refresh() : account();
      },
    });
    row.append(b);
  }
  return true;
}

function joined(r) {
  user = r.username;
  said('This PC is in the account ' + r.username + '.');
  if (r.recovery_code) showCode(r.recovery_code);
  refresh();
}

$('.connect').onclick = async () => {
  const r = await ask('online-connect', { username: $('.user').value });
  if (r && r.exists) {
    said('That user name is taken. If it is yours, add this PC to it with its recovery code.', true);
    $('.add-user').value = $('.user').value;
  } else if (r) joined(r);
};

// A full account asks which PC makes room.
$('.add').onclick = async () => {
  const args = { username: $('.add-user').value, code: $('.add-code').value };
  const r = await ask('online-add-pc', args);
  if (r && r.full) app.openDialog({
    title: 'The account is full', text: 'Choose a PC to take off the account, to make room for this one.', ok: 'Remove it and add this PC',
    fields: [{ id: 'remove', label: 'PC', type: 'select', value: r.pcs[0].key_id, options: r.pcs.map(pc => [pc.key_id, `${pc.pc_name} (${pc.key_id.slice(0, 8)}), added ${when(pc.added_ts)}`]) }],
    run: async v => {
      const again = await ask('online-add-pc', { ...args, remove: v.remove });
      if (again && again.joined) joined(again);
    },
  });
  else if (r) joined(r);
};

$('.new-code').onclick = () => app.openDialog({
  title: 'New recovery code', text: 'A new code replaces the old one, which then adds no more PCs.', ok: 'New code',
  run: async () => {
    const r = await ask('online-new-code');
    if (r) { showCode(r.recovery_code); said('A new recovery code is made.'); }
  },
});

// Sharing: each share has its own tag, so its progress pushes find its row.
const sharing = new Map();
let tags = 0;
app.on('share', m => {
  const row = sharing.get(m.tag);
  if (row) { row.querySelector('progress').value = m.percent; row.querySelector('span').textContent = ` ${m.percent}%`; }
});

$('.share').onclick = () => {
  const p = app.here, paths = [...p.selection];
  if (!paths.length) return said('Select the files to share in the ' + p.name + ' panel first.', true);
  const file = paths.length === 1 && p.entries.find(e => e.path === paths[0] && e.kind === 'file');
  app.openDialog({
    title: 'Share', text: paths.length === 1 ? paths[0] : paths.length + ' items from ' + p.path, ok: 'Share',
    fields: [
      { id: 'name', label: 'Name', value: file ? file.name : app.nameOf(paths.length === 1 ? paths[0] : p.path) + '.zip' },
      ...(file ? [{ id: 'pack', type: 'checkbox', label: 'Zip it' }] : []),
      { id: 'password', type: 'password', label: 'Password (zips it; none: not locked)' },
      { id: 'aes', type: 'checkbox', label: 'AES-256 (else ZipCrypto)', value: true },
      { id: 'downloads', label: 'Downloads', value: 100 },
      { id: 'days', label: 'Days', value: 7 },
      { id: 'message', label: 'Message' },
      { id: 'qr', type: 'checkbox', label: 'QR code', value: true },
    ],
    run: v => {
      const downloads = +v.downloads, days = +v.days;
      if (!(downloads >= 1 && days >= 1 && Number.isInteger(downloads) && Number.isInteger(days)))
        throw new Error('Downloads and days are whole numbers from 1.');
      const pack = !file || v.pack || !!v.password;
      share({
        tag: 'share' + ++tags, name: pack && !/\.zip$/i.test(v.name) ? v.name + '.zip' : v.name, paths, pack,
        ...(v.password ? { password: v.password, aes: v.aes } : {}), downloads, days, message: v.message, qr: v.qr,
      });
    },
  });
};

async function share(args) {
  const row = $('.sharing').appendChild(document.createElement('div'));
  row.append(args.name + ' ', document.createElement('progress'), document.createElement('span'));
  row.querySelector('progress').max = 100;
  sharing.set(args.tag, row);
  const r = await ask('online-share', args);
  sharing.delete(args.tag);
  row.textContent = '';
  if (!r) return row.remove();
  said('Shared ' + args.name + '.');
  row.append(args.name + ': ', link(r.link));
  if (r.qr) row.append(Object.assign(document.createElement('div'), { innerHTML: r.qr }));
  shares();
}

// A link to read and copy: inside the window it is not followed.
function link(href) {
  const span = document.createElement('span'), input = span.appendChild(document.createElement('input')), b = span.appendChild(document.createElement('button'));
  input.readOnly = true;
  input.value = href;
  b.textContent = 'Copy';
  b.onclick = () => app.call('clip', { text: href }).then(() => said('Link copied.'), e => said(e.message, true));
  return span;
}

async function shares() {
  const r = await ask('online-shares');
  if (!r) return;
  const list = $('.shares');
  list.textContent = r.shares.length ? '' : 'None.';
  for (const s of r.shares) {
    const row = list.appendChild(document.createElement('div')), b = document.createElement('button');
    row.className = 'share';
    row.append(`${s.name}, ${app.fmtSize(s.size)}, ${s.downloads} downloads left, until ${when(s.expires_ts)}`
      + (s.locked ? (s.zipcrypto ? ', locked (ZipCrypto)' : ', locked (AES)') : '') + (s.message ? ': ' + s.message : '') + ' ');
    b.textContent = 'Remove';
    b.onclick = async () => { if (await ask('online-share-remove', { id: String(s.id) })) { said(s.name + ' no longer shared.'); shares(); } };
    row.append(b);
    if (s.link) row.append(document.createElement('br'), link(s.link));
  }
}

$('.refresh').onclick = refresh;
document.querySelector('#tabs [data-tab="online"]').addEventListener('click', refresh);
})();
