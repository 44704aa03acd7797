// Stand-in for the loyalty (membership and gift card) API that DataAccess/LoyaltyDataAccess.cs calls:
// GET GetMemberDetailFromId, GET GetAllMemberList, GET getPaginatedCustomerList,
// POST CreateLoyaltyMemberFromAppointX, POST UpdateLoyaltyMemberFromAppointX, POST GiftCardValidation.
// The client credentials, first members and gift cards come from loyalty-data.json; members are kept in memory.
const http = require('node:http');
const data = require('./loyalty-data.json');

const members = JSON.parse(JSON.stringify(data.members));
const headerOf = { xClientId: 'x-clientid', xApiKey: 'x-api-key', xApiSecret: 'x-api-secret', xCompanyId: 'x-companyid', Referer: 'referer' };
const noSlash = (s) => String(s || '').replace(/\/+$/, '');

function reply(res, code, body) {
  res.writeHead(code, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}
const ok = (res, result) => reply(res, 200, { status: 'ok', result });
const fail = (res, code, message) => reply(res, code, { status: 'error', message });
const view = (m) => ({ ...m, memName: `${m.fname || ''} ${m.lname || ''}`.trim() });

// Filters arrive as [{'Field':'fname','Value':'Asha'}] (single quotes) or as plain JSON.
function parseFilters(text) {
  if (!text) return [];
  try { return JSON.parse(text); } catch { /* single-quoted form */ }
  return [...text.matchAll(/'Field'\s*:\s*'([^']*)'\s*,\s*'Value'\s*:\s*'(.*?)'\s*}/g)].map((m) => ({ Field: m[1], Value: m[2] }));
}
function matches(m, { Field, Value }) {
  const want = String(Value ?? '').toLowerCase();
  if (Field === 'fname') return view(m).memName.toLowerCase().includes(want);
  if (Field === 'memid') return String(m.memid).toLowerCase() === want;
  return String(m[Field] ?? '').toLowerCase().includes(want);
}
function saveCheck(res, body, self) {
  if (!body.fname) return fail(res, 400, 'First name is required'), false;
  if (!body.mob) return fail(res, 400, 'Mobile number is required'), false;
  if (members.some((m) => m !== self && m.mob === body.mob)) return fail(res, 409, `Mobile ${body.mob} belongs to another member`), false;
  return true;
}

const routes = {
  'GET GetMemberDetailFromId': (q, body, res) => {
    const m = members.find((x) => x.memid === q.get('id'));
    return m ? ok(res, view(m)) : fail(res, 404, `Member ${q.get('id')} not found`);
  },
  'GET GetAllMemberList': (q, body, res) => ok(res, members.map(view)),
  'GET getPaginatedCustomerList': (q, body, res) => {
    const page = Math.max(1, parseInt(q.get('currentPage'), 10) || 1);
    const size = Math.max(1, parseInt(q.get('maxResultCount'), 10) || 10);
    const filters = parseFilters(q.get('Filters'));
    const found = members.filter((m) => filters.every((f) => matches(m, f))).map(view)
      .sort((a, b) => a.memName.localeCompare(b.memName));
    ok(res, { TotalCount: found.length, Data: found.slice((page - 1) * size, page * size) });
  },
  'POST CreateLoyaltyMemberFromAppointX': (q, body, res) => {
    if (!saveCheck(res, body, null)) return;
    const memid = body.memid || String(Date.now());
    if (members.some((m) => m.memid === memid)) return fail(res, 409, `Member ${memid} already exists`);
    members.push({ ...body, memid, registerDate: body.registerDate || new Date().toISOString() });
    console.log(`loyalty: member ${memid} created`);
    reply(res, 200, memid);   // LoyaltyDataAccess reads the body as a JSON string
  },
  'POST UpdateLoyaltyMemberFromAppointX': (q, body, res) => {
    // The caller sets memid from the (possibly new) mobile, so the old mobile, when sent, finds the member.
    const m = body.oldmob ? members.find((x) => x.mob === body.oldmob) : members.find((x) => x.memid === body.memid);
    if (!m) return fail(res, 404, `Member ${body.memid} not found`);
    if (!saveCheck(res, body, m)) return;
    Object.assign(m, { ...body, memid: m.memid, registerDate: m.registerDate });
    console.log(`loyalty: member ${m.memid} updated`);
    reply(res, 200, m.memid);
  },
  'POST GiftCardValidation': (q, body, res) => {
    const card = data.giftCards.find((g) => g.gcno === body.gcno);
    if (!card) return fail(res, 404, `Gift card ${body.gcno} not found`);
    if (card.expiry && new Date(card.expiry) < new Date()) return fail(res, 400, `Gift card ${body.gcno} has expired`);
    const redeem = Number(body.redeemAmount) || 0;
    if (redeem > card.balance) return fail(res, 400, `Gift card ${body.gcno} has only ${card.balance} left`);
    ok(res, { gcno: card.gcno, value: card.balance, expiry: card.expiry, redeemAmount: redeem });
  },
};

function start(port) {
  const server = http.createServer((req, res) => {
    let raw = '';
    req.on('data', (c) => { raw += c; });
    req.on('end', () => {
      const [path, query = ''] = req.url.split('?');
      const route = routes[`${req.method} ${path.split('/').filter(Boolean).pop() || ''}`];
      if (!route) return fail(res, 404, `No endpoint ${req.method} ${path}`);
      const wrong = Object.keys(headerOf).find((k) => noSlash(req.headers[headerOf[k]]) !== noSlash(data.client[k]));
      if (wrong) return fail(res, 401, `Invalid client credentials (${headerOf[wrong]})`);
      let body = {};
      try { body = raw ? JSON.parse(raw) : {}; } catch { return fail(res, 400, 'Body is not JSON'); }
      route(new URLSearchParams(query), body, res);
    });
  });
  server.listen(port, () => console.log(`loyalty: listening on ${port}`));
  return server;
}

module.exports = { start };
