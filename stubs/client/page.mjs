// Stand-in for the PRILAVEL desktop client's page (the client is a whole host program, not rebuilt
// here). Run by the client stand-in (client.c) as `node --expose-gc page.mjs <client arguments>`.
// Listens on 127.0.0.1:--remote-debugging-port, writes DevToolsActivePort into --user-data-dir,
// lists one prilavel-app page at /json/list and answers the debug protocol over WebSocket:
// Runtime.evaluate runs the expression (node:vm) against a small document model of the page,
// Runtime.getHeapUsage and HeapProfiler.collectGarbage act on this process's own heap. The page
// loads in steps over its first seconds: a bare frame, then a partial page, then the full one.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import vm from 'node:vm';
import crypto from 'node:crypto';

const opt = (name) => {
  const a = process.argv.find((x) => x.startsWith('--' + name + '='));
  return a ? a.slice(name.length + 3) : '';
};
const port = Number(opt('remote-debugging-port')) || 9222;
const dataDir = opt('user-data-dir');
const started = Date.now();

// The document model: elements with a tag, attributes and children.
const el = (tag, attrs = {}, children = []) => ({ tag, attrs, children });
function page() {
  const ms = Date.now() - started, main = [];
  if (ms >= 1500) for (let i = 0; i < 150; i++) main.push(el('div', { class: 'msg' }, [el('span')]));
  if (ms >= 3000) {
    for (let i = 0; i < 200; i++) main.push(el('div', { class: 'msg' }, [el('p')]));
    main.push(el('textarea'), el('div', { contenteditable: 'true' }));
  }
  const body = el('body', {}, main);
  body.height = ms < 1500 ? 0 : ms < 3000 ? 400 : 900;
  return { root: el('html', {}, [el('head', {}, [el('title')]), body]), body };
}
function documentOf() {
  const { root, body } = page();
  const all = [];
  (function walk(e) { all.push(e); e.children.forEach(walk); })(root);
  return {
    title: 'PRILAVEL',
    body: { getBoundingClientRect: () => ({ height: body.height }) },
    querySelectorAll(sel) {
      const m = /^\[([\w-]+)\]$/.exec(sel);
      return all.filter((e) => sel === '*' || (m ? m[1] in e.attrs : e.tag === sel.toLowerCase()));
    },
  };
}

function answer(req) {
  const p = req.params || {};
  switch (req.method) {
    case 'Runtime.evaluate': {
      const v = vm.runInNewContext(String(p.expression), { document: documentOf() }, { timeout: 1000 });
      return { result: { type: typeof v, value: v } };
    }
    case 'Runtime.getHeapUsage': {
      const m = process.memoryUsage();
      return { usedSize: m.heapUsed, totalSize: m.heapTotal };
    }
    case 'HeapProfiler.collectGarbage':
      global.gc();
      return {};
    default:
      throw Object.assign(new Error(`'${req.method}' wasn't found`), { code: -32601 });
  }
}

const id = crypto.randomUUID();
const server = http.createServer((req, res) => {
  if (req.url === '/json/list' || req.url === '/json') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify([{ id, type: 'page', title: 'PRILAVEL', url: 'prilavel-app://main/index.html', webSocketDebuggerUrl: `ws://127.0.0.1:${port}/devtools/page/${id}` }]));
  } else { res.writeHead(404); res.end(); }
});

// WebSocket: masked frames in, unmasked text frames out, one JSON reply per request.
function send(socket, obj) {
  const data = Buffer.from(JSON.stringify(obj), 'utf8'), n = data.length;
  const hdr = n < 126 ? Buffer.from([0x81, n]) : Buffer.alloc(n < 65536 ? 4 : 10);
  if (n >= 126) { hdr[0] = 0x81; if (n < 65536) { hdr[1] = 126; hdr.writeUInt16BE(n, 2); } else { hdr[1] = 127; hdr.writeBigUInt64BE(BigInt(n), 2); } }
  socket.write(Buffer.concat([hdr, data]));
}
server.on('upgrade', (req, socket) => {
  const accept = crypto.createHash('sha1').update(req.headers['sec-websocket-key'] + '258EAFA5-E914-47DA-95CA-C5AB0DC85B11').digest('base64');
  socket.write(`HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: ${accept}\r\n\r\n`);
  let buf = Buffer.alloc(0);
  socket.on('error', () => { });
  socket.on('data', (d) => {
    buf = Buffer.concat([buf, d]);
    while (buf.length >= 6) {
      let len = buf[1] & 127, off = 2;
      if (len === 126) { len = buf.readUInt16BE(2); off = 4; } else if (len === 127) { len = Number(buf.readBigUInt64BE(2)); off = 10; }
      if (buf.length < off + 4 + len) return;
      const op = buf[0] & 15, mask = buf.subarray(off, off + 4), data = Buffer.from(buf.subarray(off + 4, off + 4 + len));
      buf = buf.subarray(off + 4 + len);
      for (let i = 0; i < data.length; i++) data[i] ^= mask[i & 3];
      if (op === 8) { socket.end(Buffer.from([0x88, 0])); return; }
      if (op !== 1) continue;
      let msg;
      try { msg = JSON.parse(data.toString('utf8')); } catch { continue; }
      try { send(socket, { id: msg.id, result: answer(msg) }); } catch (e) { send(socket, { id: msg.id, error: { code: e.code || -32000, message: e.message } }); }
    }
  });
});

server.listen(port, '127.0.0.1', () => {
  if (dataDir) {
    fs.mkdirSync(dataDir, { recursive: true });
    fs.writeFileSync(path.join(dataDir, 'DevToolsActivePort'), `${port}\n/devtools/browser/${id}`);
  }
});
