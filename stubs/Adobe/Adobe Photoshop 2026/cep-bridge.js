// 替身：代替插件在 Photoshop 里起的本地「写入 PS」桥（本机没有 Photoshop）。
// 在 127.0.0.1 的空闲端口上监听，把端口和随机令牌写进 LocalApplicationData\EvderexAI\cep_bridge.json，
// POST /eval：令牌不对回 403；否则在沙箱里（只有一个小小的 app 对象）把脚本当 JavaScript 运行，
// 成功回 200 和结果文本，出错回 500 和错误信息。
const http = require('http');
const fs = require('fs');
const path = require('path');
const os = require('os');
const vm = require('vm');
const crypto = require('crypto');

const token = crypto.randomBytes(16).toString('hex');
const dataDir = path.join(process.env.XDG_DATA_HOME || path.join(os.homedir(), '.local', 'share'), 'EvderexAI');
const app = { name: 'Photoshop', version: '27.0', documents: [] };

const server = http.createServer((req, res) => {
  let body = '';
  req.setEncoding('utf8');
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    if (req.method !== 'POST' || req.url !== '/eval') { res.writeHead(404); res.end(); return; }
    if (req.headers['x-hsb-token'] !== token) { res.writeHead(403); res.end('forbidden'); return; }
    let status = 200, text;
    try { text = String(vm.runInNewContext(body, { app }, { timeout: 5000 })); }
    catch (e) { status = 500; text = e && e.message ? e.message : String(e); }
    res.writeHead(status, { 'Content-Type': 'text/plain; charset=utf-8' });
    res.end(text);
    console.log('eval', status, JSON.stringify(body), '->', JSON.stringify(text));
  });
});

server.listen(0, '127.0.0.1', () => {
  fs.mkdirSync(dataDir, { recursive: true });
  const file = path.join(dataDir, 'cep_bridge.json');
  fs.writeFileSync(file, JSON.stringify({ port: server.address().port, token }));
  console.log('PS 桥替身已启动：127.0.0.1:' + server.address().port + '，' + file);
});
