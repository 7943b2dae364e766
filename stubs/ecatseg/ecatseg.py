#!/usr/bin/env python3
"""Stand-in for an EtherCAT slave segment (the line of slaves that 002_FCAT drives): a hub
(vendor 2, product 0x044C2C52), a 2-byte output node (2, 0x0B492852) and a 2-byte input node
(2, 0x07612852) wired output to input, a 2-in/2-out I/O node (vendor 0xBF7) whose inputs
follow its outputs, and a CiA-402 drive (vendor 0x9A, fixed PDOs of 27 output and 17 input bytes)
with a CoE mailbox SDO server and the 6040/6041 state machine; on request, an I/O node (vendor
0x15, product 0x332) whose mailbox speaks EoE (and CoE for its PDO assignment): it takes the IP
address the master sets and answers each UDP datagram sent to that address with the datagram
back. Not a rebuilt device: only the public EtherCAT slave behaviour the master uses
(datagrams and working counters, station addresses, AL control/status, SII EEPROM over
0x0502-0x050F, FMMU 0x0600, SM 0x0800, mailbox, process memory).

Run on the far end of a veth pair, as root: python3 ecatseg.py IFNAME [hub,y,x,io,drive[,eoe]]
It answers every frame of EtherType 0x88A4 on IFNAME and sends it back processed.
"""
import socket, struct, sys

ETH_P_ECAT = 0x88A4
PACKET_OUTGOING = 4

# (vendor, product, name, SII SM category entries (start, length, control, enable, type))
KINDS = {
    "hub": (2, 0x044C2C52, "EK1100", []),
    "y": (2, 0x0B492852, "EL2xx2 2Out", [(0x0F00, 1, 0x44, 1, 3), (0x0F01, 1, 0x44, 1, 3)]),
    "x": (2, 0x07612852, "EL1xx2 2In", [(0x1000, 1, 0x00, 1, 4), (0x1001, 1, 0x00, 1, 4)]),
    "io": (0xBF7, 0x1, "D16 2Out2In", [(0x0F02, 2, 0x64, 1, 3), (0x1000, 2, 0x20, 1, 4), (0x1800, 0, 0x00, 0, 0)]),
    "drive": (0x9A, 0x30924, "Servo 402", [(0x1000, 0x80, 0x26, 1, 1), (0x1080, 0x80, 0x22, 1, 2),
                                           (0x1100, 27, 0x64, 1, 3), (0x1180, 17, 0x20, 1, 4)]),
    "eoe": (0x15, 0x332, "D16 EoE", [(0x1000, 0x80, 0x26, 1, 1), (0x1080, 0x80, 0x22, 1, 2),
                                     (0x1100, 2, 0x64, 1, 3), (0x1180, 2, 0x20, 1, 4)]),
}
MBX_OUT, MBX_IN, MBX_SIZE, PD_OUT, PD_IN = 0x1000, 0x1080, 0x80, 0x1100, 0x1180
# The drive's object dictionary: (index, sub) -> (value, size in bytes)
OBJECTS = {(0x6502, 0): (0xA5, 4), (0x1C32, 1): (2, 2), (0x1C32, 4): (0x0007, 2), (0x603F, 0): (0, 2),
           (0x6098, 0): (35, 1), (0x6099, 1): (10000, 4), (0x6099, 2): (1000, 4), (0x609A, 0): (100000, 4),
           (0x607E, 0): (0, 1), (0x605D, 0): (1, 2), (0x607D, 1): (-(1 << 30), 4), (0x607D, 2): (1 << 30, 4),
           (0x6091, 1): (1, 4), (0x6091, 2): (1, 4), (0x607F, 0): (5000000, 4), (0x608F, 1): (1 << 17, 4),
           (0x608F, 2): (1, 4), (0x60C5, 0): (10000000, 4), (0x60C6, 0): (10000000, 4), (0x6072, 0): (3000, 2),
           (0x6080, 0): (3000, 4), (0x6087, 0): (10000, 4), (0x60E3, 0): (3, 1), (0x60E3, 1): (35, 1),
           (0x60E3, 2): (37, 1), (0x60E3, 3): (1, 1), (0x607C, 0): (0, 4), (0x1010, 1): (1, 4), (0x1011, 1): (1, 4)}
# The EoE node's PDO assignment and mapping: 16 output bits (7000:1), 16 input bits (6000:1).
EOE_OBJECTS = {(0x1C12, 0): (1, 1), (0x1C12, 1): (0x1600, 2), (0x1600, 0): (1, 1), (0x1600, 1): (0x70000110, 4),
               (0x1C13, 0): (1, 1), (0x1C13, 1): (0x1A00, 2), (0x1A00, 0): (1, 1), (0x1A00, 1): (0x60000110, 4)}
# CiA 301 store (0x1010) / restore-defaults (0x1011) parameters: sub 1-4 take these signatures.
SAVE, LOAD = int.from_bytes(b"save", "little"), int.from_bytes(b"load", "little")
STEP = 1000                                      # drive: counts moved per process-data cycle
# Bytes the master cannot write (ESC type/features, DL status, AL status and code).
READ_ONLY = [(0x0000, 0x0010), (0x0110, 0x0112), (0x0130, 0x0136)]


def sii_image(vendor, product, name, sms, alias=0):
    w = bytearray(0x80)                      # words 0x00-0x3F: config area and identity
    struct.pack_into("<H", w, 0x04 * 2, alias)
    struct.pack_into("<III", w, 0x08 * 2, vendor, product, 1)
    struct.pack_into("<HH", w, 0x3E * 2, 1, 1)          # EEPROM size, version
    cats = bytearray()
    s = bytes([1, len(name)]) + name.encode()
    s += b"\0" * (len(s) % 2)
    cats += struct.pack("<HH", 10, len(s) // 2) + s         # STRINGS
    if sms:
        d = b"".join(struct.pack("<HHBBBB", a, n, c, 0, e, t) for a, n, c, e, t in sms)
        cats += struct.pack("<HH", 41, len(d) // 2) + d     # SM
    cats += struct.pack("<HH", 0xFFFF, 0)                   # END
    return w + cats + b"\xff" * 16


class Slave:
    def __init__(self, kind, pos):
        vendor, product, name, sms = KINDS[kind]
        self.kind, self.pos, self.name = kind, pos, name
        self.mem = bytearray(0x10000)
        self.sii = bytearray(sii_image(vendor, product, name, sms))
        self.mem[0x0000] = 0x11                  # ESC type
        self.mem[0x0008] = 0x04                  # features: DC, LRW supported
        self.mem[0x0110] = 0x10                  # DL status: link on port 0
        struct.pack_into("<H", self.mem, 0x0012, 0)
        self.mem[0x0130] = 1                     # AL status INIT
        self.mem[0x0310] = 1                     # lost link counter port 0: the pair came up once
        self.peer = None                         # slave whose inputs this one's outputs drive
        self.mbx = kind in ("drive", "eoe")
        if self.mbx:                             # mailbox protocols: CoE, or EoE and CoE
            struct.pack_into("<HHHHB", self.sii, 0x18 * 2, MBX_OUT, MBX_SIZE, MBX_IN, MBX_SIZE, 0x04 if kind == "drive" else 0x06)
            self.od0 = OBJECTS if kind == "drive" else EOE_OBJECTS
            self.od = dict(self.od0)
            self.ip, self.frame, self.outbox = None, b"", []
        if kind == "drive":
            self.state, self.cw, self.act, self.target, self.moving = "sod", 0, 0, 0, False
            self.homing = 0                      # cycles left of a homing run
            self.status()

    # -- register memory ------------------------------------------------------------------
    def read(self, ado, n):
        return bytes(self.mem[ado:ado + n]) + b"\0" * max(0, ado + n - 0x10000)

    def write(self, ado, data):
        n = min(len(data), 0x10000 - ado)
        for i in range(n):
            a = ado + i
            if not any(lo <= a < hi for lo, hi in READ_ONLY):
                self.mem[a] = data[i]
        self.after_write(ado, n)

    def after_write(self, ado, n):
        end = ado + n
        if ado <= 0x0120 < end:
            self.al_control(self.mem[0x0120])
        if ado <= 0x0503 < end:
            self.eeprom(self.mem[0x0503] & 0x07)
        if self.mbx and ado < MBX_OUT + MBX_SIZE <= end:   # last byte of the receive mailbox: a request
            self.mailbox()
        if self.kind == "drive" and ado < PD_OUT + 27 and end > PD_OUT:
            self.drive_cycle()
        self.outputs_changed()

    def after_read(self, ado, n):
        if self.mbx and ado < MBX_IN + MBX_SIZE <= ado + n:
            self.mem[0x080D] &= ~0x08 & 0xFF     # send mailbox read: empty again
            if self.outbox:                      # the next fragment of an EoE answer
                self.post(2, self.outbox.pop(0))

    # -- mailbox: CoE SDO server (the drive, the EoE node) ---------------------------------
    def mailbox(self):
        m = self.mem
        ln, _, _, mtype = struct.unpack_from("<HHBB", m, MBX_OUT)
        if mtype & 0x0F == 2:
            return self.eoe(bytes(m[MBX_OUT + 6:MBX_OUT + 6 + ln]))
        coe = struct.unpack_from("<H", m, MBX_OUT + 6)[0]
        if mtype & 0x0F != 3 or coe >> 12 != 2:
            return
        cmd, idx, sub = struct.unpack_from("<BHB", m, MBX_OUT + 8)
        key, data = (idx, sub), bytes(m[MBX_OUT + 12:MBX_OUT + 16])
        if cmd >> 5 == 1:                        # download (expedited)
            n = 4 - ((cmd >> 2) & 3) if cmd & 2 else 4
            v = int.from_bytes(data[:n], "little", signed=True)
            if key in self.live():
                reply = struct.pack("<BHBI", 0x80, idx, sub, 0x06010002)   # read-only
            elif idx in (0x1010, 0x1011) and 1 <= sub <= 4:
                if v != (SAVE if idx == 0x1010 else LOAD):
                    reply = struct.pack("<BHBI", 0x80, idx, sub, 0x08000020)   # cannot be stored
                else:                            # nothing outlives the stand-in, so a store is only acknowledged;
                    if idx == 0x1011:            # restored defaults apply at once, not at the next reset
                        self.od = dict(self.od0)
                    reply = struct.pack("<BHBI", 0x60, idx, sub, 0)
            else:
                self.od[key] = (v, n)
                reply = struct.pack("<BHBI", 0x60, idx, sub, 0)
        elif cmd >> 5 == 2:                      # upload
            live = self.live()
            if key in live or key in self.od:
                v, n = live.get(key) or self.od[key]
                reply = struct.pack("<BHB", 0x43 | ((4 - n) << 2), idx, sub) + (v & 0xFFFFFFFF).to_bytes(4, "little")
            else:
                reply = struct.pack("<BHBI", 0x80, idx, sub, 0x06020000)   # no such object
        else:
            reply = struct.pack("<BHBI", 0x80, idx, sub, 0x05040001)       # command unknown
        self.post(3, struct.pack("<H", (3 << 12)) + reply)

    def post(self, mtype, body):
        out = struct.pack("<HHBB", len(body), 0, 0, mtype) + body
        self.mem[MBX_IN:MBX_IN + MBX_SIZE] = out + bytes(MBX_SIZE - len(out))
        self.mem[0x080D] |= 0x08                 # send mailbox full

    # -- EoE node: IP parameters, Ethernet frames in fragments, a UDP echo -------------------
    def eoe(self, d):
        if d[0] & 0x0F == 2:                     # set IP parameter request: flags, MAC, then the
            self.ip = d[14:18][::-1]             # IP address, its bytes reversed
            self.post(2, struct.pack("<BBH", 3, 0, 0))    # response, result 0
        elif d[0] & 0x0F == 0:                   # a fragment of a frame; the last one ends it
            self.frame = (b"" if d[2] & 0x3F == 0 else self.frame) + d[4:]
            if d[1] & 1:
                self.answer(self.frame)

    def answer(self, f):
        """An IPv4 UDP datagram sent to this node goes back with the MAC and IP addresses and the
        ports swapped (so its checksums still hold), in fragments of whole 32-byte blocks."""
        if f[12:14] != b"\x08\x00" or f[23] != 17 or f[30:34] != self.ip:
            return
        h = 14 + (f[14] & 0x0F) * 4
        r = f[6:12] + f[0:6] + f[12:26] + f[30:34] + f[26:30] + f[34:h] + f[h + 2:h + 4] + f[h:h + 2] + f[h + 4:]
        n = (MBX_SIZE - 10) // 32 * 32
        self.outbox = [struct.pack("<BBH", 0, i + n >= len(r), i // n | ((len(r) + 31) // 32 if i == 0 else i // 32) << 6)
                       + r[i:i + n] for i in range(0, len(r), n)]
        self.post(2, self.outbox.pop(0))

    def live(self):
        if self.kind != "drive":
            return {}
        return {(0x6041, 0): (self.sw, 2), (0x6064, 0): (self.act, 4), (0x6061, 0): (self.mem[PD_OUT + 26], 1)}

    # -- drive: CiA-402 state machine and a plain motion ------------------------------------
    def drive_cycle(self):
        cw, prev = struct.unpack_from("<H", self.mem, PD_OUT)[0], self.cw
        self.cw, rise = cw, cw & ~prev
        target, mode = struct.unpack_from("<i", self.mem, PD_OUT + 6)[0], self.mem[PD_OUT + 26]
        st = self.state
        if st == "fault":
            if rise & 0x80:
                st = "sod"
                self.od[(0x603F, 0)] = (0, 2)
        elif not cw & 0x02 or not cw & 0x04:     # disable voltage, quick stop
            st = "sod"
        elif cw & 0x8F == 0x06:                  # shutdown
            st = "rts"
        elif cw & 0x8F == 0x07 and st in ("rts", "so", "oe"):
            st = "so"
        elif cw & 0x8F == 0x0F and st in ("rts", "so", "oe"):
            st = "oe"
        if st != "oe":
            self.moving, self.homing = False, 0
        elif mode == 6 and rise & 0x10:          # homing (method 35): after a run of 100 cycles (target
            self.homing, self.moving = 100, False # reached off) this position becomes the home offset
        elif self.homing:
            self.homing -= 1
            if not self.homing:
                self.act = self.target = self.od[(0x607C, 0)][0]
        elif mode == 1 and rise & 0x10:          # profile position: new set-point
            self.target = self.act + target if cw & 0x40 else target
            self.moving = True
            if not self.od[(0x607D, 1)][0] <= self.target <= self.od[(0x607D, 2)][0]:
                st, self.moving = "fault", False # past a software position limit
                self.od[(0x603F, 0)] = (0x8612, 2)   # reference limit
        if mode != 1:                            # a position move ends with its mode
            self.moving = False
        halted = bool(cw & 0x100)
        vel = 0
        if self.moving and not halted:
            d = max(-STEP, min(STEP, self.target - self.act))
            self.act += d
            vel = d
            self.moving = self.act != self.target
        elif st == "oe" and mode == 3 and not halted:   # profile velocity: 60FF in counts/s, a cycle taken as 2 ms
            vel = struct.unpack_from("<i", self.mem, PD_OUT + 22)[0] // 500
            self.act += vel
        if cw != prev or st != self.state:
            print("slave %d: control word 0x%04x mode %d, %s -> %s" % (self.pos, cw, mode, self.state, st), flush=True)
        self.state, self.vel = st, vel
        self.status()

    def status(self):
        sw = {"sod": 0x40, "rts": 0x31, "so": 0x33, "oe": 0x37, "fault": 0x08}[self.state]
        cw = self.cw
        if self.state == "oe":
            if not (self.moving or self.homing) or cw & 0x100:
                sw |= 0x400                      # target reached (or halted)
            if cw & 0x10:
                sw |= 0x1000                     # set-point acknowledge / homing attained
        self.sw = sw
        struct.pack_into("<HiiihB", self.mem, PD_IN, sw, 0, self.act, getattr(self, "vel", 0) * 500,
                         0, self.mem[PD_OUT + 26])

    def al_control(self, v):
        state = v & 0x0F
        if state in (1, 2, 3, 4, 8):
            self.mem[0x0130] = state             # error flag (bit 4) cleared
            struct.pack_into("<H", self.mem, 0x0134, 0)

    def eeprom(self, cmd):
        addr = struct.unpack_from("<I", self.mem, 0x0504)[0] * 2
        if cmd == 1:                             # read: 4 words into 0x0508
            chunk = self.sii[addr:addr + 8]
            self.mem[0x0508:0x0510] = chunk + b"\xff" * (8 - len(chunk))
        elif cmd == 2 and addr + 2 <= len(self.sii):   # write one word
            self.sii[addr:addr + 2] = self.mem[0x0508:0x050A]
        self.mem[0x0503] &= 0x78                 # command done, not busy, no error

    def outputs_changed(self):
        if self.kind == "io":                    # inputs follow outputs
            self.mem[0x1000:0x1002] = self.mem[0x0F02:0x0F04]
        if self.peer is not None:                # output node wired to an input node
            self.peer.mem[0x1000:0x1002] = self.mem[0x0F00:0x0F02]

    # -- FMMU: logical <-> physical ------------------------------------------------------
    def fmmus(self):
        for i in range(16):
            e = self.mem[0x0600 + 16 * i:0x0610 + 16 * i]
            lstart, ln, _, _, pstart, _, ftype, act = struct.unpack_from("<IHBBHBBB", e)
            if act & 1 and ln:
                yield lstart, ln, pstart, ftype

    def logical(self, addr, data, rd, wr):
        """Reads into / writes from data (bytearray) for the logical window at addr; returns
        the working-counter increment."""
        inc, n = 0, len(data)
        for lstart, ln, pstart, ftype in self.fmmus():
            lo, hi = max(addr, lstart), min(addr + n, lstart + ln)
            if lo >= hi:
                continue
            p, d = pstart + lo - lstart, lo - addr
            if rd and ftype & 1:
                data[d:d + hi - lo] = self.mem[p:p + hi - lo]
                inc |= 1
            if wr and ftype & 2:
                self.write(p, data[d:d + hi - lo])
                inc |= 2
        return inc

    def station(self):
        return struct.unpack_from("<H", self.mem, 0x0010)[0]


def process(slaves, frame):
    """Walks the datagrams of one EtherCAT frame through every slave in order."""
    buf = bytearray(frame)
    hdr = struct.unpack_from("<H", buf, 14)[0]
    if hdr >> 12 != 1:
        return None
    dgrams, pos, end = [], 16, 16 + (hdr & 0x7FF)
    while pos + 12 <= min(end, len(buf)):
        ln = struct.unpack_from("<H", buf, pos + 6)[0]
        dgrams.append((pos, ln & 0x7FF))
        pos += 12 + (ln & 0x7FF)
        if not ln & 0x8000:
            break
    for s in slaves:
        for pos, n in dgrams:
            cmd = buf[pos]
            adp, ado = struct.unpack_from("<HH", buf, pos + 2)
            data = memoryview(buf)[pos + 10:pos + 10 + n]
            wkc = struct.unpack_from("<H", buf, pos + 10 + n)[0]
            inc = 0
            if cmd in (1, 2, 3, 13):             # auto-increment: addressed at ADP 0
                me = adp == 0
                struct.pack_into("<H", buf, pos + 2, (adp + 1) & 0xFFFF)
            elif cmd in (4, 5, 6, 14):           # configured station address
                me = adp == s.station()
            elif cmd in (7, 8, 9):               # broadcast
                me = True
                struct.pack_into("<H", buf, pos + 2, (adp + 1) & 0xFFFF)
            else:
                me = None
            if cmd in (1, 4) and me:             # xPRD
                data[:] = s.read(ado, n); s.after_read(ado, n); inc = 1
            elif cmd in (2, 5, 8) and me:        # xPWR, BWR
                s.write(ado, bytes(data)); inc = 1
            elif cmd in (3, 6) and me:           # xPRW
                old = s.read(ado, n); s.write(ado, bytes(data)); data[:] = old; inc = 3
            elif cmd == 7:                       # BRD: ORed
                data[:] = bytes(a | b for a, b in zip(data, s.read(ado, n))); inc = 1
            elif cmd == 9:                       # BRW
                old = s.read(ado, n); s.write(ado, bytes(data))
                data[:] = bytes(a | b for a, b in zip(data, old)); inc = 3
            elif cmd in (13, 14):                # ARMW/FRMW: addressed reads, others write
                if me:
                    data[:] = s.read(ado, n)
                else:
                    s.write(ado, bytes(data))
                inc = 1
            elif cmd in (10, 11, 12):            # LRD, LWR, LRW
                addr = struct.unpack_from("<I", buf, pos + 2)[0]
                tmp = bytearray(data)
                got = s.logical(addr, tmp, cmd != 11, cmd != 10)
                data[:] = tmp
                inc = (1 if got & 1 else 0) + (2 if got & 2 and cmd == 12 else 1 if got & 2 else 0)
            del data
            struct.pack_into("<H", buf, pos + 10 + n, (wkc + inc) & 0xFFFF)
    buf[6] |= 0x02                               # source MAC: processed by a slave
    return bytes(buf)


def main():
    ifname = sys.argv[1] if len(sys.argv) > 1 else "fcatpeer"
    kinds = (sys.argv[2] if len(sys.argv) > 2 else "hub,y,x,io,drive").split(",")
    slaves = [Slave(k, i) for i, k in enumerate(kinds)]
    for a, b in zip(slaves, slaves[1:]):
        if a.kind == "y" and b.kind == "x":
            a.peer = b
    sck = socket.socket(socket.AF_PACKET, socket.SOCK_RAW, socket.htons(ETH_P_ECAT))
    sck.bind((ifname, ETH_P_ECAT))
    print("ecatseg on %s: %s" % (ifname, ", ".join("%d %s" % (s.pos, s.name) for s in slaves)), flush=True)
    while True:
        frame, addr = sck.recvfrom(65536)
        if addr[2] == PACKET_OUTGOING or len(frame) < 16 + 12:
            continue
        reply = process(slaves, frame)
        if reply:
            sck.send(reply)


if __name__ == "__main__":
    main()
