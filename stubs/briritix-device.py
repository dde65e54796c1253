#!/usr/bin/env python3
"""Stand-in for the BririTix device, for machines without it and without the Windows HID API.

Makes a pseudo-terminal and links it into the folder named by HID_DEVICE_DIR as
hid#vid_0b6a&pid_5346, where the stand-in Win32Usb (stubs/Win32Usb.cs) finds it. Every 30 ms it
writes a 32-byte input report: report id 0, the 15 analog values low byte first, the digital byte.
The values are the 15 or 16 numbers on the command line; a line of numbers on standard input
replaces them. Each output report it receives (the LEDs) is printed as hex. At the end of its
input, or on SIGTERM, it removes the link and closes the terminal: the device is unplugged.

    HID_DEVICE_DIR=/tmp/hid python3 stubs/briritix-device.py 32767 32767 ... 0
"""
import fcntl, os, pty, select, signal, struct, sys, termios, time, tty

INPUT_REPORT_LENGTH = 32
OUTPUT_REPORT_LENGTH = 8
NAME = "hid#vid_0b6a&pid_5346"


def parse(words):
    numbers = [int(w) for w in words]
    if len(numbers) not in (15, 16):
        raise ValueError("give 15 analog values and an optional digital byte")
    return numbers + [0] * (16 - len(numbers))


def report(numbers):
    return struct.pack("<B15HB", 0, *numbers)


def main():
    numbers = parse(sys.argv[1:])
    folder = os.environ.get("HID_DEVICE_DIR")
    if not folder:
        sys.exit("HID_DEVICE_DIR is not set")
    os.makedirs(folder, exist_ok=True)
    link = os.path.join(folder, NAME)

    master, slave = pty.openpty()
    tty.setraw(slave)
    # A read of a whole report waits for the whole report.
    attributes = termios.tcgetattr(slave)
    attributes[6][termios.VMIN] = INPUT_REPORT_LENGTH
    termios.tcsetattr(slave, termios.TCSANOW, attributes)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("device at " + link, flush=True)

    received = b""
    next_report = time.monotonic()
    try:
        while True:
            timeout = max(0.0, next_report - time.monotonic())
            ready, _, _ = select.select([sys.stdin, master], [], [], timeout)
            if sys.stdin in ready:
                line = sys.stdin.readline()
                if not line:
                    break
                try:
                    numbers = parse(line.split())
                except ValueError as error:
                    print(error, flush=True)
            if master in ready:
                received += os.read(master, 1024)
                while len(received) >= OUTPUT_REPORT_LENGTH:
                    print(received[:OUTPUT_REPORT_LENGTH].hex(" ").upper(), flush=True)
                    received = received[OUTPUT_REPORT_LENGTH:]
            if time.monotonic() >= next_report:
                next_report += 0.03
                # Reports nobody reads are not piled up: a few waiting is enough.
                waiting = struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0" * 4))[0]
                if waiting < 4 * INPUT_REPORT_LENGTH:
                    os.write(master, report(numbers))
    finally:
        os.remove(link)
        os.close(master)
        os.close(slave)


if __name__ == "__main__":
    main()
