#!/usr/bin/env python3
"""Stand-in for the pinball controller at the far end of its Bluetooth serial link: a
pseudo-terminal, reached through the symbolic link LINK. Each key read from standard input sends
one frame: n, l, r, b the flippers none, left, right, both; 1-5 the ball launcher pulled to that
level; 0 the launcher released; any other key goes out as one stray byte. q or the end of input
closes the link, as the controller does when it falls asleep.

Usage: python3 stubs/controller.py LINK"""
import os, sys, termios, time, tty

FLIPPERS = b"nlrb"


def frame(key):
    if key in FLIPPERS:
        return bytes([0x5A, 0x3F, 0x01, FLIPPERS.index(key), 0, 0])
    if key in b"12345":
        return bytes([0x5A, 0x3F, 0x02, int(key) - 1, 0, 0])
    if key == b"0":
        return bytes([0x5A, 0x3F, 0x02, 0, 0, 0x01])
    return key


def main(link):
    master, slave = os.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), link)
    keyboard = sys.stdin.isatty()
    if keyboard:
        saved = termios.tcgetattr(0)
        tty.setcbreak(0)
    print(f"Controller on {link}: n l r b flippers, 1-5 pull, 0 release, q sleep", file=sys.stderr)
    try:
        while True:
            key = os.read(0, 1)
            if key in (b"", b"q"):
                break
            os.write(master, frame(key))
            time.sleep(0.1)
    finally:
        os.close(master)
        os.close(slave)
        os.remove(link)
        if keyboard:
            termios.tcsetattr(0, termios.TCSADRAIN, saved)


if __name__ == "__main__":
    main(sys.argv[1])
