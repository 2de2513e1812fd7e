#!/usr/bin/env node
// Stand-in for the central IXVONIA Builder service that the bridge (SolidWorksBridge.exe) and the
// desktop host (RenlaVan.exe) call: the bridge's agent API over plain HTTP, the host's websocket,
// bulk transfers, signed updates and account link over HTTPS, all on 127.0.0.1 only. The same file is
// the tester's command line (see README, "stubs/server"); it drives the running server through
// /admin/* on the plain HTTP port.
'use strict';
const http = require('http'), https = require('https'), crypto = require('crypto'), fs = require('fs'), path = require('path'), cp = require('child_process');

const PORT = +(process.env.STUB_SERVER_PORT || 8780);
const TLS_PORT = +(process.env.STUB_SERVER_TLS_PORT || 443);
const DATA = path.resolve(process.env.STUB_SERVER_DATA || path.join(__dirname, 'data'));
const TOKEN = process.env.STUB_SERVER_TOKEN || 'stand-in-token';
const LEASE_SECONDS = 120, MAX_BODY = 80 * 1024 * 1024, TRANSFER_CHUNK = 1024 * 1024;
const file = (...p) => path.join(DATA, ...p);
const sha = (data) => crypto.createHash('sha256').update(data).digest('hex');
const now = () => new Date().toISOString();
const newId = (prefix) => prefix + crypto.randomBytes(6).toString('hex');
const sleep = (ms) => new Promise((r) => setTimeout(r, ms));

// ------------------------------------------------------------------ state (memory + DATA folder)

const DEFAULT_PLAN = { protocol: 1, enabled: false, window: { start: '01:00', end: '06:00' }, idle_minutes: 10, run_now_id: '', resync_id: '', chunk_bytes: 4194304, max_file_bytes: 0, include: [], exclude: [], poll_seconds: 60 };
let S = { agent: null, heartbeat: null, jobs: [], artifacts: {}, plan: DEFAULT_PLAN, runs: {}, files: {}, transfers: {}, account: { state: 'unassigned', email: null, name: null }, release: null, update_checks: [] };
function load() { try { S = Object.assign(S, JSON.parse(fs.readFileSync(file('state.json'), 'utf8'))); } catch (e) { if (e.code !== 'ENOENT') throw e; } }
function save() { fs.writeFileSync(file('state.json.tmp'), JSON.stringify(S)); fs.renameSync(file('state.json.tmp'), file('state.json')); }
const faults = [];   // {prefix, status, count, retry_after}: injected error replies (tester "fail")
const host = { sockets: [], messages: [], pending: {} };

class HttpError extends Error { constructor(status, message, headers) { super(message); this.status = status; this.headers = headers; } }
const fail = (status, message) => { throw new HttpError(status, message); };

function send(res, status, body, headers) {
  const data = Buffer.isBuffer(body) ? body : Buffer.from(JSON.stringify(body === undefined ? {} : body));
  res.writeHead(status, Object.assign({ 'Content-Type': Buffer.isBuffer(body) ? 'application/octet-stream' : 'application/json', 'Content-Length': data.length }, headers || {}));
  res.end(data);
}
function readBody(req) {
  return new Promise((resolve, reject) => {
    const parts = []; let size = 0;
    req.on('data', (d) => { size += d.length; if (size > MAX_BODY) { reject(new HttpError(413, 'body too large')); req.destroy(); } else parts.push(d); });
    req.on('end', () => resolve(Buffer.concat(parts))); req.on('error', reject);
  });
}
function json(body) {
  if (!body.length) return {};
  try { const v = JSON.parse(body.toString('utf8')); if (v && typeof v === 'object' && !Array.isArray(v)) return v; } catch (e) { }
  fail(400, 'body is not a JSON object');
}
const authorized = (req) => req.headers.authorization === 'Bearer ' + TOKEN;
function injected(p) {
  const f = faults.find((x) => p.startsWith(x.prefix)); if (!f) return null;
  if (--f.count <= 0) faults.splice(faults.indexOf(f), 1);
  return f;
}

// ------------------------------------------------------------------ bridge: connector

function job(id) { return S.jobs.find((j) => j.id === id) || fail(404, 'unknown job'); }
function leased(j, lease) { if (j.state !== 'leased' || !lease || j.lease_token !== lease) fail(409, 'lease is not current'); return j; }
function expire() {
  for (const j of S.jobs) if (j.state === 'leased' && Date.parse(j.lease_expires) < Date.now()) { j.state = 'queued'; j.lease_token = null; j.events.push({ at: now(), message: 'lease expired; job requeued' }); }
}
function delivery(j) { return { id: j.id, kind: j.kind, payload: j.payload, lease_token: j.lease_token, attempt: j.attempt, cancel_requested: j.cancel_requested }; }

async function poll(q, req) {
  const deadline = Date.now() + Math.min(Math.max(+q.get('wait_seconds') || 0, 0), 60) * 1000;
  while (true) {
    expire();
    const caps = S.agent && Array.isArray(S.agent.capabilities) ? S.agent.capabilities : null;
    const j = S.jobs.find((x) => x.state === 'queued' && (!caps || caps.includes(x.kind)));
    if (j) {
      j.state = 'leased'; j.attempt++; j.lease_token = crypto.randomBytes(24).toString('hex');
      j.lease_expires = new Date(Date.now() + LEASE_SECONDS * 1000).toISOString(); j.delivered_at = now();
      return { job: delivery(j) };
    }
    if (Date.now() >= deadline || req.socket.destroyed) return { job: null };
    await sleep(200);
  }
}

function complete(j, body) {
  if (j.state === 'completed' && j.completion && j.completion.lease_token === body.lease_token) return { ok: true, repeated: true };
  leased(j, body.lease_token);
  if (typeof body.status !== 'string' || !body.status) fail(422, 'status is required');
  j.state = 'completed'; j.status = body.status; j.completion = body; j.completed_at = now();
  return { ok: true };
}

function storeArtifact(j, req, q, body) {
  leased(j, req.headers['x-lease-token']);
  const id = newId('art-'), digest = sha(body);
  fs.writeFileSync(file('artifacts', id), body);
  S.artifacts[id] = { id, job_id: j.id, kind: q.get('kind') || '', name: path.basename(q.get('name') || ''), size: body.length, sha256: digest, stored: file('artifacts', id), at: now() };
  return { id, sha256: digest, size: body.length };
}

// ------------------------------------------------------------------ bridge: backup

const key = (p) => String(p).toLowerCase();
function run(id, open) {
  const r = S.runs[id] || fail(404, 'unknown run');
  if (open && r.state !== 'open') fail(409, 'run is finished');
  return r;
}
function changes(r, body) {
  const entries = Array.isArray(body.entries) ? body.entries : [], deleted = Array.isArray(body.deleted) ? body.deleted : [];
  for (const e of entries) if (!e || typeof e.path !== 'string' || typeof e.size !== 'number') fail(422, 'entries need path and size');
  for (const p of deleted) { if (typeof p !== 'string') fail(422, 'deleted holds paths'); const f = S.files[key(p)]; if (f && !f.deleted) { f.deleted = true; f.deleted_at = now(); f.deleted_run = r.id; r.deleted++; } }
  r.changes += entries.length;
  return { results: entries.map((e) => { const f = S.files[key(e.path)]; return { path: e.path, status: f && !f.deleted && f.size === e.size && f.mtime === e.mtime ? 'unchanged' : 'changed' }; }) };
}
const chunkPath = (h) => file('chunks', h);
const validHash = (h) => typeof h === 'string' && /^[0-9a-f]{64}$/.test(h);
function putChunk(h, body) {
  if (!validHash(h)) fail(400, 'chunk name is not a lowercase SHA-256');
  if (body.length > S.plan.chunk_bytes) fail(413, 'chunk is larger than the plan allows');
  if (sha(body) !== h) fail(422, 'chunk does not match its SHA-256');
  fs.writeFileSync(chunkPath(h), body);
  return { sha256: h, size: body.length };
}
function commit(r, body) {
  const committed = [], missing = {};
  for (const f of Array.isArray(body.files) ? body.files : []) {
    if (!f || typeof f.path !== 'string' || !Array.isArray(f.chunks) || !f.chunks.every(validHash)) fail(422, 'files need path and chunk hashes');
    const absent = f.chunks.filter((h) => !fs.existsSync(chunkPath(h)));
    if (absent.length) { missing[f.path] = [...new Set(absent)]; continue; }
    const hash = crypto.createHash('sha256'); let size = 0;
    for (const h of f.chunks) { const d = fs.readFileSync(chunkPath(h)); size += d.length; hash.update(d); }
    if (size !== f.size || hash.digest('hex') !== String(f.sha256).toLowerCase()) continue;   // neither committed nor missing: the bridge drops it
    S.files[key(f.path)] = { path: f.path, size: f.size, mtime: f.mtime, sha256: f.sha256, chunks: f.chunks, run_id: r.id, committed_at: now() };
    committed.push(f.path); r.committed++;
  }
  return { committed, missing };
}
function assemble(p) {
  const f = S.files[key(p)] || fail(404, 'no such backed-up file');
  return Buffer.concat(f.chunks.map((h) => fs.readFileSync(chunkPath(h))));
}

// ------------------------------------------------------------------ host: transfers, update, account

function transfer(computer, id) { const t = S.transfers[id]; if (!t || t.computer !== computer) fail(404, 'unknown transfer'); return t; }
const view = (t) => ({ id: t.id, direction: t.direction, path: t.path, size: t.size, sha256: t.sha256, received: t.received, state: t.state, error_code: t.error_code || null });
const partPath = (t) => file('transfers', t.id + (t.state === 'done' ? '.bin' : '.part'));
function live(t) { if (t.state === 'done' || t.state === 'failed') fail(409, 'transfer is ' + t.state); t.state = 'active'; return t; }
function transferRoute(method, computer, id, action, q, req, body) {
  if (id === 'jobs' && method === 'GET') return { transfers: Object.values(S.transfers).filter((t) => t.computer === computer && (t.state === 'queued' || t.state === 'active')).map((t) => ({ id: t.id, direction: t.direction, path: t.path, sha256: t.sha256, size: t.size })) };
  const t = transfer(computer, id), offset = +q.get('offset');
  if (action === 'error' && method === 'POST') { live(t); const b = json(body); t.state = 'failed'; t.error_code = String(b.code || 'unknown'); t.ended_at = now(); return { transfer: view(t) }; }
  if (t.direction === 'to_desktop') {
    if (action === 'data' && method === 'GET') {
      live(t); if (!(offset >= 0 && offset <= t.size)) fail(416, 'offset is outside the file');
      const fd = fs.openSync(file('transfers', t.id + '.bin'), 'r'), chunk = Buffer.alloc(Math.min(TRANSFER_CHUNK, t.size - offset));
      try { fs.readSync(fd, chunk, 0, chunk.length, offset); } finally { fs.closeSync(fd); }
      return { raw: chunk, headers: { 'X-Chunk-SHA256': sha(chunk) } };
    }
    if (action === 'progress' && method === 'POST') {
      live(t); const b = json(body); t.received = +b.received || 0;
      if (b.final === true) { const ok = t.received === t.size && b.sha256 === t.sha256; t.state = ok ? 'done' : 'failed'; if (!ok) t.error_code = 'server-integrity'; t.ended_at = now(); }
      return { transfer: view(t) };
    }
  } else {
    if (action === 'metadata' && method === 'POST') {
      live(t); const b = json(body);
      if (!(Number.isInteger(b.size) && b.size >= 0) || !validHash(b.sha256)) fail(422, 'size and sha256 are required');
      if (b.size > 512 * 1024 * 1024) fail(413, 'file is too large');
      if (t.size !== b.size || t.sha256 !== b.sha256) { fs.writeFileSync(partPath(t), Buffer.alloc(0)); t.size = b.size; t.sha256 = b.sha256; }
      t.received = fs.statSync(partPath(t)).size;
      return { transfer: view(t) };
    }
    if (action === 'data' && method === 'PUT') {
      live(t); if (t.sha256 == null) fail(409, 'metadata first');
      if (body.length > TRANSFER_CHUNK) fail(413, 'chunk is larger than 1 MiB');
      if (req.headers['x-chunk-sha256'] !== sha(body)) fail(400, 'X-Chunk-SHA256 does not match the body');
      if (offset === t.received && offset + body.length <= t.size) { fs.appendFileSync(partPath(t), body); t.received += body.length; }
      return { transfer: view(t) };   // any other offset writes nothing: the host resends from "received"
    }
    if (action === 'commit' && method === 'POST') {
      live(t); const data = fs.readFileSync(partPath(t));
      if (data.length !== t.size || sha(data) !== t.sha256) { t.state = 'failed'; t.error_code = 'server-integrity'; fail(422, 'uploaded file does not match its size and SHA-256'); }
      fs.renameSync(partPath(t), file('transfers', t.id + '.bin')); t.state = 'done'; t.ended_at = now();
      return { transfer: view(t) };
    }
  }
  fail(405, 'not allowed for this transfer');
}

function versionAbove(a, b) {
  const x = String(a).split('.').map(Number), y = String(b).split('.').map(Number);
  for (let i = 0; i < 3; i++) if ((x[i] || 0) !== (y[i] || 0)) return (x[i] || 0) > (y[i] || 0);
  return false;
}
function builderUpdate(body) {
  const b = json(body);
  S.update_checks.push({ at: now(), version: b.version, profile: b.profile, operation: b.operation }); S.update_checks = S.update_checks.slice(-20);
  const r = S.release;
  if (!r || r.profile !== b.profile || !versionAbove(r.version, b.version)) return { available: false };
  return { available: true, release: r.envelope, enrollment: r.enrollment };
}

function account(method, body) {
  const a = S.account;
  if (body.length > 1024) fail(413, 'body too large');
  if (method === 'POST') {
    const b = json(body), email = typeof b.email === 'string' ? b.email.trim().toLowerCase() : '';
    if (!/^[^\s@]{1,64}@[^\s@]+\.[^\s@]+$/.test(email) || email.length > 254 || typeof b.consent_id !== 'string') fail(422, 'invalid email');
    if (a.state === 'linked') fail(409, 'already linked');
    Object.assign(a, { state: 'pending', email, name: null, consent_id: b.consent_id, at: now() });
  } else if (method === 'DELETE') {
    const b = json(body);
    if (b.unlink === true ? a.state !== 'linked' : a.state !== 'pending') fail(409, b.unlink === true ? 'not linked' : 'nothing pending');
    Object.assign(a, { state: 'unassigned', email: null, name: null, at: now() });
  } else if (method !== 'GET') fail(405, 'method not allowed');
  const reply = { ok: true, state: a.state, email: a.email };
  if (a.name) reply.name = a.name;
  return reply;
}

// ------------------------------------------------------------------ host websocket (RFC 6455 server side)

function wsUpgrade(req, socket, head) {
  const f = injected(new URL(req.url, 'https://x').pathname);
  const refuse = (status, text) => socket.end('HTTP/1.1 ' + status + ' ' + text + '\r\nConnection: close\r\nContent-Length: 0\r\n\r\n');
  if (f) return refuse(f.status, 'Injected');
  if (!authorized(req)) return refuse(401, 'Unauthorized');
  const wsKey = req.headers['sec-websocket-key'];
  if (!wsKey || String(req.headers.upgrade).toLowerCase() !== 'websocket') return refuse(400, 'Bad Request');
  const accept = crypto.createHash('sha1').update(wsKey + '258EAFA5-E914-47DA-95CA-C5AB0DC85B11').digest('base64');
  socket.write('HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: ' + accept + '\r\n\r\n');
  const c = { id: newId('ws-'), socket, buf: head, parts: [], op: 0, connected_at: now(), path: req.url };
  host.sockets.push(c);
  socket.setNoDelay(true);
  socket.on('data', (d) => { c.buf = Buffer.concat([c.buf, d]); try { frames(c); } catch (e) { wsClose(c, 1002); } });
  const gone = () => { const i = host.sockets.indexOf(c); if (i >= 0) host.sockets.splice(i, 1); };
  socket.on('close', gone); socket.on('error', gone);
  if (c.buf.length) frames(c);
}
function wsSend(c, op, data) {
  const n = data.length, head = n < 126 ? Buffer.from([0x80 | op, n]) : n < 65536 ? Buffer.from([0x80 | op, 126, n >> 8, n & 255]) : Buffer.alloc(10);
  if (n >= 65536) { head[0] = 0x80 | op; head[1] = 127; head.writeBigUInt64BE(BigInt(n), 2); }
  c.socket.write(Buffer.concat([head, data]));
}
function wsClose(c, code) { if (c.closing) return; c.closing = true; const b = Buffer.alloc(2); b.writeUInt16BE(code); wsSend(c, 8, b); c.socket.end(); }
function frames(c) {
  while (c.buf.length >= 2) {
    const b0 = c.buf[0], b1 = c.buf[1]; let n = b1 & 127, at = 2;
    if (n === 126) { if (c.buf.length < 4) return; n = c.buf.readUInt16BE(2); at = 4; } else if (n === 127) { if (c.buf.length < 10) return; n = Number(c.buf.readBigUInt64BE(2)); at = 10; }
    if (!(b1 & 0x80)) return wsClose(c, 1002);       // client frames must be masked
    if (n > 16 * 1024 * 1024) return wsClose(c, 1009);
    if (c.buf.length < at + 4 + n) return;
    const mask = c.buf.subarray(at, at + 4), data = Buffer.from(c.buf.subarray(at + 4, at + 4 + n));
    for (let i = 0; i < n; i++) data[i] ^= mask[i & 3];
    c.buf = c.buf.subarray(at + 4 + n);
    const op = b0 & 15;
    if (op === 9) wsSend(c, 10, data);                // ping -> pong
    else if (op === 10) c.pong_at = now();
    else if (op === 8) { if (!c.closing) { c.closing = true; wsSend(c, 8, data.subarray(0, 2)); } c.socket.end(); return; }
    else {
      if (op !== 0) { c.op = op; c.parts = []; }
      c.parts.push(data);
      if (b0 & 0x80) { const m = Buffer.concat(c.parts); c.parts = []; if (c.op === 1) hostMessage(c, m.toString('utf8')); }
    }
  }
}
function hostMessage(c, text) {
  let m; try { m = JSON.parse(text); } catch (e) { m = { text }; }
  const p = m && typeof m.id === 'string' ? host.pending[m.id] : null;
  if (p && m.type === 'progress') p.progress.push(m);
  else if (p) p.done(m);
  else { host.messages.push({ at: now(), socket: c.id, message: m }); host.messages = host.messages.slice(-50); }
}
async function hostSend(b) {
  const c = host.sockets.filter((s) => !s.closing).pop() || fail(409, 'no host is connected');
  const message = b.message && typeof b.message === 'object' ? b.message : fail(400, 'message object is required');
  if (typeof message.id !== 'string') message.id = newId('cmd-');
  const progress = [];
  const reply = await new Promise((done) => {
    const timer = setTimeout(() => done(null), (+b.timeout_seconds || 30) * 1000);
    host.pending[message.id] = { progress, done: (m) => { clearTimeout(timer); done(m); } };
    wsSend(c, 1, Buffer.from(JSON.stringify(message)));
  });
  delete host.pending[message.id];
  if (!reply) throw new HttpError(504, JSON.stringify({ error: 'no reply', id: message.id, progress }));
  return { sent: message, progress, reply };
}

// ------------------------------------------------------------------ routing

async function route(req, res, tls) {
  const u = new URL(req.url, 'http://127.0.0.1'), p = u.pathname, q = u.searchParams, m = req.method;
  const body = await readBody(req);
  if (p.startsWith('/admin/')) { if (tls) fail(404, 'admin is on the plain HTTP port'); return admin(m, p, q, body); }
  let x = /^\/host\/installer\/([0-9a-f]{64}\.exe)$/.exec(p);
  if (x && m === 'GET') { const f = file('installers', x[1]); if (!fs.existsSync(f)) fail(404, 'no such installer'); return { raw: fs.readFileSync(f) }; }
  const f = injected(p);
  if (f) throw new HttpError(f.status, 'injected failure', f.retry_after ? { 'Retry-After': String(f.retry_after) } : null);
  if (!authorized(req)) fail(401, 'missing or wrong bearer token');
  if (p === '/v1/agent/register' && m === 'POST') {
    const b = json(body); S.agent = { machine_name: b.machine_name, agent_version: b.agent_version, capabilities: b.capabilities, registered_at: now() };
    return { machine_id: 'solidworks-pc', protocol: 1 };
  }
  if (p === '/v1/agent/heartbeat' && m === 'POST') { S.heartbeat = { at: now(), status: json(body).status }; return { ok: true }; }
  if (p === '/v1/agent/poll' && m === 'GET') return poll(q, req);
  if ((x = /^\/v1\/agent\/jobs\/([^/]+)\/(events|renew|complete|artifacts)$/.exec(p)) && m === 'POST') {
    const j = job(decodeURIComponent(x[1]));
    if (x[2] === 'artifacts') return storeArtifact(j, req, q, body);
    const b = json(body);
    if (x[2] === 'complete') return complete(j, b);
    leased(j, b.lease_token);
    if (x[2] === 'renew') { j.lease_expires = new Date(Date.now() + LEASE_SECONDS * 1000).toISOString(); return { cancel_requested: j.cancel_requested }; }
    j.events.push({ at: now(), message: b.message, details: b.details }); return { ok: true };
  }
  if ((x = /^\/v1\/agent\/artifacts\/([^/]+)$/.exec(p)) && m === 'GET') { const a = S.artifacts[x[1]] || fail(404, 'unknown artifact'); return { raw: fs.readFileSync(a.stored), headers: { 'X-Content-SHA256': a.sha256 } }; }
  if (p === '/v1/agent/backup/plan' && m === 'GET') return S.plan;
  if (p === '/v1/agent/backup/runs' && m === 'POST') {
    const b = json(body), id = 'run-' + Date.now().toString(36) + '-' + crypto.randomBytes(3).toString('hex');
    S.runs[id] = { id, reason: b.reason, run_now_id: b.run_now_id, roots: b.roots, state: 'open', opened_at: now(), changes: 0, deleted: 0, committed: 0 };
    return { run_id: id };
  }
  if ((x = /^\/v1\/agent\/backup\/runs\/([^/]+)\/(changes|files|finish)$/.exec(p)) && m === 'POST') {
    const r = run(x[1], true), b = json(body);
    if (x[2] === 'changes') return changes(r, b);
    if (x[2] === 'files') return commit(r, b);
    r.state = typeof b.state === 'string' ? b.state : 'finished'; r.finish = b; r.finished_at = now(); return { ok: true };
  }
  if (p === '/v1/agent/backup/chunks/missing' && m === 'POST') {
    const hashes = json(body).hashes; if (!Array.isArray(hashes)) fail(422, 'hashes is required');
    return { missing: hashes.filter((h) => !validHash(h) || !fs.existsSync(chunkPath(h))) };
  }
  if ((x = /^\/v1\/agent\/backup\/chunks\/([^/]+)$/.exec(p)) && m === 'PUT') return putChunk(x[1], body);
  if ((x = /^\/v1\/transfers\/host\/([A-Za-z0-9_-]{1,64})\/([^/]+)(?:\/(data|progress|metadata|commit|error))?$/.exec(p))) return transferRoute(m, x[1], x[2], x[3], q, req, body);
  if (p === '/host/builder-update' && m === 'POST') return builderUpdate(body);
  if (p === '/remote/builder-account') return account(m, body);
  fail(404, 'no such endpoint');
}

function persist(req) { if (!req.url.startsWith('/admin/') || req.method !== 'GET') save(); }
function serve(tls) {
  return async (req, res) => {
    try {
      const out = await route(req, res, tls);
      persist(req);
      if (out && out.raw) send(res, 200, out.raw, out.headers); else send(res, 200, out);
    } catch (e) {
      persist(req);
      if (!(e instanceof HttpError)) { console.error(e); e = new HttpError(500, 'internal error: ' + e.message); }
      send(res, e.status, e.message.startsWith('{') ? JSON.parse(e.message) : { error: e.message }, e.headers);
    }
  };
}

// ------------------------------------------------------------------ admin (tester) endpoints

const SHOW = { agent: () => ({ agent: S.agent, heartbeat: S.heartbeat }), jobs: () => S.jobs, artifacts: () => Object.values(S.artifacts), plan: () => S.plan, runs: () => Object.values(S.runs), files: () => Object.values(S.files), transfers: () => Object.values(S.transfers).map((t) => Object.assign(view(t), { computer: t.computer, stored: t.state === 'done' ? partPath(t) : null, ended_at: t.ended_at })), host: () => ({ connections: host.sockets.map((c) => ({ id: c.id, path: c.path, connected_at: c.connected_at })), messages: host.messages }), account: () => S.account, update: () => ({ release: S.release, checks: S.update_checks }) };
function admin(m, p, q, body) {
  const b = m === 'POST' ? json(body) : {};
  let x;
  if (p === '/admin/show' && m === 'GET') { const what = q.get('what') || 'all'; if (what === 'all') { const all = {}; for (const k in SHOW) all[k] = SHOW[k](); return all; } return (SHOW[what] || fail(404, 'show what?'))(); }
  if (p === '/admin/jobs' && m === 'POST') {
    if (typeof b.kind !== 'string' || !b.kind) fail(400, 'kind is required');
    const j = { id: newId('job-'), kind: b.kind, payload: b.payload || {}, state: 'queued', attempt: 0, cancel_requested: false, lease_token: null, events: [], created_at: now() };
    S.jobs.push(j); return j;
  }
  if ((x = /^\/admin\/jobs\/([^/]+)\/cancel$/.exec(p)) && m === 'POST') { const j = job(x[1]); j.cancel_requested = true; return j; }
  if (p === '/admin/plan' && m === 'POST') { S.plan = Object.assign({}, S.plan, b); return S.plan; }
  if (p === '/admin/file' && m === 'GET') return { raw: assemble(q.get('path') || '') };
  if (p === '/admin/fail' && m === 'POST') { faults.push({ prefix: String(b.prefix || '/'), status: +b.status || 503, count: +b.count || 1, retry_after: +b.retry_after || 0 }); return faults; }
  if (p === '/admin/transfers' && m === 'POST') {
    if (!/^[A-Za-z0-9_-]{1,64}$/.test(b.computer || '') || typeof b.path !== 'string') fail(400, 'computer and path are required');
    const t = { id: crypto.randomBytes(16).toString('hex'), computer: b.computer, direction: b.direction === 'to_desktop' ? 'to_desktop' : 'from_desktop', path: b.path, size: null, sha256: null, received: 0, state: 'queued', created_at: now() };
    if (t.direction === 'to_desktop') { const data = fs.readFileSync(b.source); fs.writeFileSync(file('transfers', t.id + '.bin'), data); t.size = data.length; t.sha256 = sha(data); }
    S.transfers[t.id] = t; return view(t);
  }
  if (p === '/admin/host/send' && m === 'POST') return hostSend(b);
  if (p === '/admin/update' && m === 'POST') return publish(b);
  if (p === '/admin/account/confirm' && m === 'POST') { if (S.account.state !== 'pending') fail(409, 'no pending link'); S.account.state = 'linked'; S.account.name = b.name || null; return S.account; }
  fail(404, 'no such admin endpoint');
}

function publish(b) {
  const installer = fs.readFileSync(b.installer), digest = sha(installer), base = String(b.base_url || 'https://127.0.0.1').replace(/\/+$/, '');
  fs.writeFileSync(file('installers', digest + '.exe'), installer);
  const spki = crypto.createPublicKey(fs.readFileSync(file('update-key.pem'))).export({ type: 'spki', format: 'der' });
  const release = { purpose: b.purpose || 'ixvonia-unified-desktop-update', profile: b.profile || 'attached', version: String(b.version), url: base + '/host/installer/' + digest + '.exe', size: installer.length, sha256: digest, publisher_sha256: b.publisher_sha256 || sha(spki) };
  if (b.expires_in) release.expires_at = Math.floor(Date.now() / 1000) + +b.expires_in;
  const payload = Buffer.from(JSON.stringify(release)), signature = crypto.sign('sha256', payload, fs.readFileSync(file('update-key.pem')));
  if (b.tamper) payload[payload.indexOf('"version":"') + 11] ^= 1;   // flips a digit of the version after signing
  S.release = { profile: release.profile, version: release.version, payload: release, tampered: !!b.tamper, envelope: { payload: payload.toString('base64'), signature: signature.toString('base64') }, enrollment: { builder_url: base, maintenance_url: base + '/api/computers/installation/maintenance' }, published_at: now() };
  return S.release;
}

// ------------------------------------------------------------------ setup and start

function setup() {
  for (const d of ['', 'tls', 'artifacts', 'chunks', 'transfers', 'installers']) fs.mkdirSync(file(d), { recursive: true });
  if (!fs.existsSync(file('tls', 'cert.pem'))) {
    cp.execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '825', '-subj', '/CN=127.0.0.1/O=stand-in ' + crypto.randomBytes(4).toString('hex'), '-keyout', file('tls', 'key.pem'), '-out', file('tls', 'cert.pem'),
      '-addext', 'subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost', '-addext', 'basicConstraints=critical,CA:TRUE', '-addext', 'keyUsage=digitalSignature,keyEncipherment,keyCertSign'], { stdio: 'ignore' });
    // Mono's trust store of the user running the programs (~/.config/.mono): Mono's TLS matches an
    // address only against DNS names, hence DNS:127.0.0.1; the random O= gives each certificate its own
    // subject hash, since cert-sync loses a new certificate whose hash file name equals the one it replaces.
    try { cp.execFileSync('cert-sync', ['--user', file('tls', 'cert.pem')], { stdio: 'ignore' }); } catch (e) { console.error('cert-sync --user failed: ' + e.message); }
  }
  if (!fs.existsSync(file('update-key.pem'))) {
    const { privateKey, publicKey } = crypto.generateKeyPairSync('rsa', { modulusLength: 2048 });
    fs.writeFileSync(file('update-key.pem'), privateKey.export({ type: 'pkcs8', format: 'pem' }), { mode: 0o600 });
    const jwk = publicKey.export({ format: 'jwk' }), b64 = (s) => Buffer.from(s, 'base64url').toString('base64');
    fs.writeFileSync(file('update-key.xml'), '<RSAKeyValue><Modulus>' + b64(jwk.n) + '</Modulus><Exponent>' + b64(jwk.e) + '</Exponent></RSAKeyValue>');
  }
}

function start() {
  setup(); load();
  const plain = http.createServer(serve(false));
  const secure = https.createServer({ key: fs.readFileSync(file('tls', 'key.pem')), cert: fs.readFileSync(file('tls', 'cert.pem')) }, serve(true));
  for (const s of [plain, secure]) { s.on('upgrade', wsUpgrade); s.requestTimeout = 0; s.keepAliveTimeout = 120000; }   // longer than Mono's idle reuse (ServicePoint.MaxIdleTime 100 s)
  plain.listen(PORT, '127.0.0.1', () => secure.listen(TLS_PORT, '127.0.0.1', () => console.log('stand-in server: http://127.0.0.1:' + PORT + ' https://127.0.0.1:' + TLS_PORT + ' data ' + DATA)));
}

// ------------------------------------------------------------------ tester command line

function call(method, p, body) {
  return new Promise((resolve, reject) => {
    const data = body === undefined ? null : Buffer.from(JSON.stringify(body));
    const req = http.request({ host: '127.0.0.1', port: PORT, method, path: p, headers: data ? { 'Content-Type': 'application/json', 'Content-Length': data.length } : {} }, (res) => {
      const parts = []; res.on('data', (d) => parts.push(d));
      res.on('end', () => { const out = Buffer.concat(parts); if (res.statusCode !== 200) reject(new Error(res.statusCode + ' ' + out)); else resolve(res.headers['content-type'] === 'application/json' ? JSON.parse(out) : out); });
    });
    req.on('error', reject); if (data) req.write(data); req.end();
  });
}
function options(args) { const o = { _: [] }; for (let i = 0; i < args.length; i++) { if (args[i].startsWith('--')) o[args[i].slice(2)] = args[i + 1] && !args[i + 1].startsWith('--') ? args[++i] : true; else o._.push(args[i]); } return o; }
const parse = (s, d) => (s === undefined ? d : JSON.parse(s));

async function cli(args) {
  const o = options(args.slice(1)), a = o._, print = (v) => console.log(JSON.stringify(v, null, 2));
  switch (args[0]) {
    case undefined: case 'serve': return start();
    case 'setup': setup(); return console.log('host settings: update public key ' + file('update-key.xml') + '; certificate ' + file('tls', 'cert.pem'));
    case 'show': return print(await call('GET', '/admin/show?what=' + encodeURIComponent(a[0] || 'all')));
    case 'enqueue': return print(await call('POST', '/admin/jobs', { kind: a[0], payload: parse(a[1], {}) }));
    case 'cancel': return print(await call('POST', '/admin/jobs/' + a[0] + '/cancel', {}));
    case 'job': return print((await call('GET', '/admin/show?what=jobs')).find((j) => j.id === a[0]) || 'no such job');
    case 'plan': return print(a[0] ? await call('POST', '/admin/plan', parse(a[0])) : await call('GET', '/admin/show?what=plan'));
    case 'run-now': return print(await call('POST', '/admin/plan', { enabled: true, run_now_id: 'now-' + Date.now() }));
    case 'file': { const data = await call('GET', '/admin/file?path=' + encodeURIComponent(a[0])); if (a[1]) fs.writeFileSync(a[1], data); return console.log(data.length + ' bytes, sha256 ' + sha(data)); }
    case 'fail': return print(await call('POST', '/admin/fail', { prefix: a[0], status: +a[1], count: +(a[2] || 1), retry_after: +(o['retry-after'] || 0) }));
    case 'send': {
      const message = a[0] && a[0].startsWith('{') ? JSON.parse(a[0]) : { type: 'command', command: a[0], args: parse(a[1], {}) };
      return print(await call('POST', '/admin/host/send', { message, timeout_seconds: +(o.timeout || 30) }));
    }
    case 'transfer-to': return print(await call('POST', '/admin/transfers', { computer: a[0], direction: 'to_desktop', source: path.resolve(a[1]), path: a[2] }));
    case 'transfer-from': return print(await call('POST', '/admin/transfers', { computer: a[0], direction: 'from_desktop', path: a[1] }));
    case 'transfer': {
      const t = (await call('GET', '/admin/show?what=transfers')).find((x) => x.id === a[0]) || 'no such transfer';
      if (a[1] && t.stored) fs.copyFileSync(t.stored, a[1]);
      return print(t);
    }
    case 'publish': return print(await call('POST', '/admin/update', { installer: path.resolve(a[0]), version: a[1], profile: o.profile, base_url: o['base-url'], purpose: o.purpose, expires_in: o['expires-in'], publisher_sha256: o.publisher, tamper: !!o.tamper }));
    case 'account-confirm': return print(await call('POST', '/admin/account/confirm', { name: a[0] }));
    case 'enroll': return enroll(a[0], o.url || 'http://127.0.0.1:' + PORT);
    default: throw new Error('unknown command ' + args[0] + ' (see README, stubs/server)');
  }
}

// Seals {server_url, token} with Mono's ProtectedData (CurrentUser) into <data>/connector/agent-token.dpapi, as the product's
// enrollment leaves it for the bridge.
function enroll(folder, url) {
  if (!folder) throw new Error('enroll <bridge data folder> [--url URL]');
  const target = path.resolve(folder, 'connector', 'agent-token.dpapi'), text = JSON.stringify({ server_url: url, token: TOKEN });
  fs.mkdirSync(path.dirname(target), { recursive: true });
  cp.execFileSync('csharp', ['-r:System.Security', '-e', 'System.IO.File.WriteAllBytes(' + JSON.stringify(target) + ', System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(' + JSON.stringify(text) + '), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));'], { stdio: 'inherit' });
  console.log('wrote ' + target);
}

if (require.main === module) cli(process.argv.slice(2)).catch((e) => { console.error(e.message); process.exit(1); });
