// Stand-in for the launcher's update server, which can't be had here. Serves on 127.0.0.1 a
// manifest (/manifest.json) built from a package file, and the package itself; size, sha256 and
// sig are computed from the file, signed with key.pem beside this script, whose public half is the
// key held in src/Updater.cs. The manifest is built once at start; the package is read per request.
//   node server.mjs --port 8765 --file <package> --version v4.2 [--notes "a|b"] [--date 2026-12-15]
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';

const arg = (name, def) => {
  const i = process.argv.indexOf('--' + name);
  return i > 0 && i + 1 < process.argv.length ? process.argv[i + 1] : def;
};
const port = Number(arg('port', '8765'));
const file = arg('file', '');
const name = path.basename(file);
const data = fs.readFileSync(file);
const key = fs.readFileSync(new URL('./key.pem', import.meta.url));
const manifest = JSON.stringify({
  version: arg('version', ''),
  published: arg('date', new Date().toISOString().slice(0, 10)),
  size: data.length,
  notes: arg('notes', '').split('|').filter(Boolean),
  url: encodeURIComponent(name),
  sha256: crypto.createHash('sha256').update(data).digest('hex'),
  sig: crypto.sign('sha256', data, key).toString('base64'),
});

http.createServer((req, res) => {
  const p = decodeURIComponent(new URL(req.url, 'http://x').pathname);
  if (p === '/manifest.json') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(manifest);
  } else if (p === '/' + name) {
    const body = fs.readFileSync(file);
    res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': body.length });
    res.end(body);
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(port, '127.0.0.1', () => console.log('listening ' + port));
