#!/usr/bin/env python3
"""Stand-in for SQL Server, holding LorriVel's table master..[ProgramasDescargados].

It speaks the part of TDS 7.4 that Mono's SqlClient uses here: PRELOGIN
(encryption not supported, so no TLS), LOGIN7 and RPC calls of sp_executesql
with int, nvarchar and varbinary parameters. Each statement, with its
`master..` qualifier dropped, runs in SQLite; result sets go back
with int and varbinary(max) columns. The table is created from the schema
that ships with the program, src/ProgramasDescargados.sql.
Usage: sql_server.py PORT SQLITE_FILE
"""
import os
import re
import socketserver
import sqlite3
import struct
import sys

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src', 'ProgramasDescargados.sql')
NULL_PLP = 0xFFFFFFFFFFFFFFFF


def to_sqlite(sql):
    return re.sub(r'(?i)\(max\)', '', re.sub(r'(?i)master\.\.', '', sql))


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def env_change(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def done(token, status, count=0):
    return bytes([token]) + struct.pack('<HHQ', status, 0, count)


def error(text):
    body = struct.pack('<IBBH', 50000, 1, 16, len(text)) + text.encode('utf-16-le') + b_varchar('') + b_varchar('') + struct.pack('<I', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body


def plp(value):
    if value is None:
        return struct.pack('<Q', NULL_PLP)
    chunk = struct.pack('<I', len(value)) + value if value else b''
    return struct.pack('<Q', len(value)) + chunk + struct.pack('<I', 0)


def result_set(description, rows):
    columns = [None if any(isinstance(row[i], bytes) for row in rows) else 4 for i in range(len(description))]
    out = b'\x81' + struct.pack('<H', len(columns))
    for (name, *_), size in zip(description, columns):
        info = b'\xa5\xff\xff' if size is None else bytes([0x26, size])
        out += struct.pack('<IH', 0, 1) + info + b_varchar(name)
    for row in rows:
        out += b'\xd1'
        for value, size in zip(row, columns):
            if size is None:
                out += plp(value)
            elif value is None:
                out += b'\x00'
            else:
                out += bytes([size]) + value.to_bytes(size, 'little', signed=True)
    return out


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize('<' + fmt)))[0]

    def skip_all_headers(self):
        self.pos += struct.unpack('<I', self.data[self.pos:self.pos + 4])[0]

    def plp(self):
        if self.unpack('Q') == NULL_PLP:
            return None
        value = b''
        while True:
            size = self.unpack('I')
            if size == 0:
                return value
            value += self.take(size)

    def value(self):
        kind = self.unpack('B')
        if kind == 0x26:
            self.take(1)
            size = self.unpack('B')
            return int.from_bytes(self.take(size), 'little', signed=True) if size else None
        if kind not in (0xa5, 0xe7):
            raise ValueError('parameter type 0x%02x is not supported' % kind)
        maxlen = self.unpack('H')
        if kind == 0xe7:
            self.take(5)
        if maxlen == 0xFFFF:
            value = self.plp()
        else:
            size = self.unpack('H')
            value = None if size == 0xFFFF else self.take(size)
        return value.decode('utf-16-le') if kind == 0xe7 and value is not None else value


class Handler(socketserver.StreamRequestHandler):
    packet_size = 4096

    def read_message(self):
        data = b''
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            data += self.rfile.read(length - 8)
            if status & 1:
                return kind, data

    def send(self, data):
        size = self.packet_size - 8
        for n, start in enumerate(range(0, len(data), size)):
            chunk = data[start:start + size]
            last = start + size >= len(data)
            self.wfile.write(struct.pack('>BBHHBB', 4, 1 if last else 0, len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def handle(self):
        self.db = sqlite3.connect(DATABASE)
        while True:
            kind, data = self.read_message()
            if kind is None:
                return
            if kind == 0x12:
                self.send(b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + bytes([15, 0, 7, 208, 0, 0]) + b'\x02')
            elif kind == 0x10:
                self.send(self.login(data))
            elif kind == 0x03:
                self.send(self.rpc(Reader(data)))

    def login(self, data):
        self.packet_size = struct.unpack('<I', data[8:12])[0]
        offset, length = struct.unpack('<HH', data[68:72])
        database = data[offset:offset + 2 * length].decode('utf-16-le') or 'master'
        ack = struct.pack('<B', 1) + bytes([0x74, 0, 0, 4]) + b_varchar('sql_server.py') + bytes([15, 0, 7, 208])
        return (b'\xad' + struct.pack('<H', len(ack)) + ack
                + env_change(1, b_varchar(database), b_varchar('master'))
                + env_change(7, b'\x05\x09\x04\xd0\x00\x34', b'\x00')
                + env_change(4, b_varchar(str(self.packet_size)), b_varchar(str(self.packet_size)))
                + done(0xfd, 0))

    def rpc(self, reader):
        reader.skip_all_headers()
        name_length = reader.unpack('H')
        procedure = reader.unpack('H') if name_length == 0xFFFF else reader.take(2 * name_length).decode('utf-16-le')
        if procedure not in (10, 'sp_executesql'):
            return error('procedure %s is not supported' % procedure) + done(0xfe, 2)
        reader.take(2)
        params = []
        while reader.pos < len(reader.data):
            name = reader.take(2 * reader.unpack('B')).decode('utf-16-le')
            reader.take(1)
            params.append((name.lstrip('@'), reader.value()))
        return self.execute(params[0][1], dict(params[2:])) + b'\x79' + struct.pack('<i', 0) + done(0xfe, 0)

    def execute(self, sql, params):
        try:
            cursor = self.db.execute(to_sqlite(sql), params)
            if cursor.description is None:
                self.db.commit()
                return done(0xff, 0x10, max(cursor.rowcount, 0))
            rows = cursor.fetchall()
            return result_set(cursor.description, rows) + done(0xff, 0x10, len(rows))
        except Exception as e:
            return error(str(e)) + done(0xff, 0x02)


if __name__ == '__main__':
    DATABASE = sys.argv[2]
    with sqlite3.connect(DATABASE) as db, open(SCHEMA) as schema:
        try:
            db.executescript(to_sqlite(schema.read()))
        except sqlite3.OperationalError:
            pass
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
