#!/usr/bin/env python3
"""Stand-in for an Android phone running the companion app com.lmsa.lmsaappclient.

It listens on 127.0.0.1:PORT, registers with the running adb server as an emulator (serial
emulator-<PORT-1>) and speaks adb's transport protocol to it. Shell commands (pm, dumpsys, am, rm)
and sync pushes work on the phone's own state; streams to tcp:38008 (commands) and tcp:38011
(data) reach the app while it runs. The app answers ping, appIsReady, setConnectStatus and
heartbeat. Each shell command is printed as 'shell: <command>', each request the app gets as
'app: <action> <params>'.
SIGUSR1 crashes the app (am start brings it back); SIGUSR2 breaks it (it crashes and am start
fails until the app is installed again); ending the process unplugs the phone.
"""
import argparse
import json
import os
import re
import shlex
import signal
import socket
import struct
import threading
import time

PKG = 'com.lmsa.lmsaappclient'
CNXN, AUTH, OPEN, OKAY, CLSE, WRTE = (struct.unpack('<I', name)[0] for name in (b'CNXN', b'AUTH', b'OPEN', b'OKAY', b'CLSE', b'WRTE'))

parser = argparse.ArgumentParser(description='Android phone stand-in for the adb connection monitor')
parser.add_argument('--port', type=int, default=5555, help='adb port of the phone (serial emulator-<port-1>)')
parser.add_argument('--version', type=int, help='versionCode of the installed app; no app when left out')
parser.add_argument('--model', default='Stub_Phone', help='model name adb reports')
parser.add_argument('--unauthorized', action='store_true', help='never accept adb\'s keys')
parser.add_argument('--not-ready', type=int, default=0, help='how many appIsReady replies are false first')
parser.add_argument('--keep-app', action='store_true', help='refuse to uninstall the app, as for a device admin')
args = parser.parse_args()

state = {'version': args.version, 'running': args.version is not None, 'broken': False, 'not_ready': args.not_ready}
files = {}
lock = threading.RLock()
connections = []
app_streams = set()


def log(text):
    print(text, flush=True)


def recv_exact(sock, size):
    data = b''
    while len(data) < size:
        chunk = sock.recv(size - len(data))
        if not chunk:
            raise ConnectionError('adb closed the connection')
        data += chunk
    return data


class Stream:
    """One adb stream; a write waits for adb's OKAY before the next one goes."""

    def __init__(self, conn, local, remote, feed):
        self.conn, self.local, self.remote, self.feed = conn, local, remote, feed
        self.queue, self.waiting, self.closing, self.buf = [], False, False, b''

    def write(self, data):
        self.queue += [data[i:i + 4096] for i in range(0, len(data), 4096)]
        self.pump()

    def close(self):
        self.closing = True
        self.pump()

    def drop(self):
        self.queue, self.waiting = [], False
        self.close()

    def pump(self):
        if self.waiting or self.conn.streams.get(self.local) is not self:
            return
        if self.queue:
            self.waiting = True
            self.conn.send(WRTE, self.local, self.remote, self.queue.pop(0))
        elif self.closing:
            del self.conn.streams[self.local]
            app_streams.discard(self)
            self.conn.send(CLSE, self.local, self.remote)


class Connection:
    def __init__(self, sock):
        self.sock, self.streams, self.next_id = sock, {}, 1

    def send(self, command, arg0, arg1, data=b''):
        header = struct.pack('<6I', command, arg0, arg1, len(data), sum(data) & 0xffffffff, command ^ 0xffffffff)
        self.sock.sendall(header + data)

    def serve(self):
        try:
            while True:
                command, arg0, arg1, size = struct.unpack('<6I', recv_exact(self.sock, 24))[:4]
                data = recv_exact(self.sock, size)
                with lock:
                    self.handle(command, arg0, arg1, data)
        except OSError:
            pass
        with lock:
            connections.remove(self)
            app_streams.difference_update(self.streams.values())
        self.sock.close()

    def handle(self, command, arg0, arg1, data):
        if (command == CNXN or command == AUTH and arg0 == 2) and args.unauthorized:
            self.send(AUTH, 1, 0, os.urandom(20))  # a new token for each refused signature
        elif command == CNXN:
            banner = 'device::ro.product.name=phone;ro.product.model=%s;ro.product.device=phone;features=' % args.model
            self.send(CNXN, 0x01000001, 256 * 1024, banner.encode())
        elif command == OPEN:
            self.open(data.rstrip(b'\0').decode(), arg0)
        elif command == OKAY and arg1 in self.streams:
            self.streams[arg1].waiting = False
            self.streams[arg1].pump()
        elif command == WRTE and arg1 in self.streams:
            self.send(OKAY, arg1, arg0)
            self.streams[arg1].feed(self.streams[arg1], data)
        elif command == CLSE:
            app_streams.discard(self.streams.pop(arg1, None))

    def open(self, service, remote):
        app = service in ('tcp:38008', 'tcp:38011')
        if app and not state['running']:
            self.send(CLSE, 0, remote)
            return
        feed = sync_feed if service == 'sync:' else app_feed if service == 'tcp:38008' else lambda stream, data: None
        stream = Stream(self, self.next_id, remote, feed)
        self.next_id += 1
        self.streams[stream.local] = stream
        self.send(OKAY, stream.local, remote)
        if app:
            app_streams.add(stream)
        elif service.startswith('shell:'):
            log('shell: ' + service[6:])
            stream.write(shell(service[6:]).encode())
            stream.close()


def sync_feed(stream, data):
    """adb's sync protocol: STAT, SEND path,mode then DATA chunks and DONE, QUIT."""
    stream.buf += data
    while len(stream.buf) >= 8:
        request, size = stream.buf[:4], struct.unpack('<I', stream.buf[4:8])[0]
        if request == b'DONE':
            stream.buf = stream.buf[8:]
            files[stream.path] = stream.file
            stream.write(b'OKAY\0\0\0\0')
            continue
        if len(stream.buf) < 8 + size:
            return
        body, stream.buf = stream.buf[8:8 + size], stream.buf[8 + size:]
        if request == b'SEND':
            stream.path, stream.file = body.decode().rsplit(',', 1)[0], b''
        elif request == b'DATA':
            stream.file += body
        elif request == b'STAT':
            path = body.decode()
            stream.write(b'STAT' + struct.pack('<3I', 0o100644 if path in files else 0, len(files.get(path, b'')), 0))
        elif request == b'QUIT':
            stream.close()


def app_feed(stream, data):
    """The app's command port: one JSON request a line, one JSON reply a line."""
    stream.buf += data
    while b'\n' in stream.buf:
        line, stream.buf = stream.buf.split(b'\n', 1)
        request = json.loads(line)
        log('app: %s %s' % (request['action'], json.dumps(request.get('params', []))))
        reply = ''
        if request['action'] == 'appIsReady':
            state['not_ready'] -= 1
            reply = json.dumps([{'Key': 'isReady', 'Value': 'false' if state['not_ready'] >= 0 else 'true'}])
        stream.write((json.dumps({'action': request['action'] + 'Response', 'seq': request['seq'], 'data': reply}) + '\n').encode())


def stop_app():
    state['running'] = False
    for stream in list(app_streams):
        stream.drop()


def shell(command):
    """Runs a shell command, with '| grep text' filters, against the phone's state."""
    parts = command.split('|')
    output = run(shlex.split(parts[0]))
    for part in parts[1:]:
        text = shlex.split(part)[-1]
        output = ''.join(line for line in output.splitlines(True) if text in line)
    return output


def run(argv):
    command, version = ' '.join(argv[:2]), state['version']
    if command == 'pm list':
        return 'package:com.android.shell\n' + ('package:%s\n' % PKG if version is not None else '')
    if command == 'pm install':
        found = re.search(rb'versionCode=(\d+)', files.get(argv[-1], b''))
        if not found:
            return 'Failure [INSTALL_FAILED_INVALID_APK]\n'
        stop_app()
        state.update(version=int(found.group(1)), broken=False)
        return 'Success\n'
    if command == 'pm uninstall':
        if version is None:
            return 'Failure [DELETE_FAILED_INTERNAL_ERROR]\n'
        if args.keep_app:
            return 'Failure [DELETE_FAILED_DEVICE_POLICY_MANAGER]\n'
        stop_app()
        state['version'] = None
        return 'Success\n'
    if command == 'dumpsys package':
        return '' if version is None else 'Packages:\n  Package [%s]:\n    versionCode=%d minSdk=21 targetSdk=29\n' % (PKG, version)
    if command == 'dumpsys activity':
        return '  * ServiceRecord{5f1 u0 %s/.service.SocketService}\n' % PKG if state['running'] else ''
    if command == 'am force-stop':
        stop_app()
        return ''
    if command == 'am start':
        if version is None:
            return 'Error: Activity class {%s} does not exist.\n' % argv[-1]
        if state['broken']:
            return 'Error: %s has stopped\n' % PKG
        state['running'] = True
        return 'Starting: Intent { cmp=%s }\n' % argv[-1]
    if argv[:1] == ['rm']:
        for path in argv[1:]:
            files.pop(path, None)
        return ''
    return '/system/bin/sh: %s: not found\n' % argv[0]


def crash(broken):
    with lock:
        state['broken'] = state['broken'] or broken
        stop_app()
    log('app: crashed' + (' and broken' if broken else ''))


def accept(server):
    while True:
        conn = Connection(server.accept()[0])
        with lock:
            connections.append(conn)
        threading.Thread(target=conn.serve, daemon=True).start()


def register():
    """Asks the adb server to connect to this phone, as an emulator does."""
    try:
        with socket.create_connection(('127.0.0.1', 5037), timeout=2) as sock:
            request = 'host:emulator:%d' % args.port
            sock.sendall(b'%04x%s' % (len(request), request.encode()))
            sock.recv(64)
    except OSError:
        pass


server = socket.socket()
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind(('127.0.0.1', args.port))
server.listen()
signal.signal(signal.SIGUSR1, lambda *_: crash(False))
signal.signal(signal.SIGUSR2, lambda *_: crash(True))
threading.Thread(target=accept, args=(server,), daemon=True).start()
log('phone emulator-%d listening on %d' % (args.port - 1, args.port))
while True:
    if not connections:
        register()
    time.sleep(1)
