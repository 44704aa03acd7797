// Stands in for the point-of-sale (POS) SQL Server database: a TDS 7.4 server for System.Data.SqlClient
// (prelogin without encryption, SQL login with any user and password, SQL batches, RPC sp_executesql
// with typed parameters, begin/commit/rollback requests). Statements run on one in-memory SQLite
// database (sql.js) built from pos-schema.sql and pos-data.sql beside this file, after rewriting the
// few T-SQL spellings the program uses. While a connection holds a transaction, the requests of other
// connections wait for it to end.
'use strict';
const net = require('net');
const fs = require('fs');
const path = require('path');
const initSqlJs = require('sql.js');

let db;
const declared = {}; // column name (upper case) -> declared types in the schema
const ready = initSqlJs().then((SQL) => {
  db = new SQL.Database();
  const schema = fs.readFileSync(path.join(__dirname, 'pos-schema.sql'), 'utf8');
  // DECIMAL_FLOAT has REAL affinity (so 3/2 stays 1.5); text compares without case, as on SQL Server.
  db.exec(schema.replace(/\b(DECIMAL|NUMERIC|MONEY)\b/gi, '$1_FLOAT')
    .replace(/\b(N?VARCHAR|N?CHAR)\s*\(\s*\w+\s*\)/gi, '$& COLLATE NOCASE'));
  db.exec(fs.readFileSync(path.join(__dirname, 'pos-data.sql'), 'utf8'));
  for (const [t] of db.exec("SELECT name FROM sqlite_master WHERE type = 'table'")[0].values)
    for (const [, name, type] of db.exec(`PRAGMA table_info([${t}])`)[0].values)
      (declared[name.toUpperCase()] ||= []).push(type.toUpperCase());
});

// ---- writing tokens ----
class W {
  constructor() { this.a = []; }
  b(x) { this.a.push(Buffer.isBuffer(x) ? x : Buffer.from(x)); return this; }
  n(fn, size, v) { const x = Buffer.alloc(size); x[fn](v); return this.b(x); }
  u8(v) { return this.b([v & 255]); }
  u16(v) { return this.n('writeUInt16LE', 2, v); }
  i32(v) { return this.n('writeInt32LE', 4, v); }
  u32(v) { return this.n('writeUInt32LE', 4, v); }
  i64(v) { return this.n('writeBigInt64LE', 8, BigInt(v)); }
  f64(v) { return this.n('writeDoubleLE', 8, v); }
  bv(s) { const x = Buffer.from(s, 'ucs2'); return this.u8(x.length / 2).b(x); }
  usv(s) { const x = Buffer.from(s, 'ucs2'); return this.u16(x.length / 2).b(x); }
  buf() { return Buffer.concat(this.a); }
}
const COLLATION = Buffer.from([0x09, 0x04, 0xd0, 0x00, 0x34]); // SQL_Latin1_General_CP1_CI_AS
const withLen = (tok, body) => new W().u8(tok).u16(body.length).b(body).buf();
const DONE = 0xfd, DONEPROC = 0xfe, DONEINPROC = 0xff;
const done = (tok, status, cmd, count) => new W().u8(tok).u16(status).u16(cmd).i64(count).buf();
function env(type, nv, ov) {
  const w = new W().u8(type);
  for (const v of [nv, ov]) Buffer.isBuffer(v) ? w.u8(v.length).b(v) : w.bv(v);
  return withLen(0xe3, w.buf());
}
function errorToken(number, msg) {
  return withLen(0xaa, new W().i32(number).u8(1).u8(16).usv(msg).bv('POS').bv('').i32(1).buf());
}
class SqlError extends Error { constructor(number, msg) { super(msg); this.number = number; } }
function sqlError(e) { // SQLite messages -> SQL Server error numbers
  if (e instanceof SqlError) return e;
  const m = String(e.message || e);
  let r = m.match(/no such table: (\S+)/);
  if (r) return new SqlError(208, `Invalid object name '${r[1]}'.`);
  if ((r = m.match(/no such column: (\S+)/) || m.match(/has no column named (\S+)/)))
    return new SqlError(207, `Invalid column name '${r[1].replace(/^.*\./, '')}'.`);
  if (/UNIQUE constraint/.test(m)) return new SqlError(2627, `Violation of PRIMARY KEY constraint. Cannot insert duplicate key (${m}).`);
  if (/NOT NULL constraint/.test(m)) return new SqlError(515, `Cannot insert the value NULL (${m}).`);
  return new SqlError(/syntax error|incomplete input/.test(m) ? 102 : 50000, m);
}

// ---- dates: SQLite keeps 'YYYY-MM-DD HH:MM:SS.fff' text ----
const DAY = 864e5, EPOCH1900 = Date.UTC(1900, 0, 1);
const fmtDate = (ms) => new Date(Math.round(ms)).toISOString().replace('T', ' ').slice(0, 23);
function parseDate(s) {
  const m = /^(\d{4})-(\d\d)-(\d\d)(?:[ T](\d\d):(\d\d)(?::(\d\d)(?:\.(\d{1,7}))?)?)?$/.exec(s);
  return m && Date.UTC(+m[1], m[2] - 1, +m[3], +(m[4] || 0), +(m[5] || 0), +(m[6] || 0), Math.round(+`0.${m[7] || 0}` * 1000));
}

// ---- reading parameters (TYPE_INFO + value): the types the program binds, intn (int, bigint),
// decimal/numeric, floatn, datetimen and nvarchar ----
function readTypeInfo(r) {
  const m = r.m, t = { id: m[r.o++] };
  if ([0x26, 0x6d, 0x6f].includes(t.id)) r.o++;
  else if (t.id === 0x6a || t.id === 0x6c) { t.scale = m[r.o + 2]; r.o += 3; }
  else if (t.id === 0xe7) { t.max = m.readUInt16LE(r.o); r.o += 7; }
  else throw new SqlError(8016, `Unsupported parameter type 0x${t.id.toString(16)}.`);
  return t;
}
function readValue(r, t) {
  const m = r.m;
  let len;
  if (t.max === 0xffff) { // PLP (nvarchar(max) and the like)
    if (m.readBigUInt64LE(r.o) === 0xffffffffffffffffn) { r.o += 8; return null; }
    const parts = [];
    for (r.o += 8; ;) { const n = m.readUInt32LE(r.o); r.o += 4; if (!n) break; parts.push(m.subarray(r.o, r.o += n)); }
    return decode(t, Buffer.concat(parts));
  } else if (t.max !== undefined) { len = m.readUInt16LE(r.o); r.o += 2; if (len === 0xffff) return null; }
  else { len = m[r.o++]; if (!len) return null; }
  return decode(t, m.subarray(r.o, r.o += len));
}
function decode(t, b) {
  const id = t.id, n = b.length;
  if (id === 0x26) {
    const v = n === 4 ? b.readInt32LE(0) : b.readBigInt64LE(0);
    return typeof v === 'bigint' && v >= BigInt(Number.MIN_SAFE_INTEGER) && v <= BigInt(Number.MAX_SAFE_INTEGER) ? Number(v) : v;
  }
  if (id === 0x6d) return n === 4 ? b.readFloatLE(0) : b.readDoubleLE(0);
  if (id === 0x6a || id === 0x6c) {
    let v = 0n; for (let i = n - 1; i >= 1; i--) v = v * 256n + BigInt(b[i]);
    return (b[0] ? 1 : -1) * Number(v) / 10 ** t.scale;
  }
  if (id === 0x6f) return fmtDate(EPOCH1900 + b.readInt32LE(0) * DAY + b.readUInt32LE(4) / 0.3);
  return b.toString('ucs2');
}

// ---- T-SQL -> SQLite ----
function rewriteCalls(s, name, cb) { // NAME(a, b, ...) -> cb([a, b, ...]), innermost first
  const hits = [...s.matchAll(new RegExp(`\\b${name}\\s*\\(`, 'gi'))].reverse();
  for (const h of hits) {
    const args = [];
    let depth = 1, i = h.index + h[0].length, a = i;
    for (; i < s.length && depth; i++) {
      if (s[i] === '(') depth++;
      else if (s[i] === ')') depth--;
      else if (s[i] === ',' && depth === 1) { args.push(s.slice(a, i).trim()); a = i + 1; }
    }
    args.push(s.slice(a, i - 1).trim());
    s = s.slice(0, h.index) + cb(args) + s.slice(i);
  }
  return s;
}
const NOW = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
// dbo.GetPhiscalId(): the fiscal year that holds today, else the latest one.
const PHISCAL_ID = "(SELECT PhiscalID FROM PHISCALYEAR ORDER BY " +
  "strftime('%Y-%m-%d 00:00:00.000', 'now', 'localtime') BETWEEN BEGIN_DATE AND END_DATE DESC, END_DATE DESC LIMIT 1)";
const sqliteType = (t) => (/INT|BIT/i.test(t) ? 'INTEGER' : /DEC|NUM|FLOAT|REAL|MONEY/i.test(t) ? 'REAL' : 'TEXT');
function rewrite(sql) {
  const lits = [];
  let s = sql.replace(/(\bN)?'(?:[^']|'')*'|--[^\n]*|\/\*[\s\S]*?\*\//g, (m, n) => {
    if (m[0] === '-' || m[0] === '/') return ' ';
    lits.push(n ? m.slice(1) : m);
    return `\x01${lits.length - 1}\x01`;
  });
  const vars = new Map(); // @lowercase -> @Name as written
  s = s.replace(/(?<![@\w])@(\w+)/g, (m, n) => { vars.set(m.toLowerCase(), m); return m.toLowerCase(); })
    .replace(/\bISNULL\s*\(/gi, 'IFNULL(')
    .replace(/\bGETDATE\s*\(\s*\)/gi, NOW)
    .replace(/\bdbo\.GetPhiscalId\s*\(\s*\)/gi, PHISCAL_ID)
    .replace(/\bdbo\.(?=[\w[])/gi, '');
  s = rewriteCalls(s, 'CONVERT', ([t, x]) => `CAST(${x} AS ${sqliteType(t)})`);
  s = rewriteCalls(s, 'LEFT', ([x, n]) => `substr(${x}, 1, ${n})`);
  s = rewriteCalls(s, 'RIGHT', ([x, n]) => `substr(${x}, -(${n}))`);
  return { sql: s.replace(/\x01(\d+)\x01/g, (m, i) => lits[i]), vars };
}

// ---- result sets: a column's type comes from its values and the schema's declared types ----
const kindOf = (t) => (/DEC|NUM|MONEY/.test(t) ? 'dec' : /DATE|TIME/.test(t) ? 'date'
  : /INT|BIT/.test(t) ? 'int' : /FLOA|REAL|DOUB/.test(t) ? 'flt' : 'str');
function columnType(name, vals) {
  const decl = declared[name.toUpperCase()] || [];
  const has = (k) => decl.some((t) => kindOf(t) === k);
  const scale = +((decl.find((t) => kindOf(t) === 'dec') || '').match(/,\s*(\d+)/) || [0, 4])[1];
  const nn = vals.filter((v) => v !== null);
  if (nn.some((v) => typeof v === 'string')) {
    if (has('date') && nn.every((v) => typeof v === 'string' && parseDate(v) !== null)) return { k: 'date' };
    return { k: 'str', plp: nn.some((v) => String(v).length > 4000) };
  }
  if (nn.some((v) => v instanceof Uint8Array)) return { k: 'bin' };
  if (nn.some((v) => typeof v === 'number') || (nn.length && has('dec') && !has('int')))
    return has('dec') ? { k: 'dec', scale } : { k: 'flt' };
  if (nn.length) return { k: 'int', len: decl.some((t) => /BIGINT/.test(t)) || nn.some((v) => v > 2147483647n || v < -2147483648n) ? 8 : 4 };
  for (const k of ['date', 'dec', 'int', 'flt']) if (has(k)) return k === 'int' ? { k, len: 4 } : { k, scale };
  return { k: 'str' };
}
function writeTypeInfo(w, t) {
  if (t.k === 'int') w.u8(0x26).u8(t.len);
  else if (t.k === 'flt') w.u8(0x6d).u8(8);
  else if (t.k === 'dec') w.u8(0x6a).u8(17).u8(38).u8(t.scale);
  else if (t.k === 'date') w.u8(0x6f).u8(8);
  else if (t.k === 'bin') w.u8(0xa5).u16(8000);
  else w.u8(0xe7).u16(t.plp ? 0xffff : 8000).b(COLLATION);
}
function writeValue(w, t, v) {
  if (t.k === 'str') {
    if (v === null) return t.plp ? w.i64(-1) : w.u16(0xffff);
    const x = Buffer.from(String(v), 'ucs2');
    return t.plp ? w.i64(x.length).u32(x.length).b(x).u32(0) : w.u16(x.length).b(x);
  }
  if (v === null) return t.k === 'bin' ? w.u16(0xffff) : w.u8(0);
  if (t.k === 'bin') return w.u16(v.length).b(Buffer.from(v));
  if (t.k === 'int') return t.len === 8 ? w.u8(8).i64(v) : w.u8(4).i32(Number(v));
  if (t.k === 'flt') return w.u8(8).f64(Number(v));
  if (t.k === 'date') {
    const ms = parseDate(v) - EPOCH1900, days = Math.floor(ms / DAY);
    return w.u8(8).i32(days).u32(Math.round((ms - days * DAY) * 0.3));
  }
  let x = BigInt(Math.round(Number(v) * 10 ** t.scale)); // decimal(38, scale)
  w.u8(17).u8(x < 0n ? 0 : 1);
  if (x < 0n) x = -x;
  return w.n('writeBigUInt64LE', 8, x & 0xffffffffffffffffn).n('writeBigUInt64LE', 8, x >> 64n);
}
function resultSet(cols, rows) {
  const types = cols.map((c, i) => columnType(c, rows.map((r) => r[i])));
  const w = new W().u8(0x81).u16(cols.length);
  cols.forEach((c, i) => { w.u32(0).u16(1); writeTypeInfo(w, types[i]); w.bv(/^\w+$/.test(c) ? c : ''); });
  for (const r of rows) { w.u8(0xd1); r.forEach((v, i) => writeValue(w, types[i], v)); }
  return w.buf();
}

// ---- running statements ----
const CMD = { SELECT: 0xc1, INSERT: 0xc3, DELETE: 0xc4, UPDATE: 0xc5 };
function run(sqlText, params, rpc) {
  const out = [], tok = rpc ? DONEINPROC : DONE;
  try {
    const { sql, vars } = rewrite(sqlText);
    for (const [v, name] of vars) if (!(v in params)) throw new SqlError(137, `Must declare the scalar variable "${name}".`);
    for (const st of db.iterateStatements(sql)) {
      try {
        st.bind(params);
        const cols = st.getColumnNames(), rows = [];
        while (st.step()) rows.push(st.get(null, { useBigInt: true }));
        const kw = (st.getSQL().match(/\b(SELECT|INSERT|UPDATE|DELETE)\b/i) || [, ''])[1].toUpperCase();
        if (cols.length) out.push(resultSet(cols, rows), done(tok, 0x11, CMD.SELECT, rows.length));
        else if (kw && kw !== 'SELECT') out.push(done(tok, 0x11, CMD[kw], db.getRowsModified()));
        else out.push(done(tok, 0x01, 0, 0));
      } finally { st.free(); }
    }
  } catch (e) {
    const err = sqlError(e);
    out.push(errorToken(err.number, err.message), done(tok, 0x03, 0, 0));
  }
  if (rpc) out.push(new W().u8(0x79).i32(0).buf(), done(DONEPROC, out.some((b) => b[0] === 0xaa) ? 2 : 0, 0, 0));
  else if (!out.length) out.push(done(DONE, 0, 0, 0));
  else out[out.length - 1][1] &= ~1; // the batch's last DONE has no MORE bit
  return out;
}

function readRpc(m) { // -> { name, params: [{ name, value }] }
  let o = m.readUInt32LE(0), name;
  const nl = m.readUInt16LE(o);
  if (nl === 0xffff) { name = m.readUInt16LE(o + 2) === 10 ? 'sp_executesql' : `#${m.readUInt16LE(o + 2)}`; o += 4; }
  else { name = m.toString('ucs2', o + 2, o + 2 + nl * 2); o += 2 + nl * 2; }
  const r = { m, o: o + 2 }, params = [];
  while (r.o < m.length && m[r.o] !== 0x80 && m[r.o] !== 0xff) {
    const n = m[r.o], pname = m.toString('ucs2', r.o + 1, r.o + 1 + n * 2);
    r.o += 2 + n * 2; // name, status flags
    params.push({ name: pname, value: readValue(r, readTypeInfo(r)) });
  }
  return { name, params };
}

// ---- transactions: one SQLite transaction at a time, owned by one connection ----
let owner = null, txSeq = 0;
const waiting = [];
function endTx(c, how) {
  if (!c.tx) return;
  try { db.exec(how); } catch (e) { /* already ended */ }
  c.tx = null;
  owner = null;
}
function transaction(c, m) {
  const req = m.readUInt16LE(m.readUInt32LE(0));
  if (req === 5) { // begin
    if (!c.tx) {
      db.exec('BEGIN');
      owner = c;
      c.tx = Buffer.alloc(8);
      c.tx.writeBigUInt64LE(BigInt(++txSeq));
    }
    return [env(8, c.tx, Buffer.alloc(0)), done(DONE, 0, 0, 0)];
  }
  if (req === 7 || req === 8) { // commit, rollback
    const old = c.tx || Buffer.alloc(8);
    endTx(c, req === 7 ? 'COMMIT' : 'ROLLBACK');
    return [env(req === 7 ? 9 : 10, Buffer.alloc(0), old), done(DONE, 0, 0, 0)];
  }
  throw new SqlError(8509, `Unsupported transaction manager request ${req}.`);
}

// ---- messages ----
function prelogin() {
  const opts = [[0, [16, 0, 7, 0xd0, 0, 0]], [1, [2]], [2, [0]], [4, [0]]]; // version, ENCRYPT_NOT_SUP, instance, MARS
  const head = new W(), data = new W();
  let off = opts.length * 5 + 1;
  for (const [t, b] of opts) { head.u8(t).b([off >> 8, off & 255, 0, b.length]); data.b(b); off += b.length; }
  return [head.u8(0xff).buf(), data.buf()];
}
function login(c, m) {
  const dbLen = m.readUInt16LE(70), dbName = m.toString('ucs2', m.readUInt16LE(68), m.readUInt16LE(68) + dbLen * 2) || 'POS';
  const size = m.readUInt32LE(8) || 4096;
  const ack = new W().u8(1).b([0x74, 0, 0, 4]).bv('Microsoft SQL Server').b([16, 0, 7, 0xd0]).buf();
  c.nextSize = Math.min(Math.max(size, 512), 32767);
  return [env(1, dbName, 'master'), env(2, 'us_english', ''), env(7, COLLATION, Buffer.alloc(0)),
    withLen(0xad, ack), env(4, String(c.nextSize), '4096'), done(DONE, 0, 0, 0)];
}
function send(c, parts) {
  const data = Buffer.concat(parts), max = c.size - 8;
  for (let o = 0; o < data.length; o += max) {
    const chunk = data.subarray(o, o + max), h = Buffer.alloc(8);
    h[0] = 4; h[1] = o + max >= data.length ? 1 : 0;
    h.writeUInt16BE(chunk.length + 8, 2); h.writeUInt16BE(c.spid, 4); h[6] = ++c.packet & 255;
    c.sock.write(Buffer.concat([h, chunk]));
  }
  if (c.nextSize) { c.size = c.nextSize; c.nextSize = 0; }
}
function handle(c, type, status, m) {
  if (type === 6) { // attention: drop what waits, acknowledge
    for (let i = waiting.length - 1; i >= 0; i--) if (waiting[i][0] === c) waiting.splice(i, 1);
    return send(c, [done(DONE, 0x20, 0, 0)]);
  }
  if (owner && owner !== c) return waiting.push([c, type, status, m]);
  if (status & 0x08) endTx(c, 'ROLLBACK'); // connection reset by the pool
  let res;
  try {
    if (type === 0x12) res = prelogin();
    else if (type === 0x10) res = login(c, m);
    else if (type === 0x01) res = run(m.toString('ucs2', m.readUInt32LE(0)), {}, false);
    else if (type === 0x0e) res = transaction(c, m);
    else if (type === 0x03) {
      const { name, params } = readRpc(m);
      if (!/^(sys\.)?sp_executesql$/i.test(name)) throw new SqlError(2812, `Could not find stored procedure '${name}'.`);
      const values = {};
      for (const p of params.slice(2)) values[p.name.toLowerCase()] = p.value;
      res = run(String(params[0] && params[0].value), values, true);
    } else throw new SqlError(50000, `Unsupported TDS message type ${type}.`);
  } catch (e) {
    const err = sqlError(e);
    res = [errorToken(err.number, err.message), done(DONE, 2, 0, 0)];
  }
  send(c, res);
  drain();
}
function drain() {
  for (let i = 0; i < waiting.length;) {
    if (owner && owner !== waiting[i][0]) { i++; continue; }
    const [w] = waiting.splice(i, 1);
    handle(...w);
    i = 0;
  }
}

let spids = 50;
function start(port) {
  const server = net.createServer((sock) => {
    const c = { sock, spid: ++spids, size: 4096, packet: 0, buf: Buffer.alloc(0), parts: [], status: 0, tx: null };
    sock.on('data', (d) => {
      c.buf = Buffer.concat([c.buf, d]);
      while (c.buf.length >= 8 && c.buf.length >= c.buf.readUInt16BE(2)) {
        const len = c.buf.readUInt16BE(2), type = c.buf[0], status = c.buf[1];
        c.parts.push(c.buf.subarray(8, len));
        c.status |= status;
        c.buf = c.buf.subarray(len);
        if (status & 1) {
          const msg = Buffer.concat(c.parts), st = c.status;
          c.parts = []; c.status = 0;
          ready.then(() => handle(c, type, st, msg)).catch(() => sock.destroy());
        }
      }
    });
    sock.on('error', () => {});
    sock.on('close', () => ready.then(() => {
      for (let i = waiting.length - 1; i >= 0; i--) if (waiting[i][0] === c) waiting.splice(i, 1);
      if (owner === c) { endTx(c, 'ROLLBACK'); drain(); }
    }));
  });
  server.listen(port);
  return server;
}

module.exports = { start, ready };
