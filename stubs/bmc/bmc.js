// Stand-in for a server's BMC (baseboard management controller): a small HTTPS Redfish server.
// Usage: node bmc.js <loopback address> <user> <password> [port]
// Serves the Redfish tree of tree.json: /redfish/v1 without credentials, every other path with Basic
// credentials (401 without the right ones), 404 for unknown paths, PATCH merges its body into the
// resource, POST to an action target answers 200. The licence it lists is never SFT-DCMS-SINGLE.
'use strict';
const https = require('https');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { execFileSync } = require('child_process');

const [address, user, password, port = '443'] = process.argv.slice(2);
const tree = JSON.parse(fs.readFileSync(path.join(__dirname, 'tree.json'), 'utf8'));

// self-signed certificate made at start
const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'bmc-'));
execFileSync('openssl', ['req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '1', '-subj', '/CN=' + address,
    '-keyout', path.join(dir, 'key.pem'), '-out', path.join(dir, 'cert.pem')], { stdio: 'ignore' });

// action targets: every "target" under an "Actions" object
const actions = new Set();
function findTargets(obj) {
    for (const value of Object.values(obj)) {
        if (value && typeof value === 'object') {
            if (typeof value.target === 'string') actions.add(value.target);
            findTargets(value);
        }
    }
}
for (const res of Object.values(tree)) if (res.Actions) findTargets(res.Actions);

function merge(target, patch) {
    for (const [key, value] of Object.entries(patch)) {
        if (value && typeof value === 'object' && !Array.isArray(value) && target[key] && typeof target[key] === 'object')
            merge(target[key], value);
        else
            target[key] = value;
    }
}

function answer(res, code, body) {
    res.writeHead(code, { 'Content-Type': 'application/json', 'WWW-Authenticate': 'Basic realm="BMC"' });
    res.end(JSON.stringify(body));
}

const server = https.createServer({
    key: fs.readFileSync(path.join(dir, 'key.pem')),
    cert: fs.readFileSync(path.join(dir, 'cert.pem'))
}, (req, res) => {
    let body = '';
    req.on('data', chunk => body += chunk);
    req.on('end', () => {
        const oid = req.url.split('?')[0].replace(/\/+$/, '');
        const message = text => ({ '@odata.type': '#Message.v1_1_1.Message', Message: text });
        if (oid !== '/redfish/v1') {
            const expected = 'Basic ' + Buffer.from(user + ':' + password).toString('base64');
            if (req.headers.authorization !== expected) return answer(res, 401, message('Unauthorized'));
        }
        if (req.method === 'POST' && actions.has(oid)) return answer(res, 200, message('Action ' + oid + ' done'));
        const resource = tree[oid];
        if (!resource) return answer(res, 404, message('Not found: ' + oid));
        if (req.method === 'PATCH') {
            try {
                merge(resource, JSON.parse(body));
            } catch (e) {
                return answer(res, 400, message(e.message));
            }
        } else if (req.method !== 'GET') {
            return answer(res, 405, message('Method not allowed'));
        }
        answer(res, 200, resource);
    });
});

server.listen(Number(port), address, () => console.log('BMC listening on https://' + address + ':' + port));
process.on('SIGTERM', () => process.exit(0));
process.on('exit', () => fs.rmSync(dir, { recursive: true, force: true }));
