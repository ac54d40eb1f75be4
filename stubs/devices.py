#!/usr/bin/python3
"""STAND-IN for the devices that DeviceFinder2 finds on the network (no real device is involved).

Each stand-in device answers on its own loopback address, UDP port 12346, from the state kept in
its folder STATE/devices/<name>/ (the same folder the SSH stand-in chroots into, so a serial number
or service changed over SSH shows in the next reply):
  etc/df2/identity.json  name, address, MAC, family, OS, eMMC wear
  etc/df2/net.json       network settings (rewritten by "setnet"), reboot-required flag
  etc/df2/serial         serial number (written by set-serial-number)
  etc/df2/clock-set      "<seconds> <MMDDhhmmYYYY.ss>" written by the device's date command
  etc/df2/services/      systemctl state
Messages (JSON): {"cmd":"discover"} -> the device reply; {"cmd":"blink","mac":M} -> toggles
blinking, prints it, answers {"ack":"blink","mac":M,"blinking":bool}; {"cmd":"setnet","mac":M,...}
-> stores the settings, sets reboot-required, answers {"ack":"setnet","mac":M,"ok":true}.
"""
import json, os, random, select, shutil, socket, sys, time
from datetime import datetime

PORT = 12346
STATE = sys.argv[1] if len(sys.argv) > 1 else "/var/lib/df2-stubs"
DEVICES = os.path.join(STATE, "devices")


def read(dev, name, default=""):
    try:
        with open(os.path.join(DEVICES, dev, "etc/df2", name)) as f:
            return f.read().strip()
    except OSError:
        return default


def write(dev, name, text):
    path = os.path.join(DEVICES, dev, "etc/df2", name)
    with open(path + ".new", "w") as f:
        f.write(text)
    os.replace(path + ".new", path)


def device_time(dev):
    """The device clock: this machine's clock plus the offset its last 'date' call left."""
    offset = 0.0
    raw = read(dev, "clock-set")
    if raw:
        at, value = raw.split(" ", 1)
        try:
            wanted = datetime.strptime(value, "%m%d%H%M%Y.%S").timestamp()
            offset = wanted - float(at)
        except ValueError:
            pass
    else:
        offset = json.loads(read(dev, "identity.json")).get("clockOffset", 0)
    return datetime.fromtimestamp(time.time() + offset)


def status_text(dev, ident):
    """A changing status line: free space of the device folder, a write rate, eMMC wear, free RAM."""
    free_gb = shutil.disk_usage(os.path.join(DEVICES, dev)).free / 1024 ** 3
    write_mb = random.randint(0, 40)
    ram_mb = 380 + random.randint(-40, 40)
    return f"D={free_gb:.1f}GB:{write_mb}MB/s LT={ident.get('emmc', 0)}% R={ram_mb}MB"


def reply(dev):
    ident = json.loads(read(dev, "identity.json"))
    net = json.loads(read(dev, "net.json"))
    services = os.path.join(DEVICES, dev, "etc/df2/services")
    return {
        "name": ident["name"], "mac": ident["mac"], "serial": read(dev, "serial"),
        "family": ident["family"], "os": ident["os"],
        "rtc": device_time(dev).strftime("%Y-%m-%dT%H:%M:%S"),
        "status": status_text(dev, ident),
        "net": {k: net[k] for k in ("iface", "ip", "subnet", "gateway", "dns", "dhcp", "dhcpSource", "dip3Dhcp")},
        "ethCheck": bool(net.get("ethCheck", False)),
        "rebootRequired": os.path.exists(os.path.join(DEVICES, dev, "etc/df2/reboot-required")),
        "testKit": os.path.exists(os.path.join(services, "jalvinex-testkit.service.active")),
    }


def handle(dev, msg):
    ident = json.loads(read(dev, "identity.json"))
    cmd = msg.get("cmd")
    if cmd == "discover":
        return reply(dev)
    if msg.get("mac", "").upper() != ident["mac"].upper():
        return None
    if cmd == "blink":
        blinking = read(dev, "blinking") != "1"
        write(dev, "blinking", "1" if blinking else "0")
        print(f"[{dev}] BLINK {'on' if blinking else 'off'}", flush=True)
        return {"ack": "blink", "mac": ident["mac"], "blinking": blinking}
    if cmd == "setnet":
        net = json.loads(read(dev, "net.json"))
        for key in ("iface", "ip", "subnet", "gateway", "dns", "dhcp"):
            if key in msg:
                net[key] = msg[key]
        write(dev, "net.json", json.dumps(net, indent=2))
        open(os.path.join(DEVICES, dev, "etc/df2/reboot-required"), "w").close()
        print(f"[{dev}] network settings written: {json.dumps(net)}", flush=True)
        return {"ack": "setnet", "mac": ident["mac"], "ok": True}
    return None


def main():
    socks = {}
    for dev in sorted(os.listdir(DEVICES)):
        ident = json.loads(read(dev, "identity.json"))
        s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        s.bind((ident["ip"], PORT))
        socks[s] = dev
        print(f"device stand-in {dev} ({ident['family']}) on {ident['ip']}:{PORT}", flush=True)
    while True:
        ready, _, _ = select.select(list(socks), [], [])
        for s in ready:
            data, peer = s.recvfrom(65535)
            try:
                answer = handle(socks[s], json.loads(data))
            except (ValueError, KeyError, OSError) as e:
                print(f"[{socks[s]}] bad message from {peer}: {e}", flush=True)
                continue
            if answer is not None:
                s.sendto(json.dumps(answer).encode(), peer)


if __name__ == "__main__":
    main()
