#!/usr/bin/env python3
# Stand-in for the EEG headset (a device), not the real one. It opens a pseudo-terminal, links it at the given path
# and sends a packet about once a second holding poor signal (0x02), attention (0x04), meditation (0x05) and battery
# (0x01). Usage: headset.py PATH [SIGNAL ATTENTION MEDITATION BATTERY]. Lines on standard input:
# four numbers change the values, "stop" stops sending (the port stays open), "start" sends again,
# "bad" sends one packet with a wrong checksum. It ends at the end of its input, or when killed (SIGTERM, Ctrl-C),
# and then removes its link.
import os, pty, signal, sys, termios, threading, time, tty

link = sys.argv[1]
values = [int(v) for v in sys.argv[2:6]] or [0, 60, 40, 100]
sending = True
master, slave = pty.openpty()
tty.setraw(slave)


def send(checksum_offset=0):
    payload = bytes([0x02, values[0], 0x04, values[1], 0x05, values[2], 0x01, values[3]])
    termios.tcflush(slave, termios.TCIFLUSH)  # a packet nobody read is lost, as on the air
    os.write(master, bytes([0xAA, 0xAA, len(payload)]) + payload + bytes([(~sum(payload) + checksum_offset) & 0xFF]))


def commands():
    global sending, values
    for line in sys.stdin:
        words = line.split()
        if words == ["stop"] or words == ["start"]:
            sending = words == ["start"]
        elif words == ["bad"]:
            send(1)
        elif len(words) == 4:
            values = [int(v) for v in words]
    os.kill(os.getpid(), signal.SIGTERM)


signal.signal(signal.SIGTERM, lambda *args: sys.exit(0))
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(slave), link)
try:
    threading.Thread(target=commands, daemon=True).start()
    while True:
        if sending:
            send()
        time.sleep(1)
except KeyboardInterrupt:
    pass
finally:
    os.remove(link)
