#!/usr/bin/env python3
"""Stand-in for a Torridon module (a device), for trying and testing Torridon Terminal without one.

It speaks the module's terminal protocol: each command line is echoed, the reply lines follow,
and '>' ends the reply. Links, chosen by the options:
  --telnet ADDR   TCP on ADDR port 23 (the port Torridon Terminal uses)
  --serial PATH   a pseudo-terminal, linked at PATH (Mono needs stubs/ptymodem.c preloaded)
  --usb DIR       a WinUSB device, as a socket in DIR that the Windows USB stack stand-in
                  (stubs/winusb_stack.c) lists and talks to
Lines on standard input control it: mute / unmute (stop and resume answering), unplug / plug (USB).
Each command received is printed as "received <command>".
"""
import argparse, os, re, socket, sys, threading, tty

p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
p.add_argument('--telnet'), p.add_argument('--serial'), p.add_argument('--usb')
p.add_argument('--family', default='Torridon System')
p.add_argument('--name', default='2.5" HS Lite Drive Control Module')
p.add_argument('--part', default='QTL1301-B02')
p.add_argument('--processor', default='QTL1306,1.20', help='number,version')
p.add_argument('--bootloader', default='QTL1310,1.02', help='number,version or "NOT PRESENT"')
p.add_argument('--fpga', action='append', default=[], help='number,version or version; repeatable')
p.add_argument('--serial-number', default='1301-02-0042')
p.add_argument('--idn-fail', action='store_true', help='answer *IDN? with FAIL')
p.add_argument('--module', action='append', default=[], metavar='N=PART',
               help='array controller: a module at address N; repeatable')
p.add_argument('--machine-mode', action='store_true',
               help='start without echo, each reply led by a status line, until "conf term user"')
p.add_argument('--nulls', action='store_true', help='serial: a NUL before each line end')
p.add_argument('--usb-mode', default='terminal', choices=['terminal', 'binary', 'boot4550', 'boot87j50'])
p.add_argument('--usb-identity', help='binary: identity string; boot4550: EEPROM text; boot87j50: 48-char identity')
p.add_argument('--boot-version', default='1.5', help='boot4550: major.minor')
p.add_argument('--vid', default='16d0')
p.add_argument('--usb-locked', action='store_true', help='USB: present but held by another program')
args = p.parse_args()


class Module:
    """The module's command handling; an array controller holds its sub-modules by address."""

    def __init__(self, part, serial, name, modules=None):
        self.part, self.serial, self.name, self.modules = part, serial, name, modules
        self.settings = {}
        self.version = args.processor.split(',')[-1]

    def identity(self):
        if args.idn_fail and self.modules is not None:
            return ['FAIL: identity not programmed']
        lines = ['Family: ' + args.family, 'Name: ' + self.name, 'Part#: ' + self.part]
        if self.modules is not None:
            lines += ['Processor: ' + args.processor, 'Bootloader: ' + args.bootloader]
            lines += ['FPGA: ' + f for f in args.fpga]
        return lines

    def answer(self, line):
        addressed = re.fullmatch(r'(.*\S)\s+<(\d+)>', line)
        if addressed and self.modules:
            n = int(addressed.group(2))
            if n not in self.modules:
                return ['0:FAIL: no module at address %d' % n]
            return ['%d:%s' % (n, l) for l in self.modules[n].answer(addressed.group(1))]
        cmd = line.strip()
        low = cmd.lower()
        if low == 'hello?':
            return ['Hello from ' + self.part]
        if low == 'version':
            return ['Firmware Version ' + self.version]
        if low == '*idn?':
            return self.identity()
        if low == '*serial?':
            return [self.serial]
        if low == '*clr':
            return ['\x1b[2JTorridon ' + self.name, 'Firmware Version ' + self.version]
        if low == 'conf term user':
            state.user_mode = True
            return ['Terminal mode: user']
        if low == 'conf:list:modules?':
            if not self.modules:
                return ['FAIL: not an array controller']
            return ['%d:%s' % (n, m.part) for n, m in sorted(self.modules.items())]
        setting = re.fullmatch(r'([A-Za-z][\w:.]*)(\?|\s+(\S.*))', cmd)
        if setting:
            key = setting.group(1).lower()
            if setting.group(2) != '?':
                self.settings[key] = setting.group(3)
                return ['OK']
            if key in self.settings:
                return [self.settings[key]]
            return ['FAIL: %s is not set' % setting.group(1)]
        return ['FAIL: cannot parse "%s"' % cmd]


class State:
    muted = False
    plugged = True
    user_mode = not args.machine_mode


state = State()
lock = threading.Lock()
subs = {}
for m in args.module:
    n, part = m.split('=', 1)
    subs[int(n)] = Module(part, '%s-%s' % (part, n), 'Torridon Module')
module = Module(args.part, args.serial_number, args.name, subs)


def run(line):
    """The reply lines to a command, or None while muted."""
    with lock:
        print('received', line, flush=True)
        return None if state.muted else module.answer(line)


def terminal_session(read, write):
    """Serial and telnet: echo, reply lines, '>'."""
    pending = b''
    while True:
        data = read()
        if not data:
            return
        pending += data
        *lines, pending = re.split(rb'[\r\n]', pending)
        for raw in lines:
            line = raw.decode('ascii', 'replace')
            if not line.strip():
                continue
            user = state.user_mode
            reply = run(line)
            if reply is None:
                continue
            out = [line] if user else ['OK']
            text = ''.join(l + ('\0' if args.nulls else '') + '\r\n' for l in out + reply) + '>'
            write(text.encode('ascii', 'replace'))


def serve_serial(path):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(path):
        os.unlink(path)
    os.symlink(os.ttyname(slave), path)
    # The slave stays open here, so the line survives the terminal closing and reopening it.
    return lambda: terminal_session(lambda: os.read(master, 4096), lambda b: os.write(master, b))


def serve_telnet(addr):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind((addr, 23))
    server.listen(4)

    def accept():
        while True:
            conn, _ = server.accept()
            threading.Thread(target=telnet_client, args=(conn,), daemon=True).start()
    return accept


def telnet_client(conn):
    try:
        terminal_session(lambda: conn.recv(4096), conn.sendall)
    except OSError:
        pass
    conn.close()


# ---- USB: packets over a SOCK_SEQPACKET socket, one message per packet ----
PACKET = 64
PID = {'terminal': '0449', 'binary': '0449', 'boot4550': '03f6', 'boot87j50': '0442'}[args.usb_mode]
usb_path = None
usb_server = None
usb_conns = []


def field(text):
    return text.ljust(16)[:16]


def usb_identity():
    if args.usb_identity is not None:
        return args.usb_identity
    if args.usb_mode == 'boot4550':
        return args.processor.split(',')[0]
    if args.usb_mode == 'boot87j50':
        return field(args.bootloader) + field(args.processor) + field(args.serial_number)
    return field(args.part) + field(args.processor) + field(args.bootloader)


def reply_packets(code, data, status=0):
    """Runtime reply: [code, status, length, data...]; a short packet ends it."""
    chunk = PACKET - 3
    packets = [bytes([code, status, len(data[i:i + chunk])]) + data[i:i + chunk]
               for i in range(0, len(data), chunk)]
    if len(data) % chunk == 0:
        packets.append(bytes([code, status, 0]))
    return packets


def runtime_packet(code, data):
    if code == 0x01:
        return reply_packets(code, usb_identity().encode('ascii'))
    if code in (0x10, 0x11):
        return reply_packets(code, b'')
    if code == 0x12:
        return reply_packets(code, bytes([args.usb_mode == 'terminal']))
    if code in (0x20, 0x21) and args.usb_mode == 'terminal':
        reply = run(data.decode('ascii', 'replace'))
        if reply is None:
            return []
        return reply_packets(code, '\r\n'.join(reply).encode('ascii', 'replace'))
    return reply_packets(code, b'', status=1)


def boot_packet(packet):
    if args.usb_mode == 'boot87j50' and packet[0] == 0x01:
        identity = usb_identity().encode('ascii')
        return [bytes([0x01, 0, len(identity)]) + identity]
    if args.usb_mode == 'boot4550':
        if packet[0] == 0x04:
            eeprom = usb_identity().encode('latin-1').ljust(packet[1], b'\0')[:packet[1]]
            return [packet[:5] + eeprom]
        if packet[0] == 0x00:
            major, minor = args.boot_version.split('.')
            return [bytes([0x00, 0x04, int(minor), int(major)])]
        if packet[0] == 0x0A:
            return [bytes([0x0A])]
    return [bytes([packet[0], 0xFF])]


def usb_client(conn):
    # The device's endpoints: bulk OUT 0x01 and bulk IN 0x81, 64-byte packets
    conn.send(bytes([2, 0x01, 2, PACKET, 0, 0x81, 2, PACKET, 0]))
    data = {}
    try:
        while True:
            packet = conn.recv(PACKET)
            if not packet:
                break
            if args.usb_mode.startswith('boot'):
                replies = boot_packet(packet)
            else:
                code, count = packet[0], packet[1]
                data[code] = data.get(code, b'') + packet[2:2 + count]
                if count == PACKET - 2:
                    continue
                replies = runtime_packet(code, data.pop(code))
            for r in replies:
                conn.send(r)
    except OSError:
        pass
    conn.close()


def plug():
    global usb_server
    usb_server = socket.socket(socket.AF_UNIX, socket.SOCK_SEQPACKET)
    usb_server.bind(usb_path)
    if args.usb_locked:
        return
    usb_server.listen(4)
    threading.Thread(target=accept_usb, args=(usb_server,), daemon=True).start()


def accept_usb(server):
    while True:
        try:
            conn, _ = server.accept()
        except OSError:
            return
        usb_conns.append(conn)
        threading.Thread(target=usb_client, args=(conn,), daemon=True).start()


def unplug():
    for s in [usb_server] + usb_conns:
        try:
            s.shutdown(socket.SHUT_RDWR)
        except OSError:  # already closed
            pass
    usb_server.close()
    os.unlink(usb_path)
    usb_conns.clear()


if args.serial:
    threading.Thread(target=serve_serial(args.serial), daemon=True).start()
    print('serial', args.serial, flush=True)
if args.telnet:
    threading.Thread(target=serve_telnet(args.telnet), daemon=True).start()
    print('telnet', args.telnet, flush=True)
if args.usb:
    os.makedirs(args.usb, exist_ok=True)
    usb_path = os.path.join(args.usb, 'vid_%s&pid_%s#%s' % (args.vid, PID, args.serial_number))
    if os.path.exists(usb_path):
        os.unlink(usb_path)
    plug()
    print('usb', usb_path, flush=True)
print('ready', flush=True)

for control in sys.stdin:
    control = control.strip()
    if control in ('mute', 'unmute'):
        state.muted = control == 'mute'
    elif control == 'unplug' and args.usb and state.plugged:
        state.plugged = False
        unplug()
    elif control == 'plug' and args.usb and not state.plugged:
        state.plugged = True
        plug()
    print(control, 'done', flush=True)
threading.Event().wait()
