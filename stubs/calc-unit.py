#!/usr/bin/env python3
"""Stand-in for the CALC unit on a serial line.

The CALC unit is a device and is not rebuilt here: this plain stand-in answers what CALCDevice
writes, so that the library can run without one.

Usage: calc-unit.py DATAFILE COMMAND [ARGS...]

It opens a pseudo-terminal and runs COMMAND in a private mount namespace in which the only
serial port is /dev/ttyS0, the pseudo-terminal's other side. It serves the unit until COMMAND
ends and exits with COMMAND's status. DATAFILE holds the live lines (starting with "$"), sent
once a second in active mode, and stored values as GROUP:INDEX=VALUE (INDEX in hex).
"""
import fcntl
import os
import pty
import select
import subprocess
import sys
import time
import tty

# Mounted inside the namespace only: a /sys/class/tty that lists ttyS0 alone, and the
# pseudo-terminal over /dev/ttyS0. COMMAND runs only when every step worked.
NAMESPACE_SETUP = (
    'mount -t tmpfs calc-unit /sys/class/tty'
    ' && mkdir -p /sys/class/tty/ttyS0/device'
    ' && : > /sys/class/tty/ttyS0/device/id'
    ' && mount --bind "$0" /dev/ttyS0'
    ' && exec "$@"'
)

# The Reserved fields that the library reads as hex.
HEX_FIELDS = {("2240", 0x11), ("2200", 0xB), ("2210", 0xB)}

SENSORS = ["BOOMTIP", "DECK", "CRANE", "DRAFT", "STICK", "BCKHOE", "CLAMS"]


def load(path):
    live, stored = [], {}
    with open(path) as f:
        for line in f:
            line = line.strip()
            if not line:
                continue
            if line.startswith("$"):
                live.append(line)
            else:
                key, value = line.split("=", 1)
                group, index = key.split(":")
                stored[(group, int(index, 16))] = value
    return live, stored


class Unit:
    def __init__(self, fd, live, stored):
        self.fd = fd
        self.live = live
        self.stored = stored
        self.active = True

    def send(self, *lines):
        data = "".join(line + "\r\n" for line in lines).encode()
        try:
            os.write(self.fd, data)
        except BlockingIOError:
            pass  # nobody reads the line: what does not fit is lost

    def answer(self, command):
        parts = command.split(":")
        if command == "SETUP":
            self.active = False
            self.send("ENTER Program Mode")
        elif command == "RESET":
            self.send("RESET CAUSE: 8")
            self.active = True
        elif len(parts) == 4 and parts[0] in ("0d", "0x"):
            self.settings(*parts)
        elif command in ("ZERO1", "ZERO2"):
            self.send("$>ENC" + command[-1] + ".ZERO")
        elif len(parts) == 2 and parts[0] in ("SP1", "SP2"):
            self.send("SAVED" + parts[0][-1])
        elif command.startswith("CANOPEN:SETNODE:") and (name := self.sensor(parts[2])):
            self.send(command, name)
        else:
            self.send("Command not found")

    def settings(self, base, group, index, value):
        try:
            key = (group, int(index, 16))
        except ValueError:
            self.send("Command not found")
            return
        if value == "?":
            self.send("Index:%s Sub:%s Val:%s" % (group, index, self.stored.get(key, "0")))
            return
        try:
            number = int(value, 16 if base == "0x" else 10)
            value = ("%X" if key in HEX_FIELDS else "%d") % number
        except ValueError:
            pass
        self.stored[key] = value
        self.send("Index:%s Sub:%s Set" % (group, index))

    @staticmethod
    def sensor(text):
        if text in SENSORS:
            return text
        if text.isdigit() and 1 <= int(text) <= len(SENSORS):
            return SENSORS[int(text) - 1]
        return None


def main():
    if len(sys.argv) < 3:
        sys.exit("usage: calc-unit.py DATAFILE COMMAND [ARGS...]")
    live, stored = load(sys.argv[1])
    master, slave = pty.openpty()
    tty.setraw(slave)
    fcntl.fcntl(master, fcntl.F_SETFL, fcntl.fcntl(master, fcntl.F_GETFL) | os.O_NONBLOCK)
    child = subprocess.Popen(["unshare", "-m", "--propagation", "private", "sh", "-c",
                              NAMESPACE_SETUP, os.ttyname(slave)] + sys.argv[2:])
    unit = Unit(master, live, stored)
    pending = b""
    next_burst = time.monotonic()
    while child.poll() is None:
        if unit.active and time.monotonic() >= next_burst:
            unit.send(*unit.live)
            next_burst = time.monotonic() + 1
        if select.select([master], [], [], 0.1)[0]:
            try:
                pending += os.read(master, 4096)
            except OSError:
                continue
            while b"\n" in pending:
                line, pending = pending.split(b"\n", 1)
                command = line.decode(errors="replace").strip()
                if command:
                    unit.answer(command)
    sys.exit(child.returncode)


if __name__ == "__main__":
    main()
