#!/bin/bash
# Starts (or stops) every STAND-IN that DeviceFinder2 talks to here, all on loopback addresses:
#   devices.py        the devices, UDP 12346 on 127.0.0.2-127.0.0.5 (stubs/devices.json)
#   sshd              one OpenSSH server per device on <device ip>:22, chrooted into its folder
#                     (busybox plus the commands in stubs/device-bin), user df2dev
#   ftp.py            the Jalvinex FTP repository on 127.0.0.1:21
#   update-server.py  the update server on http://127.0.0.1:8765/latest.json
# and names <device>.local in /etc/hosts (the mDNS names the program falls back to).
# Needs root and Debian's openssh-server, busybox-static and python3-pyftpdlib (.ci/run installs them).
# Usage: stubs/start-stubs.sh [start|stop|reset]   (reset: stop, forget the devices' state, start)
# State: $DF2_STUB_STATE (default /var/lib/df2-stubs). Output: $DF2_STUB_STATE/logs/.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=${DF2_STUB_STATE:-/var/lib/df2-stubs}
PY=/usr/bin/python3
SSH_USER=df2dev
SSH_PASSWORD=df2-stand-in

stop() {
  for pid in "$STATE"/run/*.pid; do
    [ -e "$pid" ] || continue
    kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
  done
  # The Test-Kit web servers the device stand-ins started.
  for pid in "$STATE"/devices/*/etc/df2/services/testkit.pid; do
    [ -e "$pid" ] && { kill "$(cat "$pid")" 2>/dev/null || true; }
  done
  sed -i '/# df2-stand-in$/d' /etc/hosts
}

make_device() {   # $1 = the device's JSON line
  local json=$1 name ip root
  name=$($PY -c 'import json,sys; print(json.loads(sys.argv[1])["name"])' "$json")
  ip=$($PY -c 'import json,sys; print(json.loads(sys.argv[1])["ip"])' "$json")
  root="$STATE/devices/$name"
  [ -e "$root/etc/df2/identity.json" ] && return 0
  mkdir -p "$root"/{bin,dev,etc/df2/services,data/codesys,opt,tmp}
  cp /bin/busybox "$root/bin/busybox"
  for a in $(/bin/busybox --list); do [ "$a" = busybox ] || ln -sf busybox "$root/bin/$a"; done
  # /bin/sh is dash: busybox's own shell would run its date and reboot applets instead of ours.
  for f in /bin/dash $(ldd /bin/dash | grep -o '/[^ ]*'); do mkdir -p "$root$(dirname "$f")"; cp -L "$f" "$root$f"; done
  ln -sf dash "$root/bin/sh"
  for tool in "$HERE"/device-bin/*; do rm -f "$root/bin/$(basename "$tool")"; cp "$tool" "$root/bin/"; done
  ln -sfn bin "$root/sbin"; mkdir -p "$root/usr"; ln -sfn ../bin "$root/usr/bin"; ln -sfn ../bin "$root/usr/sbin"
  for d in null:1:3 zero:1:5 urandom:1:9; do
    IFS=: read -r n ma mi <<<"$d"; [ -e "$root/dev/$n" ] || mknod -m 666 "$root/dev/$n" c "$ma" "$mi"
  done
  chmod 1777 "$root/tmp"
  printf 'root:x:0:0::/:/bin/sh\n%s:x:%s:%s::/:/bin/sh\n' "$SSH_USER" "$(id -u $SSH_USER)" "$(id -g $SSH_USER)" > "$root/etc/passwd"
  printf 'NAME="JalvinexOS (stand-in)"\nPRETTY_NAME="%s"\n' \
    "$($PY -c 'import json,sys; print(json.loads(sys.argv[1])["os"])' "$json")" > "$root/etc/os-release"
  $PY - "$json" "$root" <<'PYEOF'
import json, sys
d = json.loads(sys.argv[1]); root = sys.argv[2]
json.dump({k: d[k] for k in ("name", "ip", "mac", "family", "os", "emmc")} | {"clockOffset": d.get("clockOffset", 0)},
          open(f"{root}/etc/df2/identity.json", "w"), indent=2)
json.dump(d["net"], open(f"{root}/etc/df2/net.json", "w"), indent=2)
open(f"{root}/etc/df2/serial", "w").write(d["serial"])
PYEOF
  printf '%s' "$SSH_PASSWORD" > "$root/etc/df2/sudo-password"
  echo "CODESYS Control 4.8.0" > "$root/data/codesys/VERSION"
  touch "$root/etc/df2/services/codesys-control.service.enabled" "$root/etc/df2/services/codesys-control.service.active"
  chown -R "$SSH_USER:$SSH_USER" "$root/etc/df2" "$root/data" "$root/opt"
}

start_sshd() {   # $1 = device name
  local name=$1 ip conf
  ip=$($PY -c 'import json,sys; print(json.load(open(sys.argv[1]))["ip"])' "$STATE/devices/$name/etc/df2/identity.json")
  conf="$STATE/sshd/$name.conf"
  cat > "$conf" <<CONF
ListenAddress $ip:22
HostKey $STATE/sshd/ssh_host_ed25519_key
PidFile $STATE/run/sshd-$name.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
AuthorizedKeysFile $STATE/sshd/authorized_keys
StrictModes no
PermitRootLogin no
AllowUsers $SSH_USER
ChrootDirectory $STATE/devices/$name
Subsystem sftp internal-sftp
LogLevel ERROR
CONF
  /usr/sbin/sshd -f "$conf" -E "$STATE/logs/sshd-$name.log"
}

start() {
  [ "$(id -u)" = 0 ] || { echo "start-stubs.sh: run as root" >&2; exit 1; }
  for f in /usr/sbin/sshd /bin/busybox; do [ -x $f ] || { echo "missing $f (apt-get install openssh-server busybox-static)" >&2; exit 1; }; done
  $PY -c 'import pyftpdlib' 2>/dev/null || { echo "missing python3-pyftpdlib" >&2; exit 1; }
  stop
  mkdir -p "$STATE"/{devices,sshd,run,logs} /run/sshd
  chmod 755 "$STATE" "$STATE/devices"
  id "$SSH_USER" >/dev/null 2>&1 || useradd -M -d / -s /bin/sh "$SSH_USER"
  echo "$SSH_USER:$SSH_PASSWORD" | chpasswd
  [ -e "$STATE/sshd/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$STATE/sshd/ssh_host_ed25519_key"
  # A key pair for Setup's "Private key" option: import $STATE/sshd/df2dev_ed25519.
  [ -e "$STATE/sshd/df2dev_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C "$SSH_USER stand-in" -f "$STATE/sshd/df2dev_ed25519"
  cp "$STATE/sshd/df2dev_ed25519.pub" "$STATE/sshd/authorized_keys"

  $PY -c 'import json,sys; [print(json.dumps(d)) for d in json.load(open(sys.argv[1]))]' "$HERE/devices.json" |
    while IFS= read -r line; do make_device "$line"; done
  for root in "$STATE"/devices/*; do
    name=$(basename "$root")
    ip=$($PY -c 'import json,sys; print(json.load(open(sys.argv[1]))["ip"])' "$root/etc/df2/identity.json")
    echo "$ip $name.local # df2-stand-in" >> /etc/hosts
    start_sshd "$name"
    # A Test-Kit that was running before the stop runs again.
    if [ -e "$root/etc/df2/services/jalvinex-testkit.service.active" ]; then
      chroot --userspec="$SSH_USER:$SSH_USER" "$root" /bin/systemctl start jalvinex-testkit.service || true
    fi
  done

  for svc in devices ftp update-server; do
    nohup $PY "$HERE/$svc.py" "$STATE" > "$STATE/logs/$svc.log" 2>&1 &
    echo $! > "$STATE/run/$svc.pid"
  done
  # Ready when every device answers SSH and the FTP and update servers listen.
  for _ in $(seq 50); do
    if $PY - "$STATE" 2>/dev/null <<'PYEOF'
import glob, json, socket, sys
ends = [(json.load(open(f))["ip"], 22) for f in glob.glob(sys.argv[1] + "/devices/*/etc/df2/identity.json")]
for host, port in ends + [("127.0.0.1", 21), ("127.0.0.1", 8765)]:
    socket.create_connection((host, port), timeout=1).close()
PYEOF
    then echo "stand-ins running (state in $STATE, output in $STATE/logs)"; return 0; fi
    sleep 0.2
  done
  echo "start-stubs.sh: the stand-ins did not come up; see $STATE/logs" >&2
  exit 1
}

case "${1:-start}" in
  start) start ;;
  stop) stop; echo "stand-ins stopped" ;;
  reset) stop; rm -rf "$STATE/devices"; start ;;
  *) echo "usage: $0 [start|stop|reset]" >&2; exit 2 ;;
esac
