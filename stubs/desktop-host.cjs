/*
 * Stand-in for the bundled connector that the window starts as `node.exe desktop-host.cjs`. It
 * serves the rental session of client-app.cjs over HTTP on a free loopback port, prints its base
 * URL as its first output line, and exits when its standard input closes.
 */
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const { createService, Refusal } = require('./client-app.cjs');

const service = createService(JSON.parse(fs.readFileSync(path.join(__dirname, 'cliente-publico.json'), 'utf8')));
const routes = {
  'GET /state': () => service.state(),
  'POST /login': (body) => service.login(body.token),
  'POST /connect': (body) => service.connect(body.id),
  'POST /stop': () => service.stop(),
  // Only tests call these two: paying a token, and another customer taking a box.
  'POST /test/paid': (body) => service.markPaid(body.token),
  'POST /test/reserve': (body) => service.reserve(body.id),
};

const server = http.createServer((request, response) => {
  let text = '';
  request.setEncoding('utf8');
  request.on('data', (chunk) => { text += chunk; });
  request.on('end', () => {
    let status = 200;
    let result;
    try {
      const route = routes[request.method + ' ' + request.url];
      if (!route) throw new Refusal(404, 'Rota desconhecida.');
      result = route(text ? JSON.parse(text) : {});
    } catch (error) {
      status = error instanceof Refusal ? error.status : 400;
      result = { error: error instanceof Refusal ? error.message : 'Pedido inválido.' };
    }
    response.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
    response.end(JSON.stringify(result));
  });
});

server.listen(0, '127.0.0.1', () => {
  process.stdout.write('http://127.0.0.1:' + server.address().port + '/\n');
});
process.stdin.on('end', () => process.exit(0));
process.stdin.resume();
