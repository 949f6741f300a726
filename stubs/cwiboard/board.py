#!/usr/bin/env python3
"""Stand-in for the CWI board (a device: a motor and four force sensors), for tests.

Opens a pseudo-terminal pair, prints the device path of the program's end as its first line,
then serves the board protocol of DESIGN.md on it until it is killed. The motor angle starts
at 90 and moves toward its target at the set rate ("M r <s>": seconds per quarter turn;
a rate of 0 reaches it at once), answering ACK on arrival; while streaming, an "F:" line goes
out every 20 ms with the current angle and the sensor rest level.
"""
import os
import pty
import select
import sys
import time
import tty

REST = 2047
IDENTITY = "CWI 2.0 V1.3"


class Board:
    def __init__(self, fd):
        self.fd = fd
        self.angle = 90.0
        self.target = None
        self.rate = 1.0
        self.moved_at = time.monotonic()
        self.stream_start = None
        self.centre = [REST] * 4

    def send(self, line):
        os.write(self.fd, (line + "\n").encode("ascii"))

    def move(self):
        now = time.monotonic()
        if self.target is not None:
            step = 90.0 / self.rate * (now - self.moved_at) if self.rate else float("inf")
            if abs(self.target - self.angle) <= step:
                self.angle = self.target
                self.target = None
                self.send("ACK")
            else:
                self.angle += step if self.target > self.angle else -step
        self.moved_at = now

    def command(self, line):
        words = line.split()
        if words[:2] == ["M", "r"] and len(words) == 3:
            self.rate = float(words[2])
        elif words[:2] == ["M", "a"] and len(words) == 3:
            self.target = float(words[2])
        elif words == ["M", "f"]:
            self.target = 0.0
        elif words == ["M", "stop"]:
            self.target = None
        elif words[:2] == ["F", "start"] and len(words) >= 3:
            self.stream_start = time.monotonic()
        elif words == ["F", "stop"]:
            self.stream_start = None
        elif words[:2] == ["F", "centre"] and len(words) == 3:
            self.centre = [int(float(v)) for v in words[2].split(",")]
        elif words == ["V"]:
            self.send(IDENTITY)
        else:
            self.send("ERR " + line)

    def sample(self):
        ms = int((time.monotonic() - self.stream_start) * 1000)
        self.send("F:%d,%d,%d,%d,%d,%d" % ((ms, round(self.angle)) + (REST,) * 4))


def main():
    master, slave = os.openpty()
    # Raw, so the line discipline neither echoes the commands nor rewrites the line ends.
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    board = Board(master)
    pending = b""
    while True:
        ready, _, _ = select.select([master], [], [], 0.02)
        if ready:
            pending += os.read(master, 1024)
            while b"\n" in pending:
                raw, pending = pending.split(b"\n", 1)
                line = raw.decode("ascii", "replace").strip()
                if line:
                    try:
                        board.command(line)
                    except ValueError:
                        board.send("ERR " + line)
        board.move()
        if board.stream_start is not None:
            board.sample()


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        sys.exit(0)
