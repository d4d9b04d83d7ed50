/*
 * Stand-in for the rental service behind the connector: a server that checks that a token was
 * paid and commands the remote boxes. Here it keeps one customer's session in memory over the
 * boxes in cliente-publico.json: login -> ready -> connecting -> connected -> ended. The time a
 * token buys starts when it is first accepted and keeps running after stop. No token starts out
 * paid; only a test's own call, markPaid, may pay one. The last refusal stays in the state's error
 * until a request succeeds, so the window keeps showing it.
 */
'use strict';

class Refusal extends Error {
  constructor(status, message) { super(message); this.status = status; }
}

const CONNECT_DELAY_MS = 2000;

function createService(data) {
  const boxes = data.boxes.map((b) => ({ id: String(b.id), name: String(b.name), holder: null }));
  const paid = new Set();
  const expiries = new Map();
  const session = { phase: 'login', token: null, box: null, stage: '', error: '' };
  let pending = null;

  function release() {
    if (session.box) session.box.holder = null;
    session.box = null;
    clearTimeout(pending);
  }
  function expireIfDue() {
    if (session.token && session.phase !== 'login' && session.phase !== 'ended' && Date.now() >= expiries.get(session.token)) {
      release();
      session.phase = 'ended';
      session.error = 'O tempo deste token terminou.';
    }
  }
  function find(id) {
    return boxes.find((b) => b.id === String(id));
  }
  function refuse(status, message) {
    session.error = message;
    return new Refusal(status, message);
  }
  function expect(...phases) {
    expireIfDue();
    if (!phases.includes(session.phase)) throw refuse(409, 'Operação indisponível neste momento.');
  }

  return {
    state() {
      expireIfDue();
      const out = { phase: session.phase, boxes: boxes.map((b) => ({ id: b.id, name: b.name, status: b.holder ? 'reserved' : 'unreserved' })) };
      if (session.box) out.name = session.box.name;
      if (session.token && session.phase !== 'login') out.expiresAt = expiries.get(session.token);
      if (session.phase === 'connecting') out.stage = session.stage;
      if (session.error) out.error = session.error;
      return out;
    },
    login(token) {
      expect('login', 'ended');
      token = String(token || '');
      if (!paid.has(token)) throw refuse(403, 'Token não encontrado ou pagamento não confirmado.');
      if (!expiries.has(token)) expiries.set(token, Date.now() + data.minutes * 60000);
      if (Date.now() >= expiries.get(token)) throw refuse(403, 'O tempo deste token terminou.');
      Object.assign(session, { phase: 'ready', token, error: '' });
      return { phase: session.phase };
    },
    connect(id) {
      expect('ready');
      const box = find(id);
      if (!box) throw refuse(404, 'Box não encontrada.');
      if (box.holder) throw refuse(409, 'Esta box já está em uso. Escolha outra.');
      box.holder = session.token;
      Object.assign(session, { phase: 'connecting', box, stage: 'Preparando a box e o USB remoto…', error: '' });
      pending = setTimeout(() => { if (session.phase === 'connecting') session.phase = 'connected'; }, CONNECT_DELAY_MS);
      return { phase: session.phase };
    },
    stop() {
      expect('ready', 'connecting', 'connected');
      release();
      Object.assign(session, { phase: 'ended', error: '' });
      return { phase: session.phase };
    },
    markPaid(token) { paid.add(String(token)); return {}; },
    reserve(id) {
      const box = find(id);
      if (!box) throw new Refusal(404, 'Box não encontrada.');
      box.holder = box.holder || 'outro cliente';
      return {};
    },
  };
}

module.exports = { createService, Refusal };
