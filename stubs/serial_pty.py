"""Shared by the stand-in devices in stubs/: a raw pty whose slave's name is linked to a serial port path."""
import os, signal, sys, tty


def open_port(port):
    """Returns the master side; SIGTERM then ends the stand-in through its finally blocks."""
    master, slave = os.openpty()
    tty.setraw(slave)
    os.set_blocking(master, False)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    return master


def send(master, data):
    try:
        os.write(master, data)
    except BlockingIOError:  # nobody reads the port
        pass
