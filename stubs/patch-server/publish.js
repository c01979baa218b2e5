// Stand-in for the game's patch publisher: turns a folder of game files into the folder the
// launcher reads from the patch server (manifest.json format 1, manifest.json.sig, blobs/),
// plus the site API's news.json and status.json if they are missing.
// The RSA 2048 key is made on first use and kept in key.pem beside this script (git-ignored).
//
//   node publish.js GAME_DIR OUT_DIR [--version V] [--serial N] [--args "..."] [--keep PATH]...
//        [--delete PATH]... [--note TEXT]... [--launcher EXE --launcher-version V]
//   node publish.js --pubkey        prints only the public key (base64url modulus, the form PatchPublicKey takes)
'use strict';
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const zlib = require('zlib');

const KEY_FILE = path.join(__dirname, 'key.pem');

function loadKey() {
    if (!fs.existsSync(KEY_FILE)) {
        const { privateKey } = crypto.generateKeyPairSync('rsa', { modulusLength: 2048, publicExponent: 0x10001 });
        fs.writeFileSync(KEY_FILE, privateKey.export({ type: 'pkcs8', format: 'pem' }), { mode: 0o600 });
    }
    const key = crypto.createPrivateKey(fs.readFileSync(KEY_FILE));
    return { key, modulus: crypto.createPublicKey(key).export({ format: 'jwk' }).n };
}

function parseArgs(argv) {
    const o = { pos: [], keep: [], delete: [], note: [] };
    for (let i = 0; i < argv.length; i++) {
        const a = argv[i];
        if (!a.startsWith('--')) { o.pos.push(a); continue; }
        const name = a.slice(2);
        if (name === 'pubkey') { o.pubkey = true; continue; }
        const value = argv[++i];
        if (Array.isArray(o[name])) o[name].push(value); else o[name] = value;
    }
    return o;
}

function listFiles(root, rel = '') {
    let out = [];
    for (const e of fs.readdirSync(path.join(root, rel), { withFileTypes: true })) {
        const r = rel ? rel + '/' + e.name : e.name;
        if (e.isDirectory()) { if (r !== 'launcher') out = out.concat(listFiles(root, r)); } // launcher/ is the launcher's own folder
        else if (e.isFile()) out.push(r);
    }
    return out.sort();
}

// Writes the blob (gzip where smaller) once per content and returns the manifest entry fields.
function blob(outDir, file) {
    const data = fs.readFileSync(file);
    const sha256 = crypto.createHash('sha256').update(data).digest('hex');
    const gzData = zlib.gzipSync(data, { level: 9 });
    const gz = gzData.length < data.length;
    const target = path.join(outDir, 'blobs', sha256.slice(0, 2), sha256);
    if (!fs.existsSync(target)) {
        fs.mkdirSync(path.dirname(target), { recursive: true });
        fs.writeFileSync(target, gz ? gzData : data);
    }
    return { size: data.length, sha256, csize: gz ? gzData.length : data.length, gz };
}

function writeAtomic(file, data) {
    fs.writeFileSync(file + '.tmp', data);
    fs.renameSync(file + '.tmp', file);
}

const o = parseArgs(process.argv.slice(2));
const { key, modulus } = loadKey();
if (o.pubkey) { console.log(modulus); process.exit(0); }
if (o.pos.length !== 2) { console.error('usage: node publish.js GAME_DIR OUT_DIR [options] | --pubkey'); process.exit(2); }

const [gameDir, outDir] = o.pos;
fs.mkdirSync(outDir, { recursive: true });
const serial = o.serial ? Number(o.serial) : Math.floor(Date.now() / 1000);
const keep = new Set(o.keep.map(p => p.replace(/\\/g, '/')));
const manifest = {
    format: 1,
    serial,
    version: o.version || String(serial),
    created: new Date().toISOString(),
    game: { exe: 'Neuz.exe', args: o.args || '' },
    files: listFiles(gameDir).map(p => ({ path: p, ...blob(outDir, path.join(gameDir, p)), keep: keep.has(p) })),
    delete: o.delete.map(p => p.replace(/\\/g, '/')),
    notes: o.note,
};
if (o.launcher) manifest.launcher = { ...blob(outDir, o.launcher), version: o['launcher-version'] || '' };

const bytes = Buffer.from(JSON.stringify(manifest, null, 2));
const sig = crypto.sign('sha256', bytes, key).toString('base64'); // RSA PKCS#1 v1.5, SHA-256
writeAtomic(path.join(outDir, 'manifest.json'), bytes);
writeAtomic(path.join(outDir, 'manifest.json.sig'), sig);

// Site API stand-in (AppInfo.ApiUrl / StatusUrl): written once, edit by hand.
const news = path.join(outDir, 'news.json'), status = path.join(outDir, 'status.json');
if (!fs.existsSync(news)) fs.writeFileSync(news, JSON.stringify({ news: [
    { title: 'Тестовый сервер открыт', date: new Date().toISOString().slice(0, 10), url: 'https://game.example/news/1' }] }, null, 2));
if (!fs.existsSync(status)) fs.writeFileSync(status, JSON.stringify({ online: true, players: 42 }, null, 2));

const total = manifest.files.reduce((s, f) => s + f.size, 0);
console.error(`manifest ${manifest.version} (serial ${serial}): ${manifest.files.length} files, ${total} bytes` +
    (manifest.launcher ? `, launcher ${manifest.launcher.version}` : '') + ` -> ${outDir}`);
console.log(modulus);
