// Stand-in for the service: listens on 127.0.0.1 (--port N, else a free port), starts the tray,
// opens windows on request and reports a window that failed in the tray's next notice.
const http = require('http'), path = require('path'), { spawn } = require('child_process');
const exe = path.join(__dirname, '..', 'Launcher.exe');
const i = process.argv.indexOf('--port');
const port = i > 0 ? +process.argv[i + 1] : 0;
let notice = '';

function launch(args) {
  return spawn('mono', [exe, ...args], { stdio: 'ignore' });
}

function body(req) {
  return new Promise(done => { let s = ''; req.on('data', d => s += d); req.on('end', () => done(s)); });
}

const server = http.createServer(async (req, res) => {
  const url = 'http://127.0.0.1:' + server.address().port + '/';
  const json = o => { res.setHeader('Content-Type', 'application/json'); res.end(JSON.stringify(o)); };
  if (req.method == 'GET' && req.url == '/api/tray') { json({ notice }); notice = ''; }
  else if (req.method == 'POST' && req.url == '/api/window/open') {
    let hash = '';
    try { hash = JSON.parse(await body(req)).hash || ''; } catch (e) { }
    launch(['--window', url + hash, path.join(process.cwd(), 'window')])
      .on('exit', code => { if (code) notice = 'The window exited with code ' + code + '.'; });
    json({});
  }
  else if (req.method == 'POST' && req.url == '/api/quit') { json({}); res.on('finish', () => process.exit(0)); }
  else if (req.method == 'GET' && req.url == '/') {
    res.setHeader('Content-Type', 'text/html');
    res.end('<!doctype html><title>Service</title><p>The service runs at ' + url + '</p>');
  }
  else { res.statusCode = 404; res.end(); }
});
server.listen(port, '127.0.0.1', () => launch(['--tray', String(server.address().port)]));
