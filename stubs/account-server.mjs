// A stand-in for the CalviRio account and update service, for local runs and tests. It is NOT the
// real service: no rate limits, no mail or SMS, no TLS, and it only listens on 127.0.0.1.
//
//   node stubs/account-server.mjs [--port N] [--data FILE] [--updates DIR]
//
// Defaults: port 8787, data ./account-data.json, updates ./updates. `--port 0` picks a free port.
// The first stdout line is `listening http://127.0.0.1:PORT/`; verification codes follow as
// `code for LOGIN: CODE`. Point the program at it with CALVIRIO_ACCOUNT_ORIGIN=http://127.0.0.1:PORT/
//
// Data file (read at start, missing = empty; rewritten atomically after every change):
//   { "accounts": [{ id, email | phone, passwordHash, salt }],
//     "sessions": [{ token, accountId, ticket, hostId | null, revoked }],
//     "hosts":    [{ id, key, accountId, name, hostToken, controller?: { id, intentId } }],
//     "phones":   [{ id, accountId, name }],
//     "links":    [{ link, accountId, used }],
//     "codes":    [{ login, code, expires }] }
// To add a phone or a sign-in link, stop the server, edit the file, start it again. A link with an
// accountId signs in as that account (claim-device, login); one without it can be used by register.
// An account added by hand with an empty passwordHash has no password until reset-password sets one.
//
// Updates: GET /calvirio/updates/windows/x64/latest.json serves <updates>/latest.json (204 when
// absent), and .../x64/manual/latest.json serves <updates>/manual/latest.json. A manifest looks like
//   { "code": 12, "name": "1.2.0", "fileName": "CalviRio-1.2.0-x64.exe", "size": <bytes>,
//     "sha256": "<hex>", "minimumCode": 10 }
// and the installer itself is served from the same folder: .../x64/<fileName>, .../x64/manual/<fileName>.
// GET .../x64/manual/download is a small HTML page linking to the manual channel's installer.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';

const quit = (message) => { console.error(message); process.exit(1); };
const options = { port: '8787', data: 'account-data.json', updates: 'updates' };
const argv = process.argv.slice(2);
for (let i = 0; i < argv.length; i += 2) {
  const name = argv[i].replace(/^--/, '');
  if (!argv[i].startsWith('--') || !(name in options) || argv[i + 1] === undefined) {
    quit('usage: node stubs/account-server.mjs [--port N] [--data FILE] [--updates DIR]');
  }
  options[name] = argv[i + 1];
}
const port = Number(options.port);
if (!/^\d{1,5}$/.test(options.port) || port > 65535) quit(`invalid port: ${options.port}`);
const dataFile = path.resolve(options.data);
const updatesDir = path.resolve(options.updates);

// ---- state --------------------------------------------------------------------------------------

let data = {};
try {
  data = JSON.parse(fs.readFileSync(dataFile, 'utf8'));
} catch (error) {
  if (error.code !== 'ENOENT') quit(`cannot read ${dataFile}: ${error.message}`);
}
if (!data || typeof data !== 'object' || Array.isArray(data)) quit(`${dataFile} is not a JSON object`);
for (const kind of ['accounts', 'sessions', 'hosts', 'phones', 'links', 'codes']) {
  if (!Array.isArray(data[kind])) data[kind] = [];
}

function save() {
  fs.mkdirSync(path.dirname(dataFile), { recursive: true });
  const temporary = `${dataFile}.${process.pid}.tmp`;
  fs.writeFileSync(temporary, JSON.stringify(data, null, 2) + '\n');
  fs.renameSync(temporary, dataFile);
}

const random = () => crypto.randomBytes(32).toString('base64url');
const text = (value) => (typeof value === 'string' ? value : '');
const length = (value) => [...value].length;

class Failure extends Error {
  constructor(status, body) { super(body.message ?? body.error); Object.assign(this, { status, body }); }
}
const fail = (status, message) => { throw new Failure(status, { message }); };
const invalidCode = () => { throw new Failure(400, { error: 'invalid_code' }); };

function normalizeLogin(value) {
  const login = text(value).trim();
  if (login.includes('@')) return { field: 'email', value: login.toLowerCase() };
  if (/^\+?\d{1,20}$/.test(login)) return { field: 'phone', value: login };
  fail(400, '请输入有效的邮箱或手机号。');
}
const findAccount = (login) => data.accounts.find((account) => account[login.field] === login.value);

const hash = (password, salt) => crypto.scryptSync(password, salt, 64).toString('hex');
function setPassword(account, password) {
  if (length(password) < 8) fail(400, '密码至少需要 8 个字符。');
  const salt = crypto.randomBytes(16).toString('hex');
  Object.assign(account, { passwordHash: hash(password, salt), salt });
}
function passwordMatches(account, password) {
  if (!account.passwordHash || !account.salt) return false;
  const expected = Buffer.from(account.passwordHash, 'hex');
  const actual = Buffer.from(hash(password, account.salt), 'hex');
  return expected.length === actual.length && crypto.timingSafeEqual(expected, actual);
}

function view(account) {
  const login = account.email !== undefined ? { email: account.email } : { phone: account.phone };
  return { id: account.id, ...login, hasPassword: Boolean(account.passwordHash && account.salt) };
}

function signIn(account) {
  const session = { token: random(), accountId: account.id, ticket: random(), hostId: null, revoked: false };
  data.sessions.push(session);
  return { account: view(account), token: session.token, deviceClaim: session.ticket };
}

// A non-empty link must be unused and belong to the account (on register: to no account yet);
// it is then marked used and given to the account. An empty link is ignored.
function useLink(value, account, register) {
  if (!text(value)) return;
  const row = data.links.find((item) => item.link === value && !item.used &&
    (register ? !item.accountId : item.accountId === account.id));
  if (!row) fail(400, '链接无效或已使用。');
  Object.assign(row, { accountId: account.id, used: true });
}

function removeHost(host) {
  data.hosts = data.hosts.filter((item) => item !== host);
  for (const session of data.sessions) if (session.hostId === host.id) session.revoked = true;
}

function boundHost(session) {
  return data.hosts.find((host) => host.id === session.hostId && host.accountId === session.accountId);
}
function requireBoundHost(session, body) {
  const host = session.hostId ? boundHost(session) : undefined;
  if (!host || host.id !== text(body.id) || host.key !== text(body.key)) fail(403, '设备身份不匹配。');
  return host;
}

// ---- account routes -----------------------------------------------------------------------------
// Each handler gets (body, session, account). Every route not in `open` needs a live bearer token.

const routes = {
  'POST register': ({ login: raw, password, link }) => {
    const login = normalizeLogin(raw);
    if (findAccount(login)) fail(409, '该账号已注册。');
    const account = { id: crypto.randomUUID(), [login.field]: login.value };
    setPassword(account, text(password));
    useLink(link, account, true);
    data.accounts.push(account);
    return signIn(account);
  },
  'POST login': ({ login: raw, password, link }) => {
    const account = findAccount(normalizeLogin(raw));
    if (!account || !passwordMatches(account, text(password))) fail(403, '账号或密码不正确。');
    useLink(link, account, false);
    return signIn(account);
  },
  'POST codes': ({ login: raw }) => {
    const login = normalizeLogin(raw).value;
    const now = Date.now();
    data.codes = data.codes.filter((item) => item.login !== login && new Date(item.expires) > now);
    const code = String(crypto.randomInt(0, 1000000)).padStart(6, '0');
    data.codes.push({ login, code, expires: new Date(now + 10 * 60 * 1000).toISOString() });
    console.log(`code for ${login}: ${code}`);
    return { ok: true };
  },
  'POST reset-password': ({ login: raw, code, password }) => {
    const login = normalizeLogin(raw);
    const row = data.codes.find((item) => item.login === login.value && item.code === text(code) &&
      new Date(item.expires) > Date.now());
    const account = findAccount(login);
    if (!row || !account) invalidCode();
    setPassword(account, text(password)); // a too-short password fails before the code is used
    data.codes = data.codes.filter((item) => item !== row);
    return signIn(account);
  },
  'POST claim-device': ({ link }) => {
    const row = data.links.find((item) => text(link) && item.link === link && !item.used && item.accountId);
    const account = row && data.accounts.find((item) => item.id === row.accountId);
    if (!account) fail(400, '链接无效或已使用。');
    row.used = true;
    return signIn(account);
  },
  'POST password': ({ password, newPassword }, session, account) => {
    if (!passwordMatches(account, text(password))) fail(403, '当前密码不正确。');
    setPassword(account, text(newPassword));
    return { ok: true };
  },
  'GET me': (body, session, account) => ({ account: view(account) }),
  'POST device/claim': ({ hostId, key, ticket }, session, account) => {
    if (text(ticket) !== session.ticket) fail(403, '设备登记凭据无效。');
    let host = session.hostId ? boundHost(session) : undefined;
    host ??= data.hosts.find((item) => item.accountId === account.id && item.id === text(hostId) &&
      item.key === text(key));
    if (!host) {
      host = { id: crypto.randomUUID(), key: random(), accountId: account.id, name: '电脑' };
      data.hosts.push(Object.assign(host, { hostToken: random() }));
    }
    session.hostId = host.id;
    return { device: { id: host.id, key: host.key } };
  },
  'POST device/host': (body, session) => {
    const host = requireBoundHost(session, body);
    if (body.role !== 'host') fail(400, '设备角色不正确。');
    const name = text(body.name).trim();
    if (name) host.name = [...name].slice(0, 64).join('');
    return { hostToken: host.hostToken };
  },
  'POST device/logout': ({ id, key }, session, account) => {
    // The device proves itself with its id and key. One that is already gone counts as unbound,
    // so a logout retried after a lost answer, or from a fresh sign-in, completes.
    const host = data.hosts.find((item) => item.id === text(id) && item.accountId === account.id);
    if (host && host.key !== text(key)) fail(403, '设备身份不匹配。');
    if (host) removeHost(host);
    return { ok: true };
  },
  'GET devices': (body, session, account) => ({
    hosts: data.hosts.filter((host) => host.accountId === account.id).map((host) =>
      ({ id: host.id, name: host.name, ...(host.controller ? { controller: host.controller } : {}) })),
    phones: data.phones.filter((phone) => phone.accountId === account.id)
      .map((phone) => ({ id: phone.id, name: phone.name }))
  }),
  'POST rename': ({ name }, session) => {
    const trimmed = text(name).trim();
    if (length(trimmed) < 1 || length(trimmed) > 64) fail(400, '名称需为 1 到 64 个字符。');
    const host = session.hostId ? boundHost(session) : undefined;
    if (!host) fail(403, '此登录尚未登记设备。');
    host.name = trimmed;
    return { ok: true };
  },
  'POST revoke': ({ hostId }, session, account) => {
    const host = data.hosts.find((item) => item.id === text(hostId) && item.accountId === account.id);
    if (!host) fail(404, '未找到该设备。');
    removeHost(host);
    return { ok: true };
  },
  'POST revoke-phone': ({ phoneId }, session, account) => {
    const phone = data.phones.find((item) => item.id === text(phoneId) && item.accountId === account.id);
    if (!phone) fail(404, '未找到该手机。');
    data.phones = data.phones.filter((item) => item !== phone);
    return { ok: true };
  }
};
const open = new Set(['register', 'login', 'codes', 'reset-password', 'claim-device']
  .map((route) => `POST ${route}`));

function handleAccount(request, route, raw) {
  const handler = routes[`${request.method} ${route}`];
  if (!handler) {
    if (routes[`GET ${route}`] || routes[`POST ${route}`]) fail(405, '请求方法不正确。');
    fail(404, '接口不存在。');
  }
  let session = null;
  let account = null;
  if (!open.has(`${request.method} ${route}`)) {
    const token = /^Bearer\s+(\S+)$/i.exec(request.headers.authorization ?? '')?.[1];
    session = token ? data.sessions.find((item) => item.token === token && !item.revoked) : undefined;
    account = session && data.accounts.find((item) => item.id === session.accountId);
    if (!account) fail(401, '登录已失效，请重新登录。');
  }
  let body = {};
  if (request.method === 'POST') {
    try { body = JSON.parse(raw.toString('utf8')); } catch { fail(400, '请求内容不是有效的 JSON。'); }
    if (!body || typeof body !== 'object' || Array.isArray(body)) fail(400, '请求内容不是有效的 JSON。');
  }
  const before = JSON.stringify(data);
  try {
    return handler(body, session, account);
  } finally {
    if (JSON.stringify(data) !== before) save();
  }
}

// ---- update routes ------------------------------------------------------------------------------

const UPDATES = '/calvirio/updates/windows/x64/';

const isFile = (file) => { try { return fs.statSync(file).isFile(); } catch { return false; } };

function downloadPage(folder) {
  let manifest = null;
  try { manifest = JSON.parse(fs.readFileSync(path.join(folder, 'latest.json'), 'utf8')); } catch {}
  const escape = (value) => String(value).replace(/[&<>"']/g, (c) => `&#${c.charCodeAt(0)};`);
  const fileName = typeof manifest?.fileName === 'string' ? manifest.fileName : '';
  const body = fileName
    ? `<p><a href="${escape(UPDATES + 'manual/' + encodeURIComponent(fileName))}">下载 CalviRio ` +
      `${escape(manifest.name ?? '')}（${escape(fileName)}）</a></p>`
    : '<p>暂无可下载的安装包。</p>';
  return `<!doctype html>\n<html lang="zh-CN"><head><meta charset="utf-8"><title>CalviRio 下载</title>` +
    `</head><body><h1>CalviRio 下载</h1>${body}</body></html>\n`;
}

function handleUpdates(request, response, rest) {
  if (request.method !== 'GET') fail(405, '请求方法不正确。');
  const manual = rest.startsWith('manual/');
  const folder = manual ? path.join(updatesDir, 'manual') : updatesDir;
  let name;
  try { name = decodeURIComponent(manual ? rest.slice('manual/'.length) : rest); } catch { name = ''; }
  if (name === 'latest.json') {
    const file = path.join(folder, name);
    if (!isFile(file)) return response.writeHead(204).end();
    const content = fs.readFileSync(file);
    return response.writeHead(200, { 'content-type': 'application/json', 'content-length': content.length })
      .end(content);
  }
  if (manual && name === 'download') {
    const page = Buffer.from(downloadPage(folder));
    return response.writeHead(200, { 'content-type': 'text/html; charset=utf-8', 'content-length': page.length })
      .end(page);
  }
  const file = path.join(folder, name);
  if (!name || /[/\\\0]/.test(name) || name.includes('..') || !isFile(file)) fail(404, '文件不存在。');
  const size = fs.statSync(file).size;
  response.writeHead(200, { 'content-type': 'application/octet-stream', 'content-length': size });
  fs.createReadStream(file).on('error', () => response.destroy()).pipe(response);
}

// ---- server -------------------------------------------------------------------------------------

const LIMIT = 64 * 1024;
const ACCOUNT = '/calvirio/v1/account/';

function send(response, status, body) {
  const content = Buffer.from(JSON.stringify(body));
  response.writeHead(status, { 'content-type': 'application/json; charset=utf-8', 'content-length': content.length })
    .end(content);
}

function handle(request, response, raw) {
  try {
    const { pathname } = new URL(request.url, 'http://127.0.0.1');
    if (pathname.startsWith(UPDATES)) return handleUpdates(request, response, pathname.slice(UPDATES.length));
    if (!pathname.startsWith(ACCOUNT)) fail(404, '接口不存在。');
    send(response, 200, handleAccount(request, pathname.slice(ACCOUNT.length), raw));
  } catch (error) {
    if (response.headersSent) return response.destroy();
    if (error instanceof Failure) return send(response, error.status, error.body);
    console.error(error);
    send(response, 500, { message: '账号服务内部错误。' });
  }
}

const server = http.createServer((request, response) => {
  const chunks = [];
  let size = 0;
  request.on('data', (chunk) => {
    size += chunk.length;
    if (size <= LIMIT) chunks.push(chunk);
  });
  request.on('error', () => response.destroy());
  request.on('end', () => {
    if (size > LIMIT) return send(response, 413, { message: '请求内容过大。' });
    handle(request, response, Buffer.concat(chunks));
  });
});
server.on('error', (error) => quit(error.message));
server.listen(port, '127.0.0.1', () => {
  console.log(`listening http://127.0.0.1:${server.address().port}/`);
});
