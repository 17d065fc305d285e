// Stand-in for the OPC UA server the client names (Kepware): serves the folders and variables of an
// address-space JSON file over TCP, one JSON object per line (the protocol of stubs/Opc.Ua).
// Usage: node stubs/opcua-server.js FILE [PORT]   (127.0.0.1, default port 49320)
// The file is read again on every request, so an edited value shows up at the next read.
'use strict';
const fs = require('fs');
const net = require('net');
const path = require('path');
const readline = require('readline');

const file = path.resolve(process.argv[2] || path.join(__dirname, 'address-space.json'));
const port = Number(process.argv[3] || 49320);
const CURRENT_TIME = 'i=2258';

function load() {
    const space = JSON.parse(fs.readFileSync(file, 'utf8'));
    const nodes = new Map();
    const add = (parentId, item, prefix) => {
        const id = `ns=2;s=${prefix}${item.name}`;
        nodes.set(id, item);
        nodes.get(parentId).refs.push({ nodeId: id, displayName: item.name, nodeClass: item.children ? 'Object' : 'Variable' });
        item.refs = [];
        (item.children || []).forEach(child => add(id, child, `${prefix}${item.name}.`));
    };
    nodes.set('i=85', { refs: [] });
    (space.objects || []).forEach(item => add('i=85', item, ''));
    return { space, nodes };
}

function trusts(space, certificate) {
    const folder = path.resolve(path.dirname(file), space.trustedFolder || 'trusted');
    if (!certificate || !fs.existsSync(folder)) return false;
    const der = Buffer.from(certificate, 'base64');
    return fs.readdirSync(folder).some(name => fs.readFileSync(path.join(folder, name)).equals(der));
}

function handle(request, state) {
    const { space, nodes } = load();
    switch (request.op) {
        case 'endpoints':
            return { endpoints: space.endpoints || ['None'] };
        case 'createSession':
            if (!(space.endpoints || ['None']).includes(request.securityMode))
                return { error: 'BadSecurityChecksFailed', message: `No endpoint with SecurityMode ${request.securityMode}` };
            if (request.securityMode !== 'None' && !trusts(space, request.certificate))
                return { error: 'BadCertificateUntrusted', message: 'The client certificate is not trusted by the server' };
            state.session = true;
            return { ok: true };
        case 'browse':
        case 'read':
            if (!state.session) return { error: 'Bad', message: 'No session' };
            if (request.op === 'browse') {
                const node = nodes.get(request.nodeId);
                return node ? { references: node.refs } : { error: 'BadNodeIdUnknown', message: `Unknown node ${request.nodeId}` };
            }
            const now = new Date().toISOString();
            return {
                results: request.nodeIds.map(id => {
                    if (id === CURRENT_TIME) return { value: now, status: 'Good', sourceTimestamp: now, serverTimestamp: now };
                    const node = nodes.get(id);
                    return node && !node.children
                        ? { value: node.value, status: 'Good', sourceTimestamp: now, serverTimestamp: now }
                        : { value: null, status: 'BadNodeIdUnknown', serverTimestamp: now };
                })
            };
        default:
            return { error: 'Bad', message: `Unknown operation ${request.op}` };
    }
}

const server = net.createServer(socket => {
    const state = { session: false };
    socket.on('error', () => {});
    readline.createInterface({ input: socket }).on('line', line => {
        let request;
        try {
            request = JSON.parse(line);
        } catch (e) {
            socket.write(JSON.stringify({ error: 'Bad', message: e.message }) + '\n');
            return;
        }
        if (request.op === 'close') {
            socket.end();
            return;
        }
        let reply;
        try {
            reply = handle(request, state);
        } catch (e) {
            reply = { error: 'Bad', message: e.message };
        }
        socket.write(JSON.stringify(reply) + '\n');
    });
});
server.listen(port, '127.0.0.1', () => console.log(`OPC UA stand-in listening on opc.tcp://127.0.0.1:${port}`));
