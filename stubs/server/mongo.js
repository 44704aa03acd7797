// Stands in for the MongoDB server of the SPA API: a MongoDB wire-protocol server on this machine
// that keeps every database in memory (nothing is written to disk). It answers the .NET driver's
// OP_QUERY handshake and the OP_MSG commands the program sends (hello, find, aggregate, insert,
// update, delete). Documents are read and
// written with the `bson` package; query matching, updates and aggregation are done by `mingo`.
// At start it loads the seed file (collection name -> documents, MongoDB Extended JSON) into the
// database SKINCLINIC; every other database name the client uses starts empty.
'use strict';
const net = require('net');
const fs = require('fs');
const { BSON, EJSON, ObjectId, Int32, Double, Long, Decimal128, BSONRegExp } = require('bson');
const { Context } = require('mingo/core');
const { Aggregator } = require('mingo/aggregator');
const { Query } = require('mingo/query');
const { Lazy } = require('mingo/lazy');
const { update: applyUpdate } = require('mingo/updater');
const { resolve } = require('mingo/util');

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const READ = { promoteValues: false, bsonRegExp: true };
const WRITE = { ignoreUndefined: true };
const SEED_DB = 'SKINCLINIC';

// ---- storage: database name -> collection name -> array of documents as received (BSON types kept)
const dbs = new Map();
const stored = (db, name) => dbs.get(db)?.get(name) ?? [];
function store(db, name) {
  if (!dbs.has(db)) dbs.set(db, new Map());
  if (!dbs.get(db).has(name)) dbs.get(db).set(name, []);
  return dbs.get(db).get(name);
}

// ---- views: mingo works on plain JS values (numbers, Dates, RegExps). A view remembers where it came
// from (ctx.raw) and which BSON number type each field/value had (ctx.types), so that results get
// their stored BSON types back.
const NUM = { Int32: w => w.value, Double: w => w.value, Long: w => w.toNumber(), Decimal128: w => Number(w.toString()) };
const isPlain = v => v !== null && typeof v === 'object' && !Array.isArray(v) &&
  [Object.prototype, null].includes(Object.getPrototypeOf(v));
const newCtx = () => ({ raw: new WeakMap(), types: new Map(), cols: new Map() });

function toView(v, ctx, key = '') {
  if (v === null || typeof v !== 'object') return v;
  const t = v._bsontype;
  if (NUM[t]) {
    const n = NUM[t](v), k = `${key}\0${n}`;
    if (!ctx.types.has(k) || t === 'Int32') ctx.types.set(k, v);
    return n;
  }
  if (t === 'BSONRegExp') return new RegExp(v.pattern, v.options.replace(/[^imsu]/g, ''));
  if (t || v instanceof Date || v instanceof RegExp) return v;
  const out = Array.isArray(v) ? v.map(x => toView(x, ctx, key))
    : Object.fromEntries(Object.entries(v).map(([k, x]) => [k, toView(x, ctx, k)]));
  ctx.raw.set(out, v);
  return out;
}

function fromView(v, ctx, guide, key = '') {
  if (typeof v === 'number') {
    const g = NUM[guide?._bsontype];
    if (g && Object.is(g(guide), v)) return guide; // unchanged stored value
    const seen = ctx.types.get(`${key}\0${v}`); // same field and value seen stored or sent
    if (seen) return seen;
    const int = Number.isInteger(v), int32 = int && v >= -2147483648 && v <= 2147483647;
    const type = g ? guide._bsontype : int32 ? 'Int32' : int && Math.abs(v) < 2 ** 63 ? 'Long' : 'Double';
    if (type === 'Int32' && int32) return new Int32(v);
    if ((type === 'Long' || type === 'Int32') && int && Math.abs(v) < 2 ** 63) return Long.fromNumber(v);
    if (type === 'Decimal128' && Number.isFinite(v)) return Decimal128.fromString(String(v));
    return new Double(v);
  }
  if (v === null || typeof v !== 'object') return v;
  if (v instanceof RegExp) return new BSONRegExp(v.source, v.flags);
  if (v._bsontype || v instanceof Date) return v;
  guide = ctx.raw.get(v) ?? guide;
  if (Array.isArray(v)) {
    const g = Array.isArray(guide) ? guide : [];
    return v.map((x, i) => fromView(x === undefined ? null : x, ctx, g[i], key));
  }
  const g = isPlain(guide) ? guide : {}, out = {};
  for (const [k, x] of Object.entries(v)) if (x !== undefined) out[k] = fromView(x, ctx, g[k], k);
  return out;
}

// ---- ordering of values the way MongoDB sorts them (BSON type order, then value)
const RANK = { MinKey: 0, ObjectId: 7, Timestamp: 10, MaxKey: 12 };
function rank(v) {
  if (v === null || v === undefined) return 1;
  const t = typeof v;
  if (t === 'number') return 2;
  if (t === 'string') return 3;
  if (t === 'boolean') return 8;
  if (Array.isArray(v)) return 5;
  if (v instanceof Date) return 9;
  if (v instanceof RegExp) return 11;
  return RANK[v._bsontype] ?? 4;
}
function cmp(a, b) {
  const ra = rank(a), rb = rank(b);
  if (ra !== rb) return ra - rb;
  switch (ra) {
    case 1: return 0;
    case 2: case 3: case 8: return a < b ? -1 : a > b ? 1 : 0;
    case 9: return a - b;
    case 5: case 4: {
      const ka = Object.keys(a), kb = Object.keys(b);
      for (let i = 0; i < Math.min(ka.length, kb.length); i++) {
        const c = (ra === 4 && cmp(ka[i], kb[i])) || cmp(a[ka[i]], b[kb[i]]);
        if (c) return c;
      }
      return ka.length - kb.length;
    }
    default: return cmp(String(a), String(b));
  }
}
const same = (a, b) => cmp(toView(a, newCtx()), toView(b, newCtx())) === 0;

// $sort replacing mingo's own so that mixed types follow BSON order (arrays sort by their
// smallest element ascending, largest descending)
function $sort(coll, spec) {
  const keys = Object.entries(spec).map(([path, d]) => [path, d < 0 ? -1 : 1]);
  const key = (doc, path, dir) => {
    const v = resolve(doc, path);
    if (!Array.isArray(v)) return v;
    return v.length ? v.reduce((m, x) => (cmp(x, m) * dir < 0 ? x : m)) : undefined;
  };
  const order = (a, b) => {
    for (const [path, dir] of keys) {
      const c = cmp(key(a, path, dir), key(b, path, dir)) * dir;
      if (c) return c;
    }
    return 0;
  };
  return coll.transform(docs => Lazy(docs.slice().sort(order)));
}

const ops = kind => require(`mingo/operators/${kind}`);
const context = Context.from(Context.init({ pipeline: { $sort } }), Context.init({
  accumulator: ops('accumulator'), expression: ops('expression'), pipeline: ops('pipeline'),
  projection: ops('projection'), query: ops('query'), window: ops('window'),
}));
const views = (db, name, ctx) => {
  const key = `${db}.${name}`;
  if (!ctx.cols.has(key)) ctx.cols.set(key, stored(db, name).map(d => toView(d, ctx)));
  return ctx.cols.get(key);
};
const options = (db, ctx) => ({ context, scriptEnabled: true, collectionResolver: name => views(db, name, ctx) });

// $where comes as a string (or BSON code): make it a function of the document (`this`)
function script(src) {
  if (typeof src === 'function') return src;
  const code = typeof src === 'string' ? src : src.code;
  try { return new Function(`return (${code});`); } catch { return new Function(code); }
}
function filter(q) { // a query in view form, with $where made runnable
  if (Array.isArray(q)) q.forEach(filter);
  else if (isPlain(q)) for (const k of Object.keys(q)) k === '$where' ? (q[k] = script(q[k])) : filter(q[k]);
  return q ?? {};
}
const run = (docs, pipeline, db, ctx) => new Aggregator(filter(pipeline), options(db, ctx)).run(docs);
const matcher = (q, db, ctx) => new Query(filter(q), options(db, ctx));
const isOpDoc = u => Object.keys(u).some(k => k.startsWith('$'));
const fail = (code, msg) => Object.assign(new Error(msg), { code });

// Applies one update (operators or replacement) to a stored document; returns the new document,
// or null when nothing changed.
function modify(raw, uRaw, uView, db, ctx) {
  let next;
  if (!isOpDoc(uRaw)) {
    if ('_id' in uRaw && raw._id !== undefined && !same(uRaw._id, raw._id))
      throw fail(66, "Performing an update on the path '_id' would modify the immutable field '_id'");
    next = raw._id === undefined ? uRaw : Object.assign({ _id: raw._id }, uRaw);
  } else {
    const view = toView(raw, ctx);
    if (!applyUpdate(view, uView, undefined, undefined, { queryOptions: options(db, ctx) }).length) return null;
    next = fromView(view, ctx, raw);
  }
  return Buffer.compare(BSON.serialize(next), BSON.serialize(raw)) ? next : null;
}
const idFirst = d => (isPlain(d) && '_id' in d ? { _id: d._id, ...d } : d); // as MongoDB orders fields
const cursor = (db, coll, docs, ctx) => ({ cursor: { firstBatch: docs.map(d => idFirst(fromView(d, ctx))), id: Long.ZERO, ns: `${db}.${coll}` } });

// ---- commands: (raw command, command in view form, database, context, connection id) -> reply
const hello = (c, o, db, ctx, connectionId) => ({
  helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16777216,
  maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
  connectionId, minWireVersion: 0, maxWireVersion: 21, readOnly: false,
});
const COMMANDS = {
  hello, isMaster: hello,
  find(c, o, db, ctx) {
    const p = [{ $match: o.filter ?? {} }];
    if (isPlain(o.sort) && Object.keys(o.sort).length) p.push({ $sort: o.sort });
    if (o.limit) p.push({ $limit: Math.abs(o.limit) });
    return cursor(db, o.find, run(views(db, o.find, ctx), p, db, ctx), ctx);
  },
  aggregate: (c, o, db, ctx) => cursor(db, o.aggregate, run(views(db, o.aggregate, ctx), o.pipeline ?? [], db, ctx), ctx),
  insert(c, o, db) {
    const docs = store(db, o.insert), writeErrors = [];
    let n = 0;
    for (const [index, d] of (c.documents ?? []).entries()) {
      const doc = d._id === undefined ? { _id: new ObjectId(), ...d } : d;
      if (docs.some(x => same(x._id, doc._id))) {
        writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${o.insert} index: _id_ dup key: { _id: ${EJSON.stringify(doc._id)} }` });
        if (o.ordered === false) continue; else break;
      }
      docs.push(doc);
      n++;
    }
    return { n, ...(writeErrors.length && { writeErrors }) };
  },
  update(c, o, db, ctx) {
    const docs = store(db, o.update), writeErrors = [];
    let n = 0, nModified = 0;
    for (const [index, u] of (o.updates ?? []).entries()) {
      try {
        const uRaw = c.updates[index].u, q = matcher(u.q, db, ctx);
        const hits = [];
        for (let i = 0; i < docs.length && (u.multi || !hits.length); i++) if (q.test(toView(docs[i], ctx))) hits.push(i);
        for (const i of hits) {
          const next = modify(docs[i], uRaw, u.u, db, ctx);
          n++;
          if (next) { docs[i] = next; nModified++; }
        }
      } catch (e) {
        writeErrors.push({ index, code: Number.isInteger(e.code) ? e.code : 2, errmsg: String(e.message) });
        if (o.ordered !== false) break;
      }
    }
    return { n, nModified, ...(writeErrors.length && { writeErrors }) };
  },
  delete(c, o, db, ctx) {
    const docs = store(db, o.delete);
    let n = 0;
    for (const d of o.deletes ?? []) {
      const q = matcher(d.q, db, ctx);
      for (let i = 0; i < docs.length;) {
        if (q.test(toView(docs[i], ctx))) { docs.splice(i, 1); n++; if (d.limit) break; } else i++;
      }
    }
    return { n };
  },
};

function command(cmd, db, connectionId) {
  const name = Object.keys(cmd)[0];
  const handler = Object.hasOwn(COMMANDS, name) ? COMMANDS[name] : null;
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    const ctx = newCtx();
    return { ...handler(cmd, toView(cmd, ctx), typeof cmd.$db === 'string' ? cmd.$db : db, ctx, connectionId), ok: 1 };
  } catch (e) {
    return { ok: 0, errmsg: String(e?.message ?? e), code: Number.isInteger(e?.code) ? e.code : 2, codeName: 'BadValue' };
  }
}

// ---- wire protocol
let nextRequestId = 1;
const header = (size, responseTo, opCode) => {
  const h = Buffer.alloc(size);
  h.writeInt32LE(nextRequestId++, 4); h.writeInt32LE(responseTo, 8); h.writeInt32LE(opCode, 12);
  return h;
};
const readDoc = (buf, at) => BSON.deserialize(buf.subarray(at, at + buf.readInt32LE(at)), READ);

function handle(msg, connectionId) {
  const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
  let reply;
  if (opCode === OP_QUERY) { // flags, "db.$cmd", skip, return, query
    const end = msg.indexOf(0, 20), db = msg.toString('utf8', 20, end).split('.')[0];
    let query = readDoc(msg, end + 9);
    if (isPlain(query.$query)) query = query.$query;
    const body = BSON.serialize(command(query, db, connectionId), WRITE);
    const h = header(36, requestId, OP_REPLY);
    h.writeInt32LE(1, 32); // one document; flags, cursor id and starting point stay 0
    reply = Buffer.concat([h, body]);
  } else if (opCode === OP_MSG) { // flags, then sections: 0 = body document, 1 = document sequence
    const flags = msg.readUInt32LE(16), end = msg.length - (flags & 1 ? 4 : 0);
    let cmd = {}, seqs = {};
    for (let p = 20; p < end;) {
      if (msg[p++] === 0) { cmd = readDoc(msg, p); p += msg.readInt32LE(p); continue; }
      const stop = p + msg.readInt32LE(p), nul = msg.indexOf(0, p + 4), docs = [];
      for (let q = nul + 1; q < stop; q += msg.readInt32LE(q)) docs.push(readDoc(msg, q));
      seqs[msg.toString('utf8', p + 4, nul)] = docs;
      p = stop;
    }
    const result = command(Object.assign(cmd, seqs), 'admin', connectionId);
    if (flags & 2) return null; // moreToCome: the client expects no answer
    reply = Buffer.concat([header(21, requestId, OP_MSG), BSON.serialize(result, WRITE)]);
  } else throw new Error(`unsupported opcode ${opCode}`);
  reply.writeInt32LE(reply.length, 0);
  return reply;
}

function start(port = 27017, seedPath) {
  if (seedPath && fs.existsSync(seedPath)) {
    let seed;
    try { seed = EJSON.parse(fs.readFileSync(seedPath, 'utf8'), { relaxed: false }); } catch (e) { throw new Error(`mongo stand-in: seed ${seedPath}: ${e.message}`); }
    for (const [name, docs] of Object.entries(seed))
      store(SEED_DB, name).push(...docs.map(d => (d._id === undefined ? { _id: new ObjectId(), ...d } : d)));
  }
  let connections = 0;
  const onConnection = sock => {
    const id = ++connections;
    let buf = Buffer.alloc(0);
    sock.on('data', chunk => {
      buf = Buffer.concat([buf, chunk]);
      while (buf.length >= 16 && buf.length >= buf.readInt32LE(0)) {
        const len = buf.readInt32LE(0);
        if (len < 16) return sock.destroy();
        const msg = buf.subarray(0, len);
        buf = buf.subarray(len);
        try {
          const reply = handle(msg, id);
          if (reply) sock.write(reply);
        } catch (e) {
          console.error(`mongo stand-in: ${e.message}`);
          return sock.destroy();
        }
      }
    });
    sock.on('error', () => {});
  };
  const servers = ['127.0.0.1', '::1'].map(host => net.createServer(onConnection).listen(port, host)
    .on('error', e => { if (host !== '::1') console.error(`mongo stand-in: ${host}:${port}: ${e.message}`); }));
  return { close: () => servers.forEach(s => s.close()) };
}

module.exports = { start };
