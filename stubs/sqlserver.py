#!/usr/bin/env python3
# Stand-in for the host product's SQL Server: no SQL Server can be had here. It speaks only the
# TDS that System.Data.SqlClient uses in this program (prelogin, login, SQL batch, transaction
# begin/commit/rollback) on 127.0.0.1, and runs each batch's statements on a SQLite file inside
# the transaction that the client opened. Batches return no result sets.
# Usage: sqlserver.py PORT DATABASE.sqlite USER PASSWORD
import socket, sqlite3, struct, sys, threading

PORT, DBFILE, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]


def read_message(sock):
	data = b""
	while True:
		head = recv_exact(sock, 8)
		kind, status, length = head[0], head[1], struct.unpack(">H", head[2:4])[0]
		data += recv_exact(sock, length - 8)
		if status & 1:
			return kind, data


def recv_exact(sock, n):
	buf = b""
	while len(buf) < n:
		chunk = sock.recv(n - len(buf))
		if not chunk:
			raise EOFError
		buf += chunk
	return buf


def send_reply(sock, payload):
	sock.sendall(struct.pack(">BBHHBB", 4, 1, len(payload) + 8, 0, 1, 0) + payload)


def b_varchar(text):
	return bytes([len(text)]) + text.encode("utf-16-le")


def done(status, rows=0):
	return struct.pack("<BHHQ", 0xFD, status, 0, rows)


def error(number, state, severity, message):
	body = struct.pack("<iBB", number, state, severity) + struct.pack("<H", len(message)) \
		+ message.encode("utf-16-le") + b_varchar("sqlserver.py") + b_varchar("") + struct.pack("<i", 1)
	return struct.pack("<BH", 0xAA, len(body)) + body


def envchange(kind, new, old):
	body = bytes([kind, len(new)]) + new + bytes([len(old)]) + old
	return struct.pack("<BH", 0xE3, len(body)) + body


def login_field(data, offset):
	start, chars = struct.unpack("<HH", data[offset:offset + 4])
	return data[start:start + 2 * chars]


def login(data):
	user = login_field(data, 40).decode("utf-16-le")
	scrambled = login_field(data, 44)
	password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in scrambled).decode("utf-16-le")
	if (user, password) != (USER, PASSWORD):
		return error(18456, 1, 14, "Login failed for user '%s'." % user) + done(0x02)
	ack = bytes([1]) + bytes([0x74, 0, 0, 4]) + b_varchar("sqlserver.py") + bytes([1, 0, 0, 0])
	return struct.pack("<BH", 0xAD, len(ack)) + ack + done(0)


def run_batch(db, text):
	before, statement = db.total_changes, ""
	for piece in text.split(";"):
		statement += piece + ";"
		if sqlite3.complete_statement(statement):
			db.execute(statement)
			statement = ""
	if statement.strip(" \t\r\n;"):
		db.execute(statement)
	return db.total_changes - before


def serve(sock):
	db = sqlite3.connect(DBFILE, isolation_level=None, check_same_thread=False)
	descriptor = struct.pack("<Q", id(sock))
	try:
		while True:
			kind, data = read_message(sock)
			if kind == 18:
				options = struct.pack(">BHHBHHB", 0, 11, 6, 1, 17, 1, 0xFF)
				send_reply(sock, options + bytes([14, 0, 0, 0, 0, 0]) + bytes([2]))
			elif kind == 16:
				send_reply(sock, login(data))
			elif kind == 14:
				request = struct.unpack("<H", data[struct.unpack("<I", data[:4])[0]:][:2])[0]
				if request == 5:
					db.execute("BEGIN")
					send_reply(sock, envchange(8, descriptor, b"") + done(0))
				elif request in (7, 8):
					db.execute("COMMIT" if request == 7 else "ROLLBACK")
					send_reply(sock, envchange(10 if request == 7 else 9, b"", descriptor) + done(0))
			elif kind == 1:
				text = data[struct.unpack("<I", data[:4])[0]:].decode("utf-16-le")
				try:
					send_reply(sock, done(0x10, run_batch(db, text)))
				except sqlite3.Error as e:
					send_reply(sock, error(50000, 1, 16, str(e)) + done(0x02))
	except (EOFError, OSError):
		pass
	finally:
		db.close()
		sock.close()


listener = socket.socket()
listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
listener.bind(("127.0.0.1", PORT))
listener.listen()
while True:
	threading.Thread(target=serve, args=(listener.accept()[0],), daemon=True).start()
