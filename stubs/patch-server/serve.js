// Stand-in for the game's patch server and site API: a static HTTP server on 127.0.0.1 for the
// folder publish.js writes (manifest.json, manifest.json.sig, blobs/, news.json, status.json).
// 200 with the body, 206 for "Range: bytes=N-", 416 past the end, 404 for a missing file; the
// query string (?t=...) is ignored. Each request is logged to stderr.
//
//   node serve.js DIR [--port 8080]
'use strict';
const fs = require('fs');
const http = require('http');
const path = require('path');

const args = process.argv.slice(2);
const portAt = args.indexOf('--port');
const port = portAt >= 0 ? Number(args.splice(portAt, 2)[1]) : 8080;
const root = path.resolve(args[0] || '.');

http.createServer((req, res) => {
    const rel = decodeURIComponent(new URL(req.url, 'http://x').pathname);
    const file = path.join(root, rel);
    let status = 404, start = 0, size = 0;
    try {
        const st = fs.statSync(file);
        if (st.isFile() && file.startsWith(root + path.sep)) { status = 200; size = st.size; }
    } catch { }
    const range = /^bytes=(\d+)-$/.exec(req.headers.range || '');
    if (status === 200 && range) {
        start = Number(range[1]);
        status = start < size ? 206 : 416;
    }
    const headers = { 'Content-Type': file.endsWith('.json') ? 'application/json' : 'application/octet-stream' };
    if (status === 206) headers['Content-Range'] = `bytes ${start}-${size - 1}/${size}`;
    if (status === 416) headers['Content-Range'] = `bytes */${size}`;
    headers['Content-Length'] = status === 200 || status === 206 ? size - start : 0;
    console.error(`${new Date().toISOString()} ${req.method} ${req.url}${range ? ' ' + range[0] : ''} -> ${status} ${headers['Content-Length']}`);
    res.writeHead(status, headers);
    if (status === 200 || status === 206) fs.createReadStream(file, { start }).pipe(res);
    else res.end();
}).listen(port, '127.0.0.1', () => console.error(`serving ${root} on http://127.0.0.1:${port}/`));
