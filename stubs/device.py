#!/usr/bin/env python3
"""Stand-in for the USB serial programming cable and the device behind it, which this machine
does not have.

Usage: device.py FOLDER

Opens a pseudo-terminal in raw mode and writes FOLDER/MSSerial_PortName, the WMI class that
stubs/Management.cs serves when WMI_REPOSITORY names FOLDER: one port, a cable whose InstanceName
holds VID_067B&PID_2303, at the terminal's path. Then it echoes every byte the program sends and
prints each read on stdout as hex, and it sends the program whatever arrives on its own stdin,
as the device's output. At the end of its stdin it goes on echoing.
"""
import os
import pty
import select
import sys
import tty

folder = sys.argv[1]
device, port = pty.openpty()
# The port stays open for the whole run: closing its last handle would reset the raw mode.
tty.setraw(port)
table = os.path.join(folder, "MSSerial_PortName")
with open(table + ".new", "w") as f:
    f.write("InstanceName\tPortName\n")
    f.write(f"USB\\VID_067B&PID_2303\\5&2C8A6F1&0&1_0\t{os.ttyname(port)}\n")
os.replace(table + ".new", table)

stdin = sys.stdin.buffer.fileno()
sources = [device, stdin]
while True:
    for source in select.select(sources, [], [])[0]:
        data = os.read(source, 4096)
        if not data:
            sources.remove(stdin)
            continue
        if source == device:
            print(data.hex(), flush=True)
        os.write(device, data)
