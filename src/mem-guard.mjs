// PRILAVEL memory guard, written beside the launcher by Cfg.EnsureGuardFile and run with node:
//   node mem-guard.mjs [--supervise] [--interval 90] [--min-growth 30] [--force-every 3]
// Each round it reads the debug port from Fancy/DevToolsActivePort, asks every prilavel-app page
// for its heap usage over the debug protocol, and collects garbage when the used heap grew by
// --min-growth MB since that page's last collection or --force-every minutes have passed since it.
// Without --supervise it runs one round; with it, a round every --interval seconds until the
// client, once seen, refuses three rounds in a row. Lines go to PRILAVEL-Launch.log beside it.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';
import { fileURLToPath } from 'node:url';

const here = path.dirname(fileURLToPath(import.meta.url));
const argv = process.argv.slice(2);
const num = (name, def) => {
  const i = argv.indexOf('--' + name);
  const v = i >= 0 ? Number(argv[i + 1]) : NaN;
  return Number.isFinite(v) ? v : def;
};
const interval = num('interval', 90), minGrowth = num('min-growth', 30), forceEvery = num('force-every', 3);
const supervise = argv.includes('--supervise');
const MB = 1024 * 1024;

function log(msg) {
  const t = new Date(), p = (n) => String(n).padStart(2, '0');
  const line = `[${p(t.getHours())}:${p(t.getMinutes())}:${p(t.getSeconds())}] [mem-guard] ${msg}\n`;
  try { fs.appendFileSync(path.join(here, 'PRILAVEL-Launch.log'), line); } catch { }
}

function readPort() {
  try {
    const p = parseInt(fs.readFileSync(path.join(here, 'Fancy', 'DevToolsActivePort'), 'utf8').split(/\r?\n/)[0].trim(), 10);
    return p > 0 ? p : 0;
  } catch { return 0; }
}

function getJson(port, p) {
  return new Promise((resolve, reject) => {
    const req = http.get({ host: '127.0.0.1', port, path: p, timeout: 3000, agent: false }, (res) => {
      let body = '';
      res.setEncoding('utf8');
      res.on('data', (c) => { body += c; });
      res.on('end', () => { try { resolve(JSON.parse(body)); } catch (e) { reject(e); } });
    });
    req.on('timeout', () => req.destroy(new Error('timeout')));
    req.on('error', reject);
  });
}

// A minimal WebSocket client (node 20 has no WebSocket global): masked text frames out, and
// unmasked frames in, reassembled across fragments; call() matches replies by id.
function connect(url) {
  return new Promise((resolve, reject) => {
    const u = new URL(url);
    const req = http.request({
      host: u.hostname, port: u.port, path: u.pathname + u.search, timeout: 5000,
      headers: { Connection: 'Upgrade', Upgrade: 'websocket', 'Sec-WebSocket-Version': '13', 'Sec-WebSocket-Key': crypto.randomBytes(16).toString('base64') },
    });
    req.on('timeout', () => req.destroy(new Error('timeout')));
    req.on('error', reject);
    req.on('response', (res) => reject(new Error('no upgrade: HTTP ' + res.statusCode)));
    req.on('upgrade', (res, socket, head) => {
      let buf = head, parts = [], nextId = 1;
      const waiting = new Map();
      socket.on('data', (d) => {
        buf = Buffer.concat([buf, d]);
        while (buf.length >= 2) {
          let len = buf[1] & 127, off = 2;
          if (len === 126) { if (buf.length < 4) return; len = buf.readUInt16BE(2); off = 4; }
          else if (len === 127) { if (buf.length < 10) return; len = Number(buf.readBigUInt64BE(2)); off = 10; }
          if (buf.length < off + len) return;
          const fin = buf[0] & 128, op = buf[0] & 15, data = buf.subarray(off, off + len);
          buf = buf.subarray(off + len);
          if (op === 8) { socket.end(); return; }
          if (op !== 0 && op !== 1 && op !== 2) continue;
          parts.push(data);
          if (!fin) continue;
          const msg = JSON.parse(Buffer.concat(parts).toString('utf8'));
          parts = [];
          const w = waiting.get(msg.id);
          if (w) { waiting.delete(msg.id); msg.error ? w.reject(new Error(msg.error.message)) : w.resolve(msg.result); }
        }
      });
      const fail = () => { for (const w of waiting.values()) w.reject(new Error('socket closed')); waiting.clear(); };
      socket.on('close', fail);
      socket.on('error', fail);
      resolve({
        call(method, params = {}) {
          const id = nextId++;
          const payload = Buffer.from(JSON.stringify({ id, method, params }), 'utf8');
          const n = payload.length, mask = crypto.randomBytes(4);
          const hdr = n < 126 ? Buffer.from([0x81, 0x80 | n])
            : n < 65536 ? Buffer.from([0x81, 0x80 | 126, n >> 8, n & 255])
              : Buffer.concat([Buffer.from([0x81, 0x80 | 127]), (() => { const b = Buffer.alloc(8); b.writeBigUInt64BE(BigInt(n)); return b; })()]);
          for (let i = 0; i < n; i++) payload[i] ^= mask[i & 3];
          socket.write(Buffer.concat([hdr, mask, payload]));
          return new Promise((res2, rej2) => {
            waiting.set(id, { resolve: res2, reject: rej2 });
            setTimeout(() => { if (waiting.delete(id)) rej2(new Error(method + ' timeout')); }, 10000).unref();
          });
        },
        close() { try { socket.end(Buffer.from([0x88, 0x80, 0, 0, 0, 0])); } catch { } },
      });
    });
    req.end();
  });
}

const lastGc = new Map();   // target id -> { used, at } after its last collection (or first sight)

async function guardTarget(t) {
  const ws = await connect(t.webSocketDebuggerUrl);
  try {
    const before = await ws.call('Runtime.getHeapUsage');
    const now = Date.now(), st = lastGc.get(t.id) || { used: before.usedSize, at: now };
    const grown = (before.usedSize - st.used) / MB, minutes = (now - st.at) / 60000;
    let why = null;
    if (grown >= minGrowth) why = `grew ${grown.toFixed(1)} MB (>= ${minGrowth})`;
    else if (minutes >= forceEvery) why = `${minutes.toFixed(1)} min since last (>= ${forceEvery})`;
    if (!why) { if (!lastGc.has(t.id)) lastGc.set(t.id, st); return; }
    await ws.call('HeapProfiler.collectGarbage');
    const after = await ws.call('Runtime.getHeapUsage');
    lastGc.set(t.id, { used: after.usedSize, at: Date.now() });
    log(`GC ${t.title || t.id}: ${(before.usedSize / MB).toFixed(1)} MB -> ${(after.usedSize / MB).toFixed(1)} MB, ${why}`);
  } finally { ws.close(); }
}

// One round: true when the debug port answered, false when there was none or it refused.
async function round() {
  const port = readPort();
  if (!port) return false;
  let list;
  try { list = await getJson(port, '/json/list'); } catch { return false; }
  for (const t of Array.isArray(list) ? list : []) {
    if (typeof t.url !== 'string' || !t.url.startsWith('prilavel-app:') || !t.webSocketDebuggerUrl) continue;
    try { await guardTarget(t); } catch (e) { log(`page ${t.id}: ${e.message}`); }
  }
  return true;
}

log(`started interval=${interval}s minGrowth=${minGrowth}MB forceEvery=${forceEvery}min${supervise ? ' supervise' : ''}`);
if (!supervise) {
  if (!(await round())) log('debug port not answering (DevToolsActivePort ' + (readPort() ? 'port refused' : 'missing') + '), nothing to do');
} else {
  let seen = false, refused = 0;
  for (; ;) {
    if (await round()) { seen = true; refused = 0; }
    else if (seen && ++refused >= 3) { log('client gone (3 refused rounds), exiting'); break; }
    await new Promise((r) => setTimeout(r, interval * 1000));
  }
}
