// Stand-in for the client's cloud backend. Usage: node stubs/cloud-server.js [DATA] [PORT]
// (127.0.0.1, default port 5080; DATA defaults to stubs/cloud-data.json). It keeps the published tag
// inventory per agent and server, answers the managed tag records for it (a new tag with the model's
// defaults, so inactive), lets a record's fields be set (what the cloud's tag manager page does),
// answers update checks from the releases DATA lists and serves their installer files.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');

const dataFile = path.resolve(process.argv[2] || path.join(__dirname, 'cloud-data.json'));
const port = Number(process.argv[3] || 5080);
const records = new Map(); // "agent|server" -> Map(nodeId -> record)

const newRecord = (nodeId, displayName) => ({
    NodeId: nodeId, DisplayName: displayName, DataType: 'string', Group: 'Internal', Priority: 'Normal',
    IsActive: false, LocalEnabled: false, CloudEnabled: false, ReportEnabled: false, AlarmEnabled: false,
    SendMode: 'OnChangeAndInterval', IntervalSeconds: 30, Deadband: 0, RetentionDays: 90
});

const compareVersions = (a, b) => {
    const x = a.split('.').map(Number), y = b.split('.').map(Number);
    for (let i = 0; i < Math.max(x.length, y.length); i++)
        if ((x[i] || 0) !== (y[i] || 0)) return (x[i] || 0) - (y[i] || 0);
    return 0;
};

function route(req, url, body) {
    const tags = url.pathname.match(/^\/api\/agents\/([^/]+)\/tags\/(inventory|managed)$/);
    if (tags) {
        const key = `${decodeURIComponent(tags[1])}|${body.serverUrl || url.searchParams.get('serverUrl')}`;
        if (!records.has(key)) records.set(key, new Map());
        const known = records.get(key);
        if (tags[2] === 'inventory' && req.method === 'POST') {
            body.tags.forEach(t => known.has(t.nodeId) || known.set(t.nodeId, newRecord(t.nodeId, t.displayName)));
            return [200, { published: body.tags.length }];
        }
        if (req.method === 'GET') return [200, [...known.values()]];
        const record = known.get(body.nodeId);
        if (!record) return [404, { error: `unknown tag ${body.nodeId}` }];
        Object.keys(body).filter(k => k in record).forEach(k => { record[k] = body[k]; });
        return [200, record];
    }
    if (url.pathname === '/api/client-updates/check') {
        const channel = url.searchParams.get('channel') || 'stable';
        const current = url.searchParams.get('currentVersion') || '0';
        const latest = JSON.parse(fs.readFileSync(dataFile, 'utf8')).releases
            .filter(r => r.channel === channel && compareVersions(r.version, current) > 0)
            .sort((a, b) => compareVersions(b.version, a.version))[0];
        if (!latest) return [200, { UpdateAvailable: false, Mandatory: false, LatestVersion: current, Channel: channel }];
        const installer = path.resolve(path.dirname(dataFile), latest.installer);
        return [200, {
            UpdateAvailable: true, Mandatory: !!latest.mandatory, LatestVersion: latest.version, Channel: channel,
            ReleaseNotes: latest.notes, DownloadUrl: `http://${req.headers.host}/installers/${path.basename(installer)}`,
            Sha256: crypto.createHash('sha256').update(fs.readFileSync(installer)).digest('hex')
        }];
    }
    return [404, { error: 'not found' }];
}

http.createServer((req, res) => {
    const url = new URL(req.url, `http://${req.headers.host}`);
    if (req.method === 'GET' && url.pathname.startsWith('/installers/')) {
        const file = path.join(path.dirname(dataFile), 'installers', path.basename(url.pathname));
        if (!fs.existsSync(file)) { res.writeHead(404); res.end(); return; }
        res.writeHead(200, { 'Content-Type': 'application/octet-stream' });
        res.end(fs.readFileSync(file));
        return;
    }
    let text = '';
    req.on('data', chunk => { text += chunk; });
    req.on('end', () => {
        let status, reply;
        try {
            [status, reply] = route(req, url, text ? JSON.parse(text) : {});
        } catch (e) {
            [status, reply] = [400, { error: e.message }];
        }
        res.writeHead(status, { 'Content-Type': 'application/json' });
        res.end(JSON.stringify(reply));
    });
}).listen(port, '127.0.0.1', () => console.log(`Cloud backend stand-in listening on http://127.0.0.1:${port}`));
