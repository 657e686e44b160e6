// Stands in for the account server (https://accounts.example) that src/Online.cs talks to: desktop
// accounts whose PCs each hold a P-256 key, a recovery code to add a PC, and file shares up to
// 100 MiB. Plain HTTP on 127.0.0.1, state in memory. Every request but the upload is signed:
// X-Ctx-Key (hex SHA-256 of the SPKI), X-Ctx-Ts (ms, rising per key), X-Ctx-Sig (base64url DER
// ECDSA over "ctxkey-desktop-v1\0" + METHOD\nPATH\nTS\nhex(sha256(body))).
// Usage: node account-server.js [port]   (0 or none = a free port; prints "listening on <url>")
'use strict';
const http = require('http');
const crypto = require('crypto');

const MAX_PCS = 3;
const MAX_SHARE = 100 * 1024 * 1024;
const DOMAIN = Buffer.from('ctxkey-desktop-v1\0', 'ascii');

const accounts = new Map(); // lowercased username -> {username, uid, code (sha256 hex), pcs: Map key_id -> pc}
const keys = new Map();     // key_id -> {account, spki}
const lastTs = new Map();   // key_id -> the last timestamp it signed
const tokens = new Map();   // upload token -> what share/begin announced
const shares = new Map();   // id -> share
let nextId = 1;
let base = '';

const sha256 = b => crypto.createHash('sha256').update(b).digest('hex');
const now = () => Date.now();

function reply(res, status, obj) {
  const b = Buffer.from(JSON.stringify(obj));
  res.writeHead(status, { 'Content-Type': 'application/json', 'Content-Length': b.length });
  res.end(b);
}

function newCode(account) {
  const abc = 'ABCDEFGHJKLMNPQRSTUVWXYZ23456789';
  let code = '';
  for (let i = 0; i < 20; i++) code += (i && i % 5 === 0 ? '-' : '') + abc[crypto.randomInt(abc.length)];
  account.code = sha256(code);
  return code;
}

const codeOk = (account, code) => typeof code === 'string'
  && crypto.timingSafeEqual(Buffer.from(account.code, 'hex'), Buffer.from(sha256(code), 'hex'));

function addPc(account, keyId, spki, pcName) {
  account.pcs.set(keyId, { key_id: keyId, pc_name: pcName, added_ts: now() });
  keys.set(keyId, { account, spki });
}

function removePc(account, keyId) {
  account.pcs.delete(keyId);
  keys.delete(keyId);
}

const pcList = account => [...account.pcs.values()];
const alive = s => s.expires_ts > now() && s.downloads > 0;
const isText = v => typeof v === 'string';
const isCount = v => Number.isSafeInteger(v) && v > 0;

// The signed routes. `joins`: the key is new and comes in the body as public_key.
const routes = {
  'GET /api/desktop/account': ({ account }) =>
    [200, { username: account.username, uid: account.uid, pcs: pcList(account) }],

  'POST /api/desktop/connect': {
    joins: true,
    run: ({ ask, keyId, spki }) => {
      if (!isText(ask.username) || !ask.username.trim() || ask.username.length > 64 || !isText(ask.pc_name))
        return [400, { error: 'bad_request' }];
      if (accounts.has(ask.username.toLowerCase())) return [409, { error: 'username_exists' }];
      const account = { username: ask.username, uid: 'u' + crypto.randomBytes(8).toString('hex'), pcs: new Map() };
      const code = newCode(account);
      accounts.set(ask.username.toLowerCase(), account);
      addPc(account, keyId, spki, ask.pc_name);
      return [201, { username: account.username, uid: account.uid, key_id: keyId, recovery_code: code }];
    },
  },

  'POST /api/desktop/add-pc': {
    joins: true,
    run: ({ ask, keyId, spki }) => {
      if (!isText(ask.username) || !isText(ask.pc_name) || (ask.remove !== undefined && !isText(ask.remove)))
        return [400, { error: 'bad_request' }];
      const account = accounts.get(ask.username.toLowerCase());
      if (!account || !codeOk(account, ask.recovery_code)) return [403, { error: 'bad_code' }];
      if (ask.remove !== undefined) {
        if (!account.pcs.has(ask.remove)) return [404, { error: 'unknown_pc' }];
        removePc(account, ask.remove);
      }
      if (account.pcs.size >= MAX_PCS) return [409, { error: 'full', pcs: pcList(account) }];
      addPc(account, keyId, spki, ask.pc_name);
      return [201, { username: account.username, uid: account.uid, key_id: keyId }];
    },
  },

  'POST /api/desktop/remove-pc': ({ ask, account }) => {
    if (!isText(ask.key_id) || !account.pcs.has(ask.key_id)) return [404, { error: 'unknown_pc' }];
    removePc(account, ask.key_id);
    return [200, { removed: true }];
  },

  'POST /api/desktop/recovery-code': ({ account }) => [200, { recovery_code: newCode(account) }],

  'POST /api/desktop/share/begin': ({ ask, account }) => {
    if (!Number.isSafeInteger(ask.size) || ask.size < 0 || !isText(ask.name) || !isCount(ask.downloads)
      || !isCount(ask.days) || !isText(ask.message) || typeof ask.locked !== 'boolean' || typeof ask.zipcrypto !== 'boolean')
      return [400, { error: 'bad_request' }];
    if (ask.size > MAX_SHARE) return [413, { error: 'too_big' }];
    const token = crypto.randomBytes(24).toString('base64url');
    tokens.set(token, { account, size: ask.size, name: ask.name, downloads: ask.downloads, days: ask.days,
      message: ask.message, locked: ask.locked, zipcrypto: ask.zipcrypto });
    return [201, { token }];
  },

  'GET /api/desktop/share/list': ({ account }) => [200, {
    shares: [...shares.values()].filter(s => s.account === account && alive(s)).map(s => ({
      id: s.id, name: s.name, size: s.size, downloads: s.downloads, expires_ts: s.expires_ts,
      created_ts: s.created_ts, message: s.message, locked: s.locked, zipcrypto: s.zipcrypto,
    })),
  }],

  'POST /api/desktop/share/remove': ({ ask, account }) => {
    if (!Number.isSafeInteger(ask.id)) return [400, { error: 'bad_request' }];
    const s = shares.get(ask.id);
    if (!s || s.account !== account) return [404, { error: 'unknown_share' }];
    shares.delete(ask.id);
    return [200, { removed: true }];
  },
};

function readBody(req, limit) {
  return new Promise((resolve, reject) => {
    const parts = [];
    let n = 0;
    req.on('data', c => { n += c.length; if (n <= limit) parts.push(c); });
    req.on('end', () => resolve(n <= limit ? Buffer.concat(parts) : null));
    req.on('error', reject);
  });
}

async function signed(req, res, path, route) {
  const body = await readBody(req, 64 * 1024);
  if (body === null) return reply(res, 413, { error: 'too_large' });
  let ask = {};
  if (req.method === 'POST') {
    try { ask = JSON.parse(body.toString('utf8')); } catch (e) { ask = null; }
    if (!ask || typeof ask !== 'object' || Array.isArray(ask)) return reply(res, 400, { error: 'bad_json' });
  }

  const keyId = String(req.headers['x-ctx-key'] || '');
  const ts = String(req.headers['x-ctx-ts'] || '');
  const sig = String(req.headers['x-ctx-sig'] || '');
  if (!/^[0-9a-f]{64}$/.test(keyId) || !/^[0-9]{1,15}$/.test(ts) || !sig) return reply(res, 401, { error: 'unsigned' });

  let spki, account = null;
  if (route.joins) {
    spki = Buffer.from(isText(ask.public_key) ? ask.public_key : '', 'base64url');
    if (sha256(spki) !== keyId) return reply(res, 401, { error: 'key_mismatch' });
  } else {
    const known = keys.get(keyId);
    if (!known) return reply(res, 401, { error: 'unknown_key' });
    ({ spki, account } = known);
  }

  let key;
  try { key = crypto.createPublicKey({ key: spki, format: 'der', type: 'spki' }); } catch (e) { key = null; }
  if (!key || key.asymmetricKeyType !== 'ec' || key.asymmetricKeyDetails.namedCurve !== 'prime256v1')
    return reply(res, 400, { error: 'bad_key' });
  const message = Buffer.concat([DOMAIN, Buffer.from(`${req.method}\n${path}\n${ts}\n${sha256(body)}`, 'utf8')]);
  if (!crypto.verify('sha256', message, { key, dsaEncoding: 'der' }, Buffer.from(sig, 'base64url')))
    return reply(res, 401, { error: 'bad_signature' });
  // Checked after the signature, so only the key's holder moves its timestamp on.
  if (Number(ts) <= (lastTs.get(keyId) || 0)) return reply(res, 401, { error: 'replayed' });
  lastTs.set(keyId, Number(ts));
  // A key belongs to one account, once.
  if (route.joins && keys.has(keyId)) return reply(res, 409, { error: 'key_exists' });

  const [status, answer] = (route.run || route)({ ask, keyId, spki, account });
  reply(res, status, answer);
}

// The upload is not signed: its token, from share/begin, is good for one upload of the announced size.
function upload(req, res) {
  const token = String(req.headers['x-share-token'] || '');
  const t = tokens.get(token);
  tokens.delete(token);
  const refuse = (status, error) => { res.setHeader('Connection', 'close'); reply(res, status, { error }); req.resume(); };
  if (!t) return refuse(401, 'bad_token');
  const length = req.headers['content-length'];
  if (length !== undefined && Number(length) !== t.size) return refuse(400, 'wrong_size');

  const parts = [];
  let n = 0;
  req.on('data', c => {
    n += c.length;
    if (n <= t.size) parts.push(c);
    else if (!res.headersSent) { refuse(400, 'wrong_size'); req.destroy(); }
  });
  req.on('end', () => {
    if (res.headersSent) return;
    if (n !== t.size) return refuse(400, 'wrong_size');
    const id = nextId++;
    const slug = crypto.randomBytes(16).toString('base64url');
    const s = Object.assign({}, t, { id, slug, data: Buffer.concat(parts), created_ts: now(),
      expires_ts: now() + t.days * 86400000 });
    shares.set(id, s);
    reply(res, 201, { id, link: `${base}/s/${slug}`, expires_ts: s.expires_ts });
  });
}

// The link itself: the file, while the share lasts and has downloads left.
function download(res, slug) {
  const s = [...shares.values()].find(x => x.slug === slug);
  if (!s || !alive(s)) return reply(res, 404, { error: 'gone' });
  s.downloads--;
  res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': s.data.length,
    'Content-Disposition': `attachment; filename*=UTF-8''${encodeURIComponent(s.name || 'share')}` });
  res.end(s.data);
}

const server = http.createServer((req, res) => {
  const path = req.url.split('?')[0];
  const route = routes[`${req.method} ${path}`];
  const done = route ? signed(req, res, path, route)
    : req.method === 'POST' && path === '/api/desktop/share/upload' ? upload(req, res)
    : req.method === 'GET' && path.startsWith('/s/') ? download(res, path.slice(3))
    : reply(res, 404, { error: 'not_found' });
  Promise.resolve(done).catch(e => { if (!res.headersSent) reply(res, 500, { error: 'server_error' }); });
});
server.listen(Number(process.argv[2] || 0), '127.0.0.1', () => {
  base = `http://127.0.0.1:${server.address().port}`;
  console.log(`listening on ${base}`);
});
