// Stand-in for the point-of-sale (WebPOS) web API that DataAccess/PosDataAccess.cs calls:
// POST jwt, GET getServiceItemList, POST getItemDetailsForTranquility,
// POST calculateMembershipSchemeDiscount, POST SaveTransactionWrapper, GET getDivisionList.
// Users, outlets (divisions), items and schemes come from pos-data.json; tokens and proforma numbers are kept in memory.
const http = require('node:http');
const crypto = require('node:crypto');
const data = require('./pos-data.json');

const round2 = (n) => Math.round(n * 100) / 100;
const tokens = new Map();          // token -> user
const seq = {};                    // db -> last proforma number

function reply(res, code, body) {
  res.writeHead(code, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}
const fail = (res, code, message) => reply(res, code, { status: 'error', message });
const rateOf = (item, branch) => (item.rates && item.rates[branch] != null ? item.rates[branch] : item.RATE_A);

function schemeFor(customerId) {
  return data.schemes.find((s) => s.members && s.members.includes(String(customerId)))
    || data.schemes.find((s) => !s.members);
}

const routes = {
  'POST jwt': (body, res) => {
    const user = data.users.find((u) => u.username === body.username && u.password === body.password);
    if (!user) return fail(res, 401, 'Invalid username or password');
    const token = crypto.randomBytes(24).toString('hex');
    tokens.set(token, user);
    reply(res, 200, { status: 'ok', token });
  },
  'GET getServiceItemList': (body, res) => reply(res, 200, {
    status: 'ok',
    result: data.items.map(({ MCODE, MENUCODE, DESCA }) => ({ MCODE, MENUCODE, DESCA })),
  }),
  'POST getItemDetailsForTranquility': (body, res) => {
    const result = [];
    for (const { mcode } of body.items || []) {
      const item = data.items.find((i) => i.MCODE === mcode);
      if (item) result.push({ mcode, mrp: rateOf(item, body.branch), imagePath: item.image || null });
    }
    reply(res, 200, { status: 'ok', result });
  },
  // Two callers: the cart sends {CUSID, items[{IMCODE}], branchId, amount}; the check-out sends
  // {walkInCUSID, currentDate[{MCODE}], mCode (the branch), balanceAmount}.
  'POST calculateMembershipSchemeDiscount': (body, res) => {
    const customer = body.CUSID ?? body.walkInCUSID;
    const branch = body.branchId ?? body.mCode;
    const codes = (body.items || body.currentDate || []).map((i) => i.IMCODE ?? i.MCODE);
    const scheme = schemeFor(customer);
    const vat = (data.vatRate ?? 13) / 100;
    let grandTotal = 0;
    const result = [];
    for (const code of codes) {
      const item = data.items.find((i) => i.MCODE === code);
      if (!item) continue;
      const rate = rateOf(item, branch);
      let dis = 0;
      if (scheme) dis = scheme.DISMODE === 'PERCENT' ? round2((rate * scheme.value) / 100) : Math.min(scheme.value, rate);
      grandTotal += round2((rate - dis) * (1 + vat));
      result.push({ MCODE: item.MCODE, BASEUNIT: item.BASEUNIT, RATE_A: rate, DISAMOUNT: dis });
    }
    grandTotal = round2(grandTotal);
    // With a gift-card balance, result2 is the part of it the bill uses; otherwise the grand total.
    const result2 = body.balanceAmount != null ? Math.min(Number(body.balanceAmount) || 0, grandTotal) : grandTotal;
    reply(res, 200, { status: 'ok', result, result2 });
  },
  'POST SaveTransactionWrapper': (body, res, user) => {
    if (!data.divisions.some((d) => d.db === user.db && d.INITIAL === body.branchCode)) {
      return fail(res, 400, `Branch ${body.branchCode} is not a division of ${user.db}`);
    }
    if (!Array.isArray(body.items) || body.items.length === 0) return fail(res, 400, 'A proforma needs at least one item');
    const unknown = body.items.find((p) => !data.items.some((i) => i.MCODE === p.MCODE));
    if (unknown) return fail(res, 400, `Unknown item ${unknown.MCODE}`);
    seq[user.db] = (seq[user.db] || 0) + 1;
    const RefNo = `${body.voucherType || 'PP'}${seq[user.db]}-${body.branchCode}`;
    console.log(`pos: proforma ${RefNo} for ${body.customerName} (${body.items.length} items)`);
    reply(res, 200, { status: 'ok', result: { RefNo } });
  },
  // A bare array: PosDataAccess reads it as List<CompanyDTO>.
  'GET getDivisionList': (body, res, user) => reply(res, 200,
    data.divisions.filter((d) => d.db === user.db).map(({ INITIAL, NAME, COMADD, TELA }) => ({ INITIAL, NAME, COMADD, TELA }))),
};

function start(port) {
  const server = http.createServer((req, res) => {
    let raw = '';
    req.on('data', (c) => { raw += c; });
    req.on('end', () => {
      const name = req.url.split('?')[0].split('/').filter(Boolean).pop() || '';
      const route = routes[`${req.method} ${name}`];
      if (!route) return fail(res, 404, `No endpoint ${req.method} ${req.url}`);
      let body = {};
      try { body = raw ? JSON.parse(raw) : {}; } catch { return fail(res, 400, 'Body is not JSON'); }
      let user = null;
      if (name !== 'jwt') {
        user = tokens.get((req.headers.authorization || '').replace(/^Bearer\s+/i, ''));
        if (!user) return fail(res, 401, 'Invalid or missing token');
      }
      route(body, res, user);
    });
  });
  server.listen(port, () => console.log(`pos: listening on ${port}`));
  return server;
}

module.exports = { start };
