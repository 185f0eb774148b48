#!/usr/bin/env python3
"""Stand-in for the device on the other end of the serial cable (an antenna controller or
earth station with its TSS_MON monitor, or a handheld): hardware that can't be had here.

It makes a pseudo-terminal, keeps its own end open, links the other end under a name that the
programs list (default /dev/ttyUSB0) and answers as the device does, in the mode it is given:
  cotp, mpt, cotm, monitor   the Download Utility's four downloads
  handheld                   the Monitor Loader's update: the loader's transfer, then the
                             handheld's menus (a screen is 0xFC and 33 characters; after each
                             0xFC it waits for a key, code and complement, and shows the screen
                             that the key leads to) until the new monitor answers
Each transfer's blocks are checked (STX, sequence number, complement, 0xAA 0x55, then EOT),
and the image received is written to OUT/<the name the program sent>.
Exit status 0 when the run went as the device expects it to, 1 otherwise."""
import argparse, os, select, sys, time, tty

PAUSE = 0.3  # before each answer: the programs sleep and reopen the port between their steps


class Device:
    def __init__(self, link, out):
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)  # the slave stays open here, so the raw settings stay
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)
        self.out, self.buf = out, b""

    def log(self, text):
        print("device: " + text, file=sys.stderr, flush=True)

    def send(self, data, pause=PAUSE):
        time.sleep(pause)
        os.write(self.master, data)
        self.log("sent %r" % data[:40])

    def fill(self, timeout=None):
        ready, _, _ = select.select([self.master], [], [], timeout)
        if ready:
            self.buf += os.read(self.master, 65536)
        return bool(ready)

    def take(self, count):
        while len(self.buf) < count:
            self.fill()
        data, self.buf = self.buf[:count], self.buf[count:]
        return data

    def until(self, want):
        """Reads up to and including want; returns what came before it."""
        while want not in self.buf:
            self.fill()
        before, _, self.buf = self.buf.partition(want)
        return before

    def prompt_until_cr(self, text):
        """Prints text every second until a CR comes, as a monitor waiting for its user."""
        while b"\r" not in self.buf:
            self.send(text, 0)
            self.fill(1.0)
        self.until(b"\r")
        self.send(text)

    def answer_crs_until(self, prompt, command):
        """Answers each CR or LF with the prompt until the command byte comes."""
        while True:
            byte = self.take(1)
            if byte in b"\r\n":
                self.send(prompt)
            elif byte == command:
                return

    def receive(self):
        """YMODEM-G as the programs speak it: G, the file name, G, blocks, EOT."""
        self.send(b"YMODEM-G\r\n")
        self.send(b"G", 0.5)  # a chunk of its own: the programs compare the whole read with "G"
        self.fill()
        while self.fill(0.5):
            pass
        name, self.buf = self.buf.decode("ascii"), b""
        self.log("file name %r" % name)
        self.send(b"G")
        image, seq = b"", 1
        while True:
            kind = self.take(1)
            if kind == b"\x04":
                break
            block = self.take(1028)
            if kind != b"\x02" or block[0] != seq or block[1] != (~seq & 0xFF) or block[-2:] != b"\xaa\x55":
                raise SystemExit("device: bad block %d: %r %r" % (seq, kind, block[:2] + block[-2:]))
            image += block[2:-2]
            seq = (seq + 1) & 0xFF
        self.log("received %d blocks" % (seq - 1))
        with open(os.path.join(self.out, os.path.basename(name)), "wb") as f:
            f.write(image.rstrip(b"\0"))
        return image

    def load(self, prompt, last):
        """From the monitor's prompt to the end of one download, ending on the text last."""
        self.answer_crs_until(prompt, b"L")
        image = self.receive()
        self.send(b"\r\nDONE\r\n")
        count = self.take(6).decode("ascii")
        if count != "N%05d" % image.count(b"S"):
            raise SystemExit("device: line count %r, %d lines received" % (count, image.count(b"S")))
        self.send(b"\r\n" + count.encode() + b" OK\r\n")
        self.send(last, 3.5)  # the program waits 2 s and reopens at 9600 first

    def key(self):
        """Starts a screen with 0xFC; returns the key pressed then (code and complement), or None."""
        self.send(b"\xfc", 0.2)
        if not (self.buf or self.fill(1.5)):
            return None
        key = self.take(2)
        if key[1] != (~key[0] & 0xFF):
            raise SystemExit("device: bad key %r" % key)
        return key[0]

    def handheld(self):
        """The handheld's menus, from the running monitor to SET TEST, RUN NOW, and the new monitor."""
        shown, code = "monitor", 0
        while True:
            key = self.key()
            if key is not None:
                self.log("key 0x%02X on %s" % (key, shown))
            if key is None:
                pass
            elif key == 0x02:
                shown, code = "code", 0
            elif shown == "code" and key == 0x20:
                code += 1
            elif shown == "code" and key == 0x08 and code == 13:
                shown = "accepted"
            elif shown == "accepted" and key == 0x04:
                shown = "cancel"
            elif shown == "cancel" and key == 0x20:
                shown = "run"
            elif shown == "run" and key == 0x08:
                break
            else:
                raise SystemExit("device: key 0x%02X not expected on %s" % (key, shown))
            text = {"monitor": "TSS_MON   MonLoad Ver 1.0",
                    "code": "TECH SETUP Code  %02d" % code,
                    "accepted": "TECH SETUP Code  13 accepted",
                    "cancel": "SET TEST  Load Monitor   cancel",
                    "run": "SET TEST  Load Monitor  RUN NOW"}[shown]
            # after a key the program sleeps up to 700 ms before it reads on
            self.send(text.ljust(33).encode(), 0.1 if key is None else 1.0)
        self.send(b"\r\nPC TEST\r\n")
        self.until(b"U")
        self.key()
        self.send(b"TSS_MON   MonLoad Ver 2.4  S/N #1", 0.1)


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    parser.add_argument("mode", choices=["cotp", "mpt", "cotm", "monitor", "handheld"])
    parser.add_argument("--link", default="/dev/ttyUSB0", help="the port name to link to the pseudo-terminal")
    parser.add_argument("--out", default=".", help="folder for the images received")
    args = parser.parse_args()
    device = Device(args.link, args.out)
    device.log("%s on %s (%s)" % (args.mode, args.link, os.ttyname(device.slave)))
    try:
        if args.mode == "handheld":
            device.until(b"\r")  # the Monitor Loader sends a CR 5 s after it opens the port
            device.send(b"\r\nTSS_MON>")
            device.answer_crs_until(b"\r\nTSS_MON>", b"L")
            device.receive()
            device.send(b"\r\nDONE\r\n")
            device.send(b"\r\nLOADER RUNNING\r\n", 1.0)
            time.sleep(3.5)  # the program waits 2 s and reopens at 9600
            device.handheld()
        else:
            device.prompt_until_cr(b"\r\nMONITOR CHECK\r\n" if args.mode == "cotm" else b"\r\nTSS_MON>")
            device.load(b"\r\nTSS_MON>", b"\r\nTEST\r\n" if args.mode == "mpt" else b"\r\nREADY\r\n")
        if args.mode == "monitor":
            # the handheld, set to SET TEST->Load Monitor, at 38400
            device.prompt_until_cr(b"\r\nMonitor>")
            device.answer_crs_until(b"\r\nMonitor>", b"L")
            device.receive()
            device.send(b"\r\nLOADING MONITOR\r\n")
            device.send(b"\r\nREADY\r\n", 3.5)
        time.sleep(2)
        device.log("done")
    finally:
        os.remove(args.link)


if __name__ == "__main__":
    main()
