// Stand-in for the SMTP submission server (smtp-mail.outlook.com:587) that ScheduleController.SendTreatmentEmail
// reaches with MailKit. Plain connection, no STARTTLS offered, AUTH PLAIN/LOGIN with any user and password.
// Each accepted message is written as raw DATA to <outboxDir>/<time>-<n>.eml and logged.
const net = require('node:net');
const fs = require('node:fs');
const path = require('node:path');

const b64 = (s) => Buffer.from(s, 'base64').toString('utf8');

function start(port, outboxDir) {
  fs.mkdirSync(outboxDir, { recursive: true });
  let count = 0;
  const server = net.createServer((sock) => {
    sock.setEncoding('latin1');    // keep 8-bit bytes as they came
    const say = (line) => sock.write(`${line}\r\n`);
    let buf = '';
    let helo = null;
    let user = null;
    let authStep = null;           // 'plain' | 'login-user' | 'login-pass' while a challenge is open
    let loginName = null;
    let inData = false;
    let tx = { from: null, to: [], lines: [] };

    const loggedIn = (name) => { user = name; authStep = null; say('235 2.7.0 Authentication successful'); };
    function plain(arg) {
      const [, authcid] = b64(arg).split('\0');
      if (!authcid) { authStep = null; return say('501 5.5.2 Malformed AUTH PLAIN response'); }
      loggedIn(authcid);
    }
    function finishData() {
      inData = false;
      const raw = tx.lines.join('\r\n') + '\r\n';
      const file = path.join(outboxDir, `${Date.now()}-${++count}.eml`);
      fs.writeFileSync(file, raw, 'latin1');
      console.log(`smtp: mail from <${tx.from}> to ${tx.to.map((t) => `<${t}>`).join(', ')} by ${user}, ${raw.length} bytes -> ${file}`);
      say(`250 2.0.0 OK queued as ${count}`);
      tx = { from: null, to: [], lines: [] };
    }
    function command(line) {
      const sp = line.indexOf(' ');
      const verb = (sp < 0 ? line : line.slice(0, sp)).toUpperCase();
      const arg = sp < 0 ? '' : line.slice(sp + 1).trim();
      switch (verb) {
        case 'EHLO':
          helo = arg; tx = { from: null, to: [], lines: [] };
          return ['250-localhost greets ' + arg, '250-SIZE 26214400', '250-AUTH PLAIN LOGIN', '250 HELP'].forEach(say);
        case 'HELO': helo = arg; tx = { from: null, to: [], lines: [] }; return say('250 localhost');
        case 'AUTH': {
          if (!helo) return say('503 5.5.1 Send EHLO first');
          if (user) return say('503 5.5.1 Already authenticated');
          const [mech, initial] = arg.split(/\s+/);
          if (/^PLAIN$/i.test(mech)) return initial ? plain(initial) : (authStep = 'plain', say('334 '));
          if (!/^LOGIN$/i.test(mech)) return say('504 5.5.4 Unrecognized authentication type');
          if (!initial) return (authStep = 'login-user', say(`334 ${Buffer.from('Username:').toString('base64')}`));
          loginName = b64(initial); authStep = 'login-pass';
          return say(`334 ${Buffer.from('Password:').toString('base64')}`);
        }
        case 'MAIL': {
          if (!helo) return say('503 5.5.1 Send EHLO first');
          if (!user) return say('530 5.7.0 Authentication required');
          if (tx.from !== null) return say('503 5.5.1 Nested MAIL command');
          const m = /^FROM:\s*<([^>]*)>/i.exec(arg);
          if (!m) return say('501 5.5.4 Syntax: MAIL FROM:<address>');
          tx.from = m[1]; return say('250 2.1.0 Sender OK');
        }
        case 'RCPT': {
          if (tx.from === null) return say('503 5.5.1 Need MAIL before RCPT');
          const m = /^TO:\s*<([^>]+)>/i.exec(arg);
          if (!m) return say('501 5.5.4 Syntax: RCPT TO:<address>');
          tx.to.push(m[1]); return say('250 2.1.5 Recipient OK');
        }
        case 'DATA':
          if (!tx.to.length) return say('503 5.5.1 Need RCPT before DATA');
          inData = true; return say('354 End data with <CR><LF>.<CR><LF>');
        case 'RSET': tx = { from: null, to: [], lines: [] }; return say('250 2.0.0 OK');
        case 'NOOP': return say('250 2.0.0 OK');
        case 'QUIT': say('221 2.0.0 Bye'); return sock.end();
        default: return say('502 5.5.2 Command not implemented');
      }
    }
    function handle(line) {
      if (inData) {
        if (line === '.') return finishData();
        return tx.lines.push(line.startsWith('.') ? line.slice(1) : line);
      }
      if (authStep) {
        if (line === '*') { authStep = null; return say('501 5.7.0 Authentication cancelled'); }
        if (authStep === 'plain') return plain(line);
        if (authStep === 'login-user') { loginName = b64(line); authStep = 'login-pass'; return say(`334 ${Buffer.from('Password:').toString('base64')}`); }
        return loggedIn(loginName);   // any password is accepted
      }
      command(line);
    }

    say('220 localhost ESMTP stand-in ready');
    sock.on('data', (chunk) => {
      buf += chunk;
      let i;
      while ((i = buf.indexOf('\n')) >= 0) {
        const line = buf.slice(0, i).replace(/\r$/, '');
        buf = buf.slice(i + 1);
        handle(line);
      }
    });
    sock.on('error', () => {});
  });
  server.listen(port, () => console.log(`smtp: listening on ${port}, outbox ${outboxDir}`));
  return server;
}

module.exports = { start };
