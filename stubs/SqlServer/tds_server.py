#!/usr/bin/env python3
"""Stand-in for SQL Server (which cannot be installed here): a plain TDS 7.4 server on 127.0.0.1,
enough for Mono's System.Data.SqlClient. It speaks pre-login (no encryption), LOGIN7 with SQL
logins, SQL batches, the sp_executesql RPC, USE (ChangeDatabase) and attention; it computes
nothing of the project's and answers each statement from the JSON data file it is given:

  {"version": "15.00.2000", "logins": {"user": "password"}, "databases": ["master", "db1"],
   "results": [{"match": "text in the statement", "params": {"@p": 1},
                "columns": [["name", "nvarchar"], ["size", "float"]], "rows": [["db1", 8.0]]},
               {"match": "bad", "error": "Invalid object name 'x'.", "number": 208}]}

"logins" and "databases" are optional (absent: any login, any database). The first result whose
"match" (case and spacing ignored) is in the statement and whose "params" equal the call's answers
it; "resultsets" may hold several column/row sets; a statement nothing matches gets an empty
result. Column types: int, bigint, float, bit, nvarchar, datetime ("YYYY-MM-DD HH:MM:SS").
The file is read again for every statement, so a run may change it between polls.

  python3 tds_server.py DATAFILE [PORT]     PORT 0 (default) takes a free one; prints "PORT <n>"
"""
import datetime, json, re, socketserver, struct, sys

COLLATION = b'\x09\x04\xd0\x00\x34'
TYPES = {'int': (0x26, 4), 'bigint': (0x26, 8), 'float': (0x6D, 8), 'bit': (0x68, 1),
         'datetime': (0x6F, 8), 'nvarchar': (0xE7, 8000)}


def bvar(s):
    b = s.encode('utf-16-le')
    return bytes([len(s)]) + b


def usvar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def done(status=0, cmd=0, rows=0):
    return b'\xfd' + struct.pack('<HHQ', status, cmd, rows)


def error(number, msg, state=1, cls=16):
    body = struct.pack('<iBB', number, state, cls) + usvar(msg) + bvar('SqlStandIn') + bvar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body


def value(kind, v):
    if kind == 'nvarchar':
        if v is None:
            return b'\xff\xff'
        b = str(v).encode('utf-16-le')
        return struct.pack('<H', len(b)) + b
    if v is None:
        return b'\x00'
    if kind == 'int':
        return b'\x04' + struct.pack('<i', int(v))
    if kind == 'bigint':
        return b'\x08' + struct.pack('<q', int(v))
    if kind == 'float':
        return b'\x08' + struct.pack('<d', float(v))
    if kind == 'bit':
        return b'\x01' + bytes([1 if v else 0])
    t = datetime.datetime.strptime(v, '%Y-%m-%d %H:%M:%S')
    d = t - datetime.datetime(1900, 1, 1)
    return b'\x08' + struct.pack('<iI', d.days, d.seconds * 300)


def resultset(columns, rows):
    out = b'\x81' + struct.pack('<H', len(columns))
    for name, kind in columns:
        code, size = TYPES[kind]
        out += struct.pack('<IH', 0, 1) + bytes([code])
        out += struct.pack('<H', size) + COLLATION if kind == 'nvarchar' else bytes([size])
        out += bvar(name)
    for row in rows:
        out += b'\xd1' + b''.join(value(kind, v) for (_, kind), v in zip(columns, row))
    return out


def norm(s):
    return ' '.join(s.split()).lower()


class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.packet_size = 4096
        self.database = 'master'

    def load(self):
        with open(self.server.datafile, encoding='utf-8') as f:
            return json.load(f)

    def read_message(self):
        kind, data, status = None, b'', 0
        while not status & 1:
            head = self.recv(8)
            if head is None:
                return None, None, 0
            kind, status, length = head[0], head[1] | (status & 8), struct.unpack('>H', head[2:4])[0]
            data += self.recv(length - 8) or b''
        return kind, data, status

    def recv(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send(self, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        for i, chunk in enumerate(chunks):
            last = 1 if i == len(chunks) - 1 else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 52, (i + 1) % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, data, status = self.read_message()
            if kind is None:
                return
            reset = envchange(18, b'\x00', b'\x00') if status & 8 else b''
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                reply, ok = self.login(data)
                self.send(reply)
                if not ok:
                    return
            elif kind == 0x01:
                self.send(reset + self.answer(data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le'), {}))
            elif kind == 0x03:
                self.send(reset + self.rpc(data[struct.unpack('<I', data[:4])[0]:]))
            elif kind == 0x06:
                self.send(done(0x20))
            elif kind == 0x0E:
                self.send(reset + done())

    def prelogin(self):
        # VERSION, ENCRYPTION (not supported), INSTOPT (ok), THREADID (empty), MARS (off)
        options = [(0, b'\x0f\x00\x07\xd0\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        head, body, offset = b'', b'', 5 * len(options) + 1
        for token, data in options:
            head += struct.pack('>BHH', token, offset + len(body), len(data))
            body += data
        return head + b'\xff' + body

    def login(self, data):
        def field(at):
            off, n = struct.unpack('<HH', data[at:at + 4])
            return data[off:off + 2 * n]
        self.packet_size = struct.unpack('<I', data[8:12])[0] or 4096
        user = field(40).decode('utf-16-le')
        password = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in field(44)).decode('utf-16-le')
        self.database = field(68).decode('utf-16-le') or 'master'
        conf = self.load()
        logins = conf.get('logins')
        if data[25] & 0x80 or (logins is not None and logins.get(user) != password):
            return error(18456, "Login failed for user '%s'." % user, 1, 14) + done(2), False
        ver = [int(x) for x in conf.get('version', '15.00.2000').split('.')]
        ack = b'\x01' + b'\x74\x00\x00\x04' + bvar('Microsoft SQL Server') + bytes([ver[0], ver[1], ver[2] >> 8, ver[2] & 0xFF])
        reply = envchange(1, bvar(self.database), bvar('master'))
        reply += envchange(7, b'\x05' + COLLATION, b'\x00')
        reply += envchange(2, bvar('us_english'), bvar(''))
        reply += envchange(4, bvar(str(self.packet_size)), bvar('4096'))
        reply += b'\xad' + struct.pack('<H', len(ack)) + ack
        return reply + done(), True

    def rpc(self, data):
        """sp_executesql (procedure id 10, or by name): @stmt, @params, then the declared values."""
        pos = 2
        n = struct.unpack('<H', data[:2])[0]
        pos += 2 if n == 0xFFFF else 2 * n
        pos += 2
        params = []
        while pos < len(data) and data[pos] not in (0x80, 0xFF, 0xFE):
            n = data[pos]
            name = data[pos + 1:pos + 1 + 2 * n].decode('utf-16-le')
            pos += 1 + 2 * n + 1
            v, pos = self.param_value(data, pos)
            params.append((name, v))
        stmt = params[0][1] if params else ''
        return self.answer(stmt, dict(params[2:]))

    def param_value(self, data, pos):
        code = data[pos]
        pos += 1
        if code in (0xE7, 0xA7, 0xEF, 0xAF):  # nvarchar, varchar, nchar, char
            maxlen = struct.unpack('<H', data[pos:pos + 2])[0]
            pos += 7
            enc = 'utf-16-le' if code in (0xE7, 0xEF) else 'latin-1'
            if maxlen == 0xFFFF:  # PLP: total length, chunks, terminator
                total = struct.unpack('<Q', data[pos:pos + 8])[0]
                pos += 8
                if total == 0xFFFFFFFFFFFFFFFF:
                    return None, pos
                raw = b''
                while True:
                    n = struct.unpack('<I', data[pos:pos + 4])[0]
                    pos += 4
                    if n == 0:
                        return raw.decode(enc), pos
                    raw += data[pos:pos + n]
                    pos += n
            n = struct.unpack('<H', data[pos:pos + 2])[0]
            if n == 0xFFFF:
                return None, pos + 2
            return data[pos + 2:pos + 2 + n].decode(enc), pos + 2 + n
        size = data[pos]  # fixed-length nullable types: max length, then actual length
        n = data[pos + 1]
        raw = data[pos + 2:pos + 2 + n]
        pos += 2 + n
        if n == 0:
            return None, pos
        if code == 0x26:
            return int.from_bytes(raw, 'little', signed=True), pos
        if code == 0x6D:
            return struct.unpack('<d' if n == 8 else '<f', raw)[0], pos
        if code == 0x68:
            return raw[0] != 0, pos
        return raw.hex(), pos

    def answer(self, stmt, params):
        use = re.match(r'^\s*use\s+\[?([^\]]*?)\]?\s*;?\s*$', stmt, re.I)
        conf = self.load()
        if use:
            name = use.group(1)
            if name.lower() != 'master' and 'databases' in conf and name not in conf['databases']:
                return error(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % name) + done(2)
            old, self.database = self.database, name
            return envchange(1, bvar(name), bvar(old)) + done()
        text = norm(stmt)
        for entry in conf.get('results', []):
            if norm(entry.get('match', '')) in text and all(params.get(k) == v for k, v in entry.get('params', {}).items()):
                if 'error' in entry:
                    return error(entry.get('number', 50000), entry['error']) + done(2)
                sets = entry.get('resultsets') or [entry]
                out = b''
                for i, rs in enumerate(sets):
                    more = 1 if i < len(sets) - 1 else 0
                    out += resultset(rs['columns'], rs['rows']) + done(0x10 | more, 0xC1, len(rs['rows']))
                return out
        return done()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    server = Server(('127.0.0.1', int(sys.argv[2]) if len(sys.argv) > 2 else 0), Session)
    server.datafile = sys.argv[1]
    print('PORT %d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
