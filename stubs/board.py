#!/usr/bin/env python3
"""Stand-in for NANCSY's stepper-motor controller boards, not their firmware: a small model
written from what NANCSY sends and expects, answering the serial line on stdin/stdout byte by
byte. Two boards answer: ID 15 (axes 1-4) and ID 1 (axes 5-8). Each finished move is printed
to stderr: board, axis, direction, steps, end position and speed divider."""
import os
import sys
import time

MARK = 0xA5
WRITE, READ = 0x80, 0x40
ID_ADDRESS, PRESCALER_ADDRESS = 63, 62
CLOCK, PULSES_PER_CYCLE = 5000000, 16


class Axis:
    def __init__(self):
        self.left = 0         # steps still to go
        self.divider = 0
        self.control = 0      # low three bits: 3 runs up, 2 runs down; the rest is the power
        self.position = 0     # absolute step position
        self.moved = 0        # steps of the current move
        self.fraction = 0.0

    def direction(self):
        return {3: 1, 2: -1}.get(self.control & 7, 0)

    def finish(self, board, k):
        if self.moved:
            sys.stderr.write("board %d axis %d %s %d steps position %d divider %d\n" % (
                board, k + 1, "up" if self.direction() > 0 else "down", self.moved, self.position, self.divider))
            sys.stderr.flush()
        self.moved, self.fraction = 0, 0.0


class Board:
    def __init__(self, ident):
        self.ident = ident
        self.registers = [0] * 64
        self.axes = [Axis() for _ in range(4)]

    def advance(self, seconds, prescaler):
        for k, axis in enumerate(self.axes):
            if not axis.direction() or not axis.left:
                continue
            axis.fraction += seconds * CLOCK / ((prescaler + 1) * PULSES_PER_CYCLE * (axis.divider + 1))
            steps = min(axis.left, int(axis.fraction))
            axis.fraction -= steps
            axis.left -= steps
            axis.moved += steps
            axis.position += steps * axis.direction()
            if not axis.left:
                axis.finish(self.ident, k)
                axis.control &= ~7

    def write(self, address, data):
        if address < 16:
            axis, part = self.axes[address // 4], address % 4
            if part == 0:
                axis.left = (axis.left & 0xFF00) | data
            elif part == 1:
                axis.left = (axis.left & 0xFF) | (data << 8)
            elif part == 2:
                axis.divider = data
            else:
                if axis.direction() and (data & 7) != (axis.control & 7):
                    axis.finish(self.ident, address // 4)
                axis.control = data
        else:
            self.registers[address] = data

    def read(self, address):
        if address < 16:
            axis, part = self.axes[address // 4], address % 4
            return [axis.left & 0xFF, axis.left >> 8, axis.divider, axis.control][part]
        return self.registers[address]


def main():
    boards = {15: Board(15), 1: Board(1)}
    selected, prescaler = 15, 0
    pending = None            # (command, address) waiting for its data or dummy byte
    last = time.monotonic()
    while True:
        data = os.read(0, 1)
        if not data:
            return
        byte = data[0]
        now = time.monotonic()
        for board in boards.values():
            board.advance(now - last, prescaler)
        last = now
        board = boards.get(selected)
        if pending is None:
            if byte & WRITE:
                pending = (WRITE, byte & 0x3F)
            elif byte & READ:
                pending = (READ, byte & 0x3F)
            else:
                continue
            answer = MARK
        else:
            command, address = pending
            pending = None
            if command == READ:
                answer = board.read(address) if board else 0xFF
            else:
                answer = byte
                if address == ID_ADDRESS:
                    selected = byte & 0x0F        # the upper bits are access flags
                elif address == PRESCALER_ADDRESS:
                    prescaler = byte              # the master's clock divider drives every board
                elif board:
                    board.write(address, byte)
        os.write(1, bytes([answer]))


if __name__ == "__main__":
    main()
