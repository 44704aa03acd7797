// Stand-in for the Sparrow SMS gateway (api.sparrowsms.com) that ScheduleController.sendSMS and
// SMSController.getSmsCredit call: GET <prefix>/v2/sms/?token&from&to&text and GET <prefix>/v2/credit/?token.
// The token, the sender identities and the starting credit come from sms-data.json; sent messages are kept in memory.
const http = require('node:http');
const data = require('./sms-data.json');

const sent = [];                   // every message accepted
let credit = data.credit;
let consumed = 0;
let lastId = 0;

function reply(res, code, body) {
  res.writeHead(code, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}
// Sparrow answers errors with HTTP 403 (400 for bad input) and a numeric response_code.
const fail = (res, http, code, response) => reply(res, http, { response_code: code, response });
const validMobile = (n) => /^(\+?977-?)?9\d{9}$/.test(n);

function send(q, res) {
  const to = (q.get('to') || '').split(',').map((n) => n.trim()).filter(Boolean);
  const from = q.get('from');
  const text = q.get('text');
  if (!q.get('token') || !from || !to.length || text == null) return fail(res, 400, 1000, 'A required field is missing');
  if (q.get('token') !== data.token) return fail(res, 403, 1002, 'Invalid Token');
  if (!data.senders.includes(from)) return fail(res, 403, 1008, 'Invalid Sender');
  if (!text.trim()) return fail(res, 400, 1010, 'Text cannot be empty');
  const receivers = to.filter(validMobile);
  if (!receivers.length) return fail(res, 400, 1011, 'No valid receiver');
  if (credit < receivers.length) return fail(res, 403, 1013, 'Insufficient Credits');
  credit -= receivers.length;
  consumed += receivers.length;
  const message_id = ++lastId;
  for (const mobile of receivers) sent.push({ message_id, from, to: mobile, text, at: new Date().toISOString() });
  console.log(`sms: #${message_id} from ${from} to ${receivers.join(',')}: ${text}`);
  reply(res, 200, { count: receivers.length, response_code: 200, response: `${receivers.length} mesages has been queued.`,
    message_id, credit_consumed: receivers.length, credit_available: credit });
}

function creditInfo(q, res) {
  if (q.get('token') !== data.token) return fail(res, 403, 1002, 'Invalid Token');
  reply(res, 200, { credits_available: credit, credits_consumed: consumed, last_balance_added: data.credit,
    messages_sent: sent.length, response_code: 200 });
}

function start(port) {
  const server = http.createServer((req, res) => {
    const [path, query = ''] = req.url.split('?');
    const q = new URLSearchParams(query);
    if (req.method === 'GET' && /\/v2\/sms\/?$/.test(path)) return send(q, res);
    if (req.method === 'GET' && /\/v2\/credit\/?$/.test(path)) return creditInfo(q, res);
    fail(res, 404, 404, `No endpoint ${req.method} ${path}`);
  });
  server.listen(port, () => console.log(`sms: listening on ${port}`));
  return server;
}

module.exports = { start };
